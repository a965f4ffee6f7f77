/*
 * Makes a painting's material glow and surrounds it with wall-mounted spotlights and visible
 * fixtures. Create parents a new object to the painting and runs Build once. Build spaces
 * projectors along spans taken from the mesh vertices and aims each one down at the surface. The
 * two fixture materials it creates are destroyed with the component.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>Proyectores reales dirigidos al mural Standard emisivo.</summary>
public sealed class DesertMuralLighting : MonoBehaviour
{
    /// <summary>
    /// Only the materials made by Surface are listed here. The painting material is not, so
    /// OnDestroy leaves it alone.
    /// </summary>
    readonly List<Object> owned = new();
    public Material Painting { get; private set; }
    Material fixture, diffuser;

    public static void Create(Transform painting, Mesh mesh, Material material)
    {
        // With worldPositionStays false the child sits at the painting's origin without rotation,
        // so Build can use mesh vertex positions directly as local coordinates.
        var root = new GameObject("Lamparas dirigidas al mural"); root.transform.SetParent(painting, false);
        root.AddComponent<DesertMuralLighting>().Build(mesh, material);
    }

    Material Surface(string name, Color color)
    {
        var m = new Material(Shader.Find("Standard")) { name = name, color = color };
        m.SetFloat("_Metallic", .35f); m.SetFloat("_Glossiness", .3f); owned.Add(m); return m;
    }
    void Box(string name, Vector3 position, Vector3 size, Quaternion rotation, Material mat)
    {
        var o = GameObject.CreatePrimitive(PrimitiveType.Cube); o.name = name; o.transform.SetParent(transform, false);
        o.transform.localPosition = position; o.transform.localRotation = rotation; o.transform.localScale = size;
        o.GetComponent<Renderer>().sharedMaterial = mat; Object.DestroyImmediate(o.GetComponent<Collider>());
    }

    void Build(Mesh mesh, Material painting)
    {
        Painting = painting;
        // The main texture doubles as the emission map at 0.38 brightness, and the _EMISSION
        // keyword makes the Standard shader use it.
        painting.SetTexture("_EmissionMap", painting.mainTexture);
        painting.SetColor("_EmissionColor", Color.white * .38f);
        painting.EnableKeyword("_EMISSION");
        fixture = Surface("Carcasa grafito de proyector", new Color(.12f, .15f, .17f));
        diffuser = Surface("Difusor blanco calido", new Color(1f, .95f, .86f));
        diffuser.EnableKeyword("_EMISSION"); diffuser.SetColor("_EmissionColor", new Color(1f, .95f, .86f) * 2f);

        var vertices = mesh.vertices;
        // Only the first two vertices of each group of four are read, as the two ends of a span.
        for (int q = 0; q < vertices.Length; q += 4)
        {
            Vector3 left = vertices[q], right = vertices[q + 1];
            // outward is run turned a quarter turn in the horizontal plane: a run of (1,0,0) gives
            // (0,0,-1).
            Vector3 run = (right - left).normalized, outward = new Vector3(run.z, 0, -run.x);
            float length = Vector3.Distance(left, right);
            if (length < .5f) continue;
            // One projector goes on each started 10 units: a 23-unit span gives CeilToInt(2.3) =
            // 3, centred at fractions 1/6, 1/2 and 5/6.
            int count = Mathf.Max(1, Mathf.CeilToInt(length / 10f));
            for (int k = 0; k < count; k++)
            {
                Vector3 wall = Vector3.Lerp(left, right, (k + .5f) / count); wall.y = 10.65f;
                Quaternion out2 = Quaternion.LookRotation(outward);
                Box("Soporte mural", wall + outward * .12f, new Vector3(.3f, .48f, .2f), out2, fixture);
                Box("Brazo del proyector", wall + outward * .95f, new Vector3(.16f, .14f, 1.9f), out2, fixture);
                Vector3 head = wall + outward * 1.9f;
                Vector3 aim = (wall + Vector3.down * 5.2f - head).normalized;
                Quaternion projector = Quaternion.LookRotation(aim);
                Box("Proyector de fachada", head, new Vector3(1.15f, .32f, .42f), projector, fixture);
                Box("Lente del proyector", head + aim * .23f, new Vector3(.94f, .22f, .035f), projector, diffuser);
                var lamp = new GameObject("Luz dirigida al mural"); lamp.transform.SetParent(transform, false);
                // At .28 along the aim the light sits just past the lens at .23 and outside the
                // housing box.
                lamp.transform.localPosition = head + aim * .28f; lamp.transform.localRotation = projector;
                var light = lamp.AddComponent<Light>(); light.type = LightType.Spot; light.color = new Color(1f, .97f, .91f);
                light.intensity = 1.2f; light.range = 17; light.spotAngle = 110; light.innerSpotAngle = 75;
                light.shadows = LightShadows.None; light.renderMode = LightRenderMode.ForcePixel;
            }
        }
    }
    void OnDestroy() { foreach (var o in owned) if (o != null) Destroy(o); }
}
