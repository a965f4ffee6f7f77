Shader "Prisma/PrismaFinish" {}
