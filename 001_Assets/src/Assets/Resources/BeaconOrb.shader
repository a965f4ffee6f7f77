Shader "BeaconOrb" {}
