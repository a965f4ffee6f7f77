Shader "Prisma/PrismaHeat" {}
