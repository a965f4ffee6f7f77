Shader "HangarPlatform" {}
