Shader "DepredadorCloak" {}
