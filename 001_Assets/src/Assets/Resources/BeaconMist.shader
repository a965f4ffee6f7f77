Shader "BeaconMist" {}
