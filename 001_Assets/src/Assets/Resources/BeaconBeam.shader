Shader "BeaconBeam" {}
