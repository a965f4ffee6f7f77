Shader "Lanratix/BallPlasma" {}
