Shader "Lanratix/CombatGlow" {}
