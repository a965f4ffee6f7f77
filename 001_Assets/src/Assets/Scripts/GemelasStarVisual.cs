/*
 * Builds the glowing star carried by each Gemelas missile. A four-pointed star texture, two
 * materials copied from the shared glow material and a mesh of two crossed quads are created on
 * first use and kept in static fields shared by every missile. Attach places two sprites on that
 * mesh under the missile: a tinted star and a larger translucent halo, both sized from the
 * weapon's energy. It then adds a wide trail under the halo and a thin trail under the star.
 */
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Estrella de plasma de las Gemelas: estrella de hielo o fuego con su halo compacto, y dos estelas largas
/// (halo y filamento) que se desvanecen en la cola. GemelasFlightVisual.Detach las suelta al impactar.
/// </summary>
public static class GemelasStarVisual
{
    static Texture2D starTexture;
    static Material starMaterial, haloMaterial;
    static Mesh cross;

    static void Prepare()
    {
        // The mesh is the last thing Prepare assigns, so a non-null mesh means the texture and
        // both materials already exist.
        if (cross != null) return;
        starTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "Estrella Gemelas", wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color[64 * 64];
        for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
        {
            // Maps each pixel centre into the range -1..1 on both axes; for example, x = 0 gives
            // 0.5/32 - 1 ≈ -0.984 and x = 63 gives ≈ 0.984.
            Vector2 p = new Vector2((x + .5f) / 32f - 1f, (y + .5f) / 32f - 1f);
            // |cos(2·angle)|^8 is 1 along the four axis directions and drops quickly between them,
            // which gives the star its four spikes.
            float angle = Mathf.Atan2(p.y, p.x), spikes = Mathf.Pow(Mathf.Abs(Mathf.Cos(angle * 2f)), 8f);
            // The outline radius runs from 0.28 between spikes to 1 at their tips; d measures
            // distance in units of that outline, so any d below 1 lies inside the star.
            float radius = Mathf.Lerp(.28f, 1f, spikes), d = p.magnitude / radius;
            // Alpha is (1 - d)·3 clamped to 0..1: it is fully opaque up to d = 2/3 and fades to
            // zero at the outline. The colour stays white so each renderer's _Color can tint it.
            pixels[y * 64 + x] = new Color(1, 1, 1, Mathf.Clamp01((1f - d) * 3f));
        }
        starTexture.SetPixels(pixels); starTexture.Apply();
        starMaterial = new Material(NemesisDartEffects.Glow) { name = "Gemelas · estrella", mainTexture = starTexture };
        haloMaterial = new Material(NemesisDartEffects.Glow) { name = "Gemelas · halo" };
        // Dos planos cruzados: la estrella se ve desde cualquier lado sin orientarla a la cámara.
        cross = new Mesh { name = "Gemelas · planos cruzados" };
        cross.vertices = new[]
        {
            new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0),
            new Vector3(0, -.5f, -.5f), new Vector3(0, -.5f, .5f), new Vector3(0, .5f, .5f), new Vector3(0, .5f, -.5f)
        };
        cross.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up, Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
        // Each quad is listed with both windings, so it shows from the front and the back whatever
        // the shader's culling.
        cross.triangles = new[] { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3, 4, 6, 5, 4, 7, 6, 4, 5, 6, 4, 6, 7 };
        cross.RecalculateBounds();
    }

    static Transform Sprite(Transform root, string name, Material material, Color color, float size)
    {
        var go = new GameObject(name) { layer = root.gameObject.layer };
        go.transform.SetParent(root, false);
        go.transform.localScale = Vector3.one * size;
        go.AddComponent<MeshFilter>().sharedMesh = cross;
        var renderer = go.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material;
        renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
        // The tint goes through a property block, so every missile shares the same two materials
        // while the star and halo still get their own colours.
        var block = new MaterialPropertyBlock(); block.SetColor("_Color", color); renderer.SetPropertyBlock(block);
        return go.transform;
    }

    static void Trail(Transform parent, string name, Color color, float width)
    {
        var go = new GameObject(name) { layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false);
        var trail = go.AddComponent<TrailRenderer>();
        trail.sharedMaterial = NemesisDartEffects.Glow;
        trail.time = .95f; trail.minVertexDistance = .04f; trail.numCornerVertices = 4; trail.numCapVertices = 2;
        // The width falls linearly from full at the missile to zero at the tail.
        trail.widthMultiplier = width; trail.widthCurve = AnimationCurve.Linear(0, 1, 1, 0);
        trail.shadowCastingMode = ShadowCastingMode.Off; trail.receiveShadows = false;
        var gradient = new Gradient();
        // The head is the colour blended 55% toward white and becomes the pure colour at 30% of
        // the length. Alpha falls from 0.9 to 0.45 at the midpoint and to 0 at the tail.
        gradient.SetKeys(new[] { new GradientColorKey(Color.Lerp(color, Color.white, .55f), 0), new GradientColorKey(color, .3f), new GradientColorKey(color, 1) },
            new[] { new GradientAlphaKey(.9f, 0), new GradientAlphaKey(.45f, .45f), new GradientAlphaKey(0, 1) });
        trail.colorGradient = gradient;
    }

    public static void Attach(Transform missile, bool cold, int energy)
    {
        Prepare();
        float scale = WeaponVisualScale.ForEnergy(energy);
        Color color = cold ? new Color(.20f, .68f, 1f) : new Color(1f, .35f, .055f);
        var star = Sprite(missile, "Estrella de hielo o fuego", starMaterial, Color.Lerp(color, Color.white, .35f), .55f * scale);
        var halo = Sprite(missile, "Halo luminoso compacto", haloMaterial, new Color(color.r, color.g, color.b, .55f), .95f * scale);
        // Each trail is parented to its sprite, so it follows that sprite and inherits its scale.
        Trail(halo, "Estela del halo", color, .22f * scale);
        Trail(star, "Filamento de la estrella", Color.Lerp(color, Color.white, .2f), .05f * scale);
    }
}
