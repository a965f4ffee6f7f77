using UnityEngine;
using System.Collections.Generic;

// Desgaste visual de misiles sobre la pared EXISTENTE (patrón de DesertWallTears.cs):
// mismo contorno (Outline), misma altura desde el suelo (DesertSurvey). Caras marcadas:
// cara interior = V. V4 (194) <- V5 (195), cara derecha = V6 (196). Solo mesh + textura
// procedimental con canal alfa + shader sin color local: no crea edificio nuevo.
// Texturas explicitas por call site (en vez de la convencion AssetNameExists/
// FinalAssetExists de DesertModularStructures): misma informacion, contrato en lectura.
public sealed class DesertBlastWear : MonoBehaviour
{
    private Mesh mesh;
    private Material material;

    /// <summary>
    /// a and b must differ, or the division by sqrMagnitude is zero.
    /// </summary>
    private static Vector2 Project(Vector2 point, Vector2 a, Vector2 b)
    {
        Vector2 that = b - a;
        return a + that * Mathf.Clamp01(Vector2.Dot(point - a, that) / that.sqrMagnitude);
    }

    public static void Create(DesertBuilding wall)
    {
        Texture2D wear = Resources.Load<Texture2D>("Murals/MissileBlastWear");
        if (wear == null) { Debug.LogError("Falta textura de desgaste de misiles"); return; }
        // Needs at least seven outline points (o[3]..o[6]).
        Vector2[] o = wall.Outline;
        Vector2[] worn = new[]
        {
            Project(new Vector2(2.6f,-21.9f), o[3], o[4]), // 194 cara interior
            o[4], o[5],                                    // 195 esquina V5
            Project(new Vector2(-14.3f,-16.8f), o[5], o[6])// 196 cara derecha
        };
        Paint(wall, worn, wear, "Desgaste por misiles - edificio 05 - marcas 194 195 196");
    }

    public static void CreateAdditional(DesertBuilding laboratory, DesertBuilding recovered)
    {
        Texture2D wear = Resources.Load<Texture2D>("Murals/MissileBlastWear");
        if (wear == null) { Debug.LogError("Falta textura de desgaste de misiles"); return; }

        // Cara izquierda del edificio recuperado: borde visible exterior al poner la pared en su sitio.
        Vector2 a = recovered.Outline[0];
        Vector2 b = recovered.Outline[1];
        // Each end is inset 0.35 so the mark stops short of both corners.
        Vector2 d = (b - a).normalized;
        Paint(recovered, new[] { a + d * 0.35f, b - d * 0.35f }, wear,
              "Desgaste por misiles - edificio recuperado - nueva marca 194");

        // Dos marcas reales del laboratorio; no atraviesan la esquina adyacente.
        Vector2 u = Project(new Vector2(-0.5f, 24.7f), laboratory.Outline[3], laboratory.Outline[0]);
        Vector2 v = Project(new Vector2(17.6f, 14.4f), laboratory.Outline[3], laboratory.Outline[0]);
        Paint(laboratory, new[] { u, v }, wear, "Desgaste por misiles - laboratorio - nuevas marcas 196 y 197");
    }

    private static void Paint(DesertBuilding wall, Vector2[] path, Texture2D texture, string label)
    {
        float length = 0;
        // The path needs at least two distinct points, because the UVs divide by this length.
        for (int i = 0; i < path.Length - 1; i++) length += Vector2.Distance(path[i], path[i + 1]);
        float baseHeight = -1.5f; // como suelo por defecto de DesertWallTears
        DesertSurvey survey = wall.GetComponentInParent<DesertSurvey>();
        // Solo desgaste uniforme: una unica altura base, la mas baja del relieve junto al trazado.
        if (survey != null && survey.Relief != null)
        {
            for (int s = 0; s < path.Length - 1; s++)
            {
                Vector2 from = path[s];
                Vector2 to = path[s + 1];
                Vector2 n = new Vector2(to.y - from.y, from.x - to.x).normalized;
                for (int i = 0; i <= 4; i++)
                {
                    Vector2 p = Vector2.Lerp(from, to, i / 4f) + n * 0.5f;
                    // Samples 5 points per segment, 0.5 outward, and keeps the lowest terrain
                    // minus 1.5 in wall space. It can only lower the base below -1.5, never raise
                    // it.
                    baseHeight = Mathf.Min(baseHeight, survey.Relief.Height(p.x, p.y) - 1.5f - wall.transform.position.y);
                }
            }
        }

        // Quad height keeps the texture's aspect over the whole path: an 8-unit path with a
        // 1024x512 texture rises 4 units above the base.
        float topHeight = baseHeight + length * texture.height / texture.width;
        List<Vector3> vertices = new();
        List<Vector2> uvs = new();
        List<int> triangles = new();
        float traveled = 0;
        for (int s = 0; s < path.Length - 1; s++)
        {
            Vector2 from = path[s];
            Vector2 to = path[s + 1];
            float segmentLength = Vector2.Distance(from, to);
            Vector3 tangent = new Vector3(to.x - from.x, 0, to.y - from.y).normalized;
            Vector3 normal = new Vector3(tangent.z, 0, -tangent.x);
            // Offset 0.055 along the normal so the quad sits just off the wall face instead of
            // coplanar with it.
            Vector3 a = new Vector3(from.x, 0, from.y) + normal * 0.055f;
            Vector3 b = new Vector3(to.x, 0, to.y) + normal * 0.055f;
            int first = vertices.Count;
            vertices.AddRange(new[] { a + Vector3.up * baseHeight, b + Vector3.up * baseHeight,
                                      b + Vector3.up * topHeight,  a + Vector3.up * topHeight });
            // U is measured along the whole path, so the texture runs on across corners without
            // restarting per face.
            uvs.AddRange(new[] { new Vector2(traveled / length, 0), new Vector2((traveled + segmentLength) / length, 0),
                                 new Vector2((traveled + segmentLength) / length, 1), new Vector2(traveled / length, 1) });
            triangles.AddRange(new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
            traveled += segmentLength;
        }

        GameObject owner = new(label);
        // Keeps local coordinates: the vertices are in the wall's local space, matching its
        // Outline.
        owner.transform.SetParent(wall.transform, false);
        DesertBlastWear blast = owner.AddComponent<DesertBlastWear>();
        blast.mesh = new Mesh { name = "Desgaste continuo sobre tres caras marcadas" };
        blast.mesh.SetVertices(vertices);
        blast.mesh.SetUVs(0, uvs);
        blast.mesh.SetTriangles(triangles, 0);
        blast.mesh.RecalculateNormals();
        blast.mesh.RecalculateBounds();
        blast.material = new Material(Resources.Load<Shader>("Shaders/MissileWear"))
        { name = "Desgaste de misiles - alfa sobre pared existente", color = Color.white, mainTexture = texture };
        // 3000 is Unity's Transparent queue, so the alpha wear draws after the opaque wall.
        blast.material.renderQueue = 3000;
        owner.AddComponent<MeshFilter>().sharedMesh = blast.mesh;
        owner.AddComponent<MeshRenderer>().sharedMaterial = blast.material;
    }

    private void OnDestroy()
    {
        // The mesh and material are built per instance, so they are released here with the
        // component.
        if (mesh != null) Destroy(mesh);
        if (material != null) Destroy(material);
    }
}
