Shader "VFX/RelevoNanobotMist" {}
