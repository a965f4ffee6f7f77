Shader "Lanratix/AlienLightning" {}
