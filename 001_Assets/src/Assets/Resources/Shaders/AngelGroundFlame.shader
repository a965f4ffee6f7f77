Shader "Lanratix/AngelGroundFlame" {}
