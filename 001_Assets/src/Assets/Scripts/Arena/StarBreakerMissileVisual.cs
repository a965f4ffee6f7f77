/*
 * Builds Star Breaker missile models from primitives that share static materials, created once on
 * first use. Create makes a missile for flight and adds smoke. Populate puts one loaded missile at
 * each port point of a rack and hands the array to the rack's StarBreakerLoadedMissiles, adding
 * that component if it is missing.
 */
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>Misil Star Breaker: cuerpo oscuro, punta roja, aletas y tobera; en vuelo y cargado en el lanzador.</summary>
public static class StarBreakerMissileVisual
{
    static Material body, tip, nozzle, trail;

    public static Material TrailMaterial
    {
        get
        {
            if (trail == null) trail = new Material(NemesisDartEffects.Glow) { name = "Star Breaker · estela morada" };
            return trail;
        }
    }

    static void Prepare()
    {
        // body is made first, so if it exists the other three exist too. The trail material is
        // created separately in TrailMaterial.
        if (body != null) return;
        body = new Material(Shader.Find("Standard")) { name = "Star Breaker · fuselaje", color = new Color(.08f, .09f, .13f) };
        body.SetFloat("_Metallic", .7f); body.SetFloat("_Glossiness", .45f);
        WeaponMetalSurface.Apply(body);
        tip = new Material(Shader.Find("Standard")) { name = "Star Breaker · punta roja", color = new Color(.82f, .035f, .055f) };
        nozzle = new Material(Shader.Find("Standard")) { name = "Star Breaker · tobera", color = new Color(.65f, .08f, 1f) };
        nozzle.EnableKeyword("_EMISSION"); nozzle.SetColor("_EmissionColor", new Color(.65f, .08f, 1f) * 2f);
    }

    static Transform Piece(PrimitiveType type, string name, Transform parent, Vector3 position, Vector3 scale, Material material)
    {
        var part = GameObject.CreatePrimitive(type);
        // Each piece copies the parent's layer so the whole missile renders on one layer.
        part.name = name; part.layer = parent.gameObject.layer;
        // Object.Destroy takes effect at the end of the frame, so the collider is disabled first
        // to keep it out of physics until then.
        var collider = part.GetComponent<Collider>(); collider.enabled = false; Object.Destroy(collider);
        part.transform.SetParent(parent, false);
        part.transform.localPosition = position; part.transform.localScale = scale;
        var renderer = part.GetComponent<Renderer>(); renderer.sharedMaterial = material; renderer.shadowCastingMode = ShadowCastingMode.Off;
        return part.transform;
    }

    static GameObject Build(Transform parent, string name, string tipName)
    {
        Prepare();
        var root = new GameObject(name) { layer = parent.gameObject.layer };
        root.transform.SetParent(parent, false);
        // Unity's cylinder is 2 units tall along Y, so a .22 scale gives a body .44 long. It is
        // rotated to lie along local Z, with the tip at +Z and the fins and nozzle behind.
        Piece(PrimitiveType.Cylinder, "Fuselaje", root.transform, Vector3.zero, new Vector3(.12f, .22f, .12f), body).localRotation = Quaternion.Euler(90, 0, 0);
        Piece(PrimitiveType.Sphere, tipName, root.transform, Vector3.forward * .22f, new Vector3(.12f, .12f, .16f), tip);
        for (int fin = 0; fin < 4; fin++)
            Piece(PrimitiveType.Cube, "Aleta " + fin, root.transform, Vector3.back * .17f, new Vector3(.01f, .2f, .09f), body)
                .localRotation = Quaternion.Euler(0, 0, 45 + fin * 90);
        Piece(PrimitiveType.Sphere, "Tobera", root.transform, Vector3.back * .23f, Vector3.one * .07f, nozzle);
        return root;
    }

    /// <summary>Misil en vuelo con su humo blanco (se suelta al impactar).</summary>
    public static GameObject Create(Transform parent)
    {
        var missile = Build(parent, "Star Breaker · misil", "Misil · punta roja");
        CombatParticles.MissileSmoke(missile.transform);
        return missile;
    }

    /// <summary>Carga un misil en cada salida del lanzador y deja que StarBreakerLoadedMissiles los vacíe y recargue.</summary>
    public static void Populate(Transform rack, int side)
    {
        var ports = rack.GetComponent<StarBreakerPorts>();
        if (ports == null || ports.Points == null) return;
        // The array has one entry per port. A port without a point leaves a null entry, so indices
        // still match the ports.
        var loaded = new Transform[ports.Points.Length];
        for (int i = 0; i < loaded.Length; i++)
        {
            if (ports.Points[i] == null) continue;
            loaded[i] = Build(ports.Points[i], (side == 0 ? "Misil cargado izquierda " : "Misil cargado derecha ") + i,
                "Misil · punta roja " + i).transform;
            // Each loaded missile sits .12 behind its port point.
            loaded[i].localPosition = Vector3.back * .12f;
        }
        var magazine = rack.GetComponent<StarBreakerLoadedMissiles>();
        // An existing magazine component is reused and its Missiles array replaced.
        if (magazine == null) magazine = rack.gameObject.AddComponent<StarBreakerLoadedMissiles>();
        magazine.Missiles = loaded;
    }
}
