Shader "Lanratix/FacadeText" {}
