Shader "BeaconBoundary" {}
