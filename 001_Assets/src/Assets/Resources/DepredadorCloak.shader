Shader "Lanratix/DepredadorCloak" {}
