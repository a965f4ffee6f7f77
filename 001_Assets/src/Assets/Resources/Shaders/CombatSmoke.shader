Shader "Lanratix/CombatSmoke" {}
