Shader "Lanratix/TripoPaint" {}
