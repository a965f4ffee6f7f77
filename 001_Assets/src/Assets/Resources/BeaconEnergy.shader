Shader "BeaconEnergy" {}
