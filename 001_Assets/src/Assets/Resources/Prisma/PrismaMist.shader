Shader "Prisma/PrismaMist" {}
