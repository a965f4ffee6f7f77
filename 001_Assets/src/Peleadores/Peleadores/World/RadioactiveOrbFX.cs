/*
 * Draws a procedural green energy orb: three layered spheres that pulse and spin, plus lightning
 * tubes rebuilt from random arcs. Attach gives a lasting child effect. Burst gives a one-shot
 * world effect that grows from 0.3 to 2.2 scale and fades out over 0.65 s, and is destroyed at 0.7
 * s. Energize lets the lightning reach a target for 0.35 s. Every 0.045 s, LateUpdate regenerates
 * the arcs into a path list, and BuildTubes turns that list into two meshes. The materials and
 * meshes belong to each instance and are freed in OnDestroy.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class RadioactiveOrbFX : MonoBehaviour
{
    Transform corona, core, field;
    readonly List<Vector3[]> paths = new List<Vector3[]>();
    /// <summary>
    /// Maps each target to the time its arc stops being drawn.
    /// </summary>
    readonly Dictionary<PracticeTarget, float> victims = new Dictionary<PracticeTarget, float>();
    readonly List<Material> materials = new List<Material>();
    Mesh glowMesh, coreMesh;
    /// <summary>
    /// next is the time of the next arc rebuild.
    /// </summary>
    float next, birth, burstUntil; bool bursting;

    public static RadioactiveOrbFX Attach(Transform parent)
    {
        var host = new GameObject("Bola radiactiva · plasma y rayos verdes 3D");
        host.transform.SetParent(parent, false);
        var orb = host.AddComponent<RadioactiveOrbFX>();
        orb.Build();
        return orb;
    }

    public static void Burst(Vector3 point)
    {
        var host = new GameObject("Explosion de energia radiactiva") { transform = { position = point } };
        var orb = host.AddComponent<RadioactiveOrbFX>();
        // These are set before Build, so the first LateUpdate already scales and fades.
        orb.bursting = true;
        orb.birth = Time.time;
        orb.burstUntil = Time.time + 0.65f;
        orb.Build();
        Destroy(host, 0.7f);
    }

    Material Material(string shader, Color tint)
    {
        // Each instance gets its own material, which is listed so the burst fade and cleanup can
        // reach it.
        var material = new Material(Shader.Find(shader)); material.color = tint; materials.Add(material); return material;
    }

    Transform Sphere(string name, float size, Material m)
    {
        // The collider is removed so the visual sphere does not take part in physics.
        var go = GameObject.CreatePrimitive(PrimitiveType.Sphere); go.name = name; Destroy(go.GetComponent<Collider>());
        go.transform.SetParent(transform, false); go.transform.localScale = Vector3.one * size;
        go.GetComponent<Renderer>().sharedMaterial = m; return go.transform;
    }

    void Build()
    {
        birth = Time.time;
        core = Sphere("Nucleo de plasma", 1.7f, Material("Lanratix/RadioactiveOrb", new Color(.15f, 1f, .25f, .95f)));
        corona = Sphere("Corona turbulenta", 3.8f, Material("Lanratix/RadioactiveOrb", new Color(.015f, .75f, .08f, .22f)));
        field = Sphere("Campo radiactivo esferico", 14f, Material("Lanratix/RadioactiveOrb", new Color(.035f, .8f, .12f, .035f)));
        glowMesh = Surface("Resplandor de descargas", Material("Lanratix/AlienLightning", new Color(.03f, 1f, .12f, .42f)));
        coreMesh = Surface("Filamentos electricos", Material("Lanratix/AlienLightning", new Color(.7f, 1f, .72f, .95f)));
    }

    Mesh Surface(string name, Material m)
    {
        var go = new GameObject(name); go.transform.SetParent(transform, false);
        var mesh = new Mesh(); go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = m; return mesh;
    }

    public void Energize(PracticeTarget target) { if (target != null) victims[target] = Time.time + .35f; }

    void LateUpdate()
    {
        float age = Time.time - birth;
        // Scales the core by 1 ± 0.07.
        float pulse = 1f + .07f * Mathf.Sin(age * 19f);
        core.localScale = Vector3.one * (1.7f * pulse);
        corona.localScale = Vector3.one * (3.8f * (1f + .035f * Mathf.Sin(age * 11f)));
        corona.Rotate(0, Time.deltaTime * 90f, Time.deltaTime * 35f);
        field.Rotate(0, Time.deltaTime * 25f, 0);

        if (bursting)
        {
            // The burst progress t runs from 0 to 1 over 0.65 s. At t = 0.5 the scale is 1.25 and
            // alpha is 0.15 on every material.
            float t = Mathf.Clamp01(age / .65f);
            transform.localScale = Vector3.one * Mathf.Lerp(.3f, 2.2f, t);
            foreach (var material in materials)
            { var color = material.color; color.a = Mathf.Max(0, 1 - t) * .3f; material.color = color; }
        }

        // Throttles the costly rebuild to about 22 times a second. The sphere motion above still
        // runs every frame.
        if (Time.time < next) return; next = Time.time + .045f;
        paths.Clear();
        for (int i = 0; i < 14; i++)
        {
            var direction = Random.onUnitSphere;
            var end = direction * Random.Range(2.2f, 5.2f);
            var start = direction * .65f;
            var branch = Arc(start, end, 11, .28f);
            paths.Add(branch);
            // Even branches fork from their middle point, giving 14 main arcs and 7 forks.
            if (i % 2 == 0) paths.Add(Arc(branch[5], branch[5] + Random.onUnitSphere * 1.6f, 6, .18f));
        }
        foreach (var pair in victims)
        {
            // Expired, untargetable or destroyed targets are skipped but remain in the map.
            if (pair.Key == null || !pair.Key.IsTargetable || Time.time >= pair.Value) continue;
            var local = transform.InverseTransformPoint(GemelasTargetLock.Centre(pair.Key));
            // The distance is measured in local space, so a growing burst reaches less far in
            // world terms.
            if (local.magnitude <= 9f) paths.Add(Arc(local.normalized * .7f, local, 16, .25f));
        }
        BuildTubes(glowMesh, .105f); BuildTubes(coreMesh, .028f);
    }

    Vector3[] Arc(Vector3 start, Vector3 end, int count, float noise)
    {
        var points = new Vector3[count];
        for (int i = 0; i < count; i++)
        {
            // Callers pass at least 6 points, so count - 1 is never zero.
            float t = i / (float)(count - 1);
            // Noise is weighted by sin(t·π), which keeps the endpoints fixed and gives the most
            // jitter at the middle.
            points[i] = Vector3.Lerp(start, end, t) + Random.insideUnitSphere *
                Mathf.Sin(t * Mathf.PI) * noise;
        }
        return points;
    }

    void BuildTubes(Mesh mesh, float radius)
    {
        var vertices = new List<Vector3>(); var triangles = new List<int>();
        foreach (var path in paths)
        {
            int start = vertices.Count;
            for (int p = 0; p < path.Length; p++)
            {
                // Uses a central difference for the tangent, and a one-sided difference at the
                // ends.
                var forward = (path[Mathf.Min(p + 1, path.Length - 1)] - path[Mathf.Max(0, p - 1)]).normalized;
                var direction = forward;
                // Switches to a right-hand helper axis when the tangent is nearly vertical, so the
                // cross product does not collapse.
                var across = Vector3.Cross(direction, Mathf.Abs(direction.y) > .9f ? Vector3.right : Vector3.up).normalized;
                var up = Vector3.Cross(forward, across);
                // The radius tapers to 18% at the tip.
                float size = radius * Mathf.Lerp(1f, .18f, p / (float)(path.Length - 1));
                for (int side = 0; side < 6; side++)
                {
                    float angle = side * Mathf.PI * 2 / 6;
                    vertices.Add(path[p] + (across * Mathf.Cos(angle) + up * Mathf.Sin(angle)) * size);
                }
                if (p == 0) continue;
                for (int side = 0; side < 6; side++)
                {
                    // Joins the previous hexagon ring to the current one with two triangles per
                    // side. An 11-point path yields 66 vertices and 120 triangles.
                    int a = start + (p - 1) * 6 + side, b = start + (p - 1) * 6 + (side + 1) % 6;
                    int c = start + p * 6 + side, d = start + p * 6 + (side + 1) % 6;
                    triangles.Add(a); triangles.Add(c); triangles.Add(b);
                    triangles.Add(b); triangles.Add(c); triangles.Add(d);
                }
            }
        }
        mesh.Clear(); mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0);
        mesh.RecalculateNormals(); mesh.RecalculateBounds();
    }

    void OnDestroy()
    {
        // Runtime-created materials and meshes are not freed with the GameObject, so they are
        // destroyed explicitly here.
        foreach (var material in materials) if (material != null) Destroy(material);
        if (glowMesh != null) Destroy(glowMesh); if (coreMesh != null) Destroy(coreMesh);
    }
}
