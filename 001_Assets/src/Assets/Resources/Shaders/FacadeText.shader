Shader "Shaders/FacadeText" {}
