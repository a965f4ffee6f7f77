/*
 * Paints one image mural onto a wall of a building. Each public Create method only picks a texture
 * and a label for Paint. Paint chooses a free wall, builds a textured quad on it and hands the
 * quad to DesertMuralLighting. The chosen edge index is stored on the new child component, so
 * calling several Create methods on the same building puts each mural on a different wall. Each
 * mural owns the mesh and material that Paint makes for it and destroys them along with itself.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Murales de la serie IA sobre las fachadas blancas entre las franjas naranjas, con sus proyectores.</summary>
public sealed class DesertAiMural : MonoBehaviour
{
    const float Bottom = 1.2f;
    Mesh mesh;
    Material material;

    public static void Create(DesertBuilding building) { Paint(building, "Murals/AiOrigin", "Mural IA - origen"); }
    public static void CreatePresent(DesertBuilding building) { Paint(building, "Murals/AiPresent", "Mural IA - presente"); }
    public static void CreateFuture(DesertBuilding building) { Paint(building, "Murals/AiFuture", "Mural IA - futuro"); }
    public static void CreateExpression(DesertBuilding building) { Paint(building, "Murals/AiExpression", "Mural IA - expresión"); }
    public static void CreateMarsExpedition(DesertBuilding building) { Paint(building, "Murals/MarsExpedition", "Mural IA - expedición a Marte"); }

    // Cada mural ocupa la fachada libre más larga que mira hacia el centro de la arena, sin estirar la imagen.
    static void Paint(DesertBuilding building, string resource, string label)
    {
        var page = Resources.Load<Texture2D>(resource);
        if (page == null) { Debug.LogError("Falta el mural " + resource); return; }
        var outline = building.Outline;
        float area = 0;
        // This is a shoelace sum. Its sign gives the outline's winding (positive for
        // counterclockwise), which decides which perpendicular of an edge points out of the
        // building.
        for (int i = 0; i < outline.Length; i++) { var p = outline[i]; var q = outline[(i + 1) % outline.Length]; area += p.x * q.y - q.x * p.y; }
        var used = new HashSet<int>();
        // Walls already painted by earlier calls on this building are collected here so they are
        // never chosen twice.
        foreach (var other in building.GetComponentsInChildren<DesertAiMural>()) used.Add(other.face);
        int face = -1; float best = 0;
        for (int i = 0; i < outline.Length; i++)
        {
            Vector2 a = outline[i], b = outline[(i + 1) % outline.Length], run = b - a;
            Vector2 outward = area > 0 ? new Vector2(run.y, -run.x).normalized : new Vector2(-run.y, run.x).normalized;
            // An edge qualifies only if it is unpainted, its outward normal points toward the
            // outline origin (positive dot with the vector from its midpoint to the origin), and
            // it is longer than 4 and longer than the best so far. On equal lengths the earlier
            // edge is kept.
            if (used.Contains(i) || Vector2.Dot(outward, -(a + b) * .5f) <= 0 || run.magnitude <= Mathf.Max(best, 4)) continue;
            face = i; best = run.magnitude;
        }
        // If no wall qualifies, no mural is made and nothing is logged.
        if (face < 0) return;
        Vector2 left2 = outline[face], right2 = outline[(face + 1) % outline.Length];
        // For clockwise outlines the ends are swapped, so that outwards below (the right-hand
        // perpendicular of along) still points out of the building.
        if (area < 0) { var swap = left2; left2 = right2; right2 = swap; }
        var left = new Vector3(left2.x, 0, left2.y); var right = new Vector3(right2.x, 0, right2.y);
        var along = (right - left).normalized; var outwards = new Vector3(along.z, 0, -along.x);
        float top = building.BuildingHeight - .81f, height = top - Bottom;
        // Height is fixed by the building. Width is that height times the texture's aspect, capped
        // at the wall length minus .7. For example, height 10 and a 1024x512 page give 20, but on
        // a 15-long wall the width becomes 14.3.
        float width = Mathf.Min(Vector3.Distance(left, right) - .7f, height * page.width / page.height);
        // The quad sits .025 in front of the wall so it does not share a plane with the facade.
        // The render queue set below, Geometry + 1, also draws it after the opaque building.
        var center = (left + right) * .5f + outwards * .025f;
        var pa = center - along * width * .5f; var pb = center + along * width * .5f;

        var go = new GameObject(label); go.transform.SetParent(building.transform, false);
        var mural = go.AddComponent<DesertAiMural>(); mural.face = face;
        mural.mesh = new Mesh { name = label };
        mural.mesh.vertices = new[] { pa + Vector3.up * Bottom, pb + Vector3.up * Bottom, pb + Vector3.up * top, pa + Vector3.up * top };
        mural.mesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
        mural.mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
        mural.mesh.RecalculateNormals(); mural.mesh.RecalculateBounds();
        mural.material = new Material(Shader.Find("Standard")) { name = label + " - pintura opaca", color = Color.white, mainTexture = page };
        mural.material.SetFloat("_Glossiness", .08f);
        mural.material.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry + 1;
        go.AddComponent<MeshFilter>().sharedMesh = mural.mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = mural.material;
        DesertMuralLighting.Create(go.transform, mural.mesh, mural.material);
    }

    int face;

    void OnDestroy()
    {
        // Paint created this mesh and material for this mural alone, so they are released with it.
        if (mesh != null) Destroy(mesh);
        if (material != null) Destroy(material);
    }
}
