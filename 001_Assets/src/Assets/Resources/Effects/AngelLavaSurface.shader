Shader "Effects/AngelLavaSurface" {}
