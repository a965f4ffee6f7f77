Shader "Lanratix/ArmorSkin" {}
