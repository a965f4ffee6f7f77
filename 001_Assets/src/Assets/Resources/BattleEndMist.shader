Shader "BattleEndMist" {}
