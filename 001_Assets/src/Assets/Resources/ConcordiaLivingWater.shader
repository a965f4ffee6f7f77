Shader "ConcordiaLivingWater" {}
