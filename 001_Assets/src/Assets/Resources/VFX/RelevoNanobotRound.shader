Shader "VFX/RelevoNanobotRound" {}
