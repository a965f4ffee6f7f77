Shader "Lanratix/MissileWear" {}
