Shader "JalvaTec/TripoPaint" {}
