Shader "OverheatIndicator/OverheatStatus" {}
