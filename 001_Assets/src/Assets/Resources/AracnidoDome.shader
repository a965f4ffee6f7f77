Shader "AracnidoDome" {}
