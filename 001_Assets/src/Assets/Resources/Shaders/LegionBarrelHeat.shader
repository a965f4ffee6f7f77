Shader "Lanratix/LegionBarrelHeat" {}
