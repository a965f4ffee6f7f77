Shader "Lanratix/HangarVideoWall" {}
