Shader "StationSky" {}
