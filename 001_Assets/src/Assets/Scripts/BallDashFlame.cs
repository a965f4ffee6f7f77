/*
 * Builds a blue flame attachment for a body: a tapered tube mesh, its material and a soft round
 * particle material are created on the first Create call and shared by every later one. Each
 * Create adds a root on layer 8 under the body with two mesh children, an outer cone at full size
 * and a narrower core, told apart only by a "_Core" value in per-renderer property blocks. The
 * root also gets a particle jet that is configured stopped and idle. Show then switches a created
 * flame's renderers on or off and starts or stops its particle jet to match.
 */
using UnityEngine;

public static class BallDashFlame
{
    private static Mesh mesh;
    private static Material material;
    private static Material particles;

    public static Transform Create(Transform body)
    {
        if (mesh == null)
        {
            // The mesh is 41 rings of 32 vertices along local +Z. The ring fraction n runs from 0
            // at the base to 1 at the tip, which sits 3.4 units out.
            const int rings = 41, sectors = 32;
            var vertices = new Vector3[rings * sectors];
            var colors = new Color[vertices.Length];
            var uvs = new Vector2[vertices.Length];
            // Each of the 40 gaps between rings holds 32 quads of two triangles, so 40 × 32 × 6 =
            // 7680 indices.
            var triangles = new int[(rings - 1) * sectors * 6];
            int t = 0;
            for (int r = 0; r < rings; r++)
            {
                float n = r / (rings - 1f);
                // |sin(6πn)| gives six ripples along the length, so the width multiplier swings
                // between 0.78 and 1.0.
                float shimmer = 0.78f + 0.22f * Mathf.Abs(Mathf.Sin(n * Mathf.PI * 6f));
                // Width tapers from 0.3 at the base to 0 at the tip. For example, at n = 0.5 it is
                // 0.3 × 0.5^0.85 ≈ 0.166, times a shimmer of 0.78, giving ≈ 0.13.
                float radius = 0.3f * Mathf.Pow(1f - n, 0.85f) * shimmer;
                // The colour goes from pale to blue over the first 16% of the length, then fades
                // to a fully transparent deep blue at the tip.
                Color ridge = n < 0.16f
                    ? Color.Lerp(new Color(0.72f, 0.96f, 1f, 0.82f), new Color(0.04f, 0.35f, 1f, 0.72f), n / 0.16f)
                    : Color.Lerp(new Color(0.04f, 0.35f, 1f, 0.72f), new Color(0.015f, 0.15f, 1f, 0f), (n - 0.16f) / 0.84f);
                // Alpha is also forced down over the last third of the length: the factor stays 1
                // up to n = 2/3, is 0.3 at n = 0.9 and reaches 0 at the tip.
                ridge.a *= Mathf.Clamp01((1f - n) * 3f);
                for (int s = 0; s < sectors; s++)
                {
                    float angle = s * Mathf.PI * 2f / sectors;
                    int i = r * sectors + s;
                    vertices[i] = new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, n * 3.4f);
                    colors[i] = ridge;
                    uvs[i] = new Vector2(s / (float)sectors, n);
                    if (r < rings - 1)
                    {
                        // The modulo links sector 31 back to sector 0, which closes the tube
                        // without a duplicate seam vertex.
                        int next = r * sectors + (s + 1) % sectors;
                        // Each quad joins two neighbours on this ring with the same two one ring
                        // further out (index + sectors).
                        triangles[t++] = i; triangles[t++] = next; triangles[t++] = i + sectors;
                        triangles[t++] = next; triangles[t++] = next + sectors; triangles[t++] = i + sectors;
                    }
                }
            }
            mesh = new Mesh { name = "Ball blue conical shock jet" };
            mesh.vertices = vertices;
            mesh.colors = colors;
            mesh.uv = uvs;
            mesh.triangles = triangles;
            mesh.RecalculateBounds();
            material = new Material(Shader.Find("Lanratix/BallPlasma")) { name = "Ball blue-white propulsion", color = Color.white };
            var texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            var pixels = new Color[1024];
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    // Alpha is 1 at the texture centre and falls to 0 at 15.5 pixels away.
                    // Squaring it softens the edge, and the corners stay fully transparent.
                    float a = Mathf.Clamp01(1f - Vector2.Distance(new Vector2(x, y), new Vector2(15.5f, 15.5f)) / 15.5f);
                    pixels[y * 32 + x] = new Color(1f, 1f, 1f, a * a);
                }
            texture.SetPixels(pixels);
            // The texture is built without mipmaps and made no longer readable, so its pixels
            // cannot be read back from script afterwards.
            texture.Apply(false, true);
            particles = new Material(Shader.Find("Lanratix/CombatGlow")) { name = "Ball flowing plasma", mainTexture = texture };
        }
        // Because it is parented with worldPositionStays false, the root sits at the body's local
        // origin and inherits its orientation.
        var root = new GameObject("Ball — llamarada azul 1");
        root.transform.SetParent(body, false);
        root.layer = 8;
        // The loop runs twice: first the outer cone, then the core.
        foreach (bool core in new[] { false, true })
        {
            var flame = new GameObject(core ? "Núcleo blanco azulado" : "Cono azul") { layer = 8 };
            flame.transform.SetParent(root.transform, false);
            // The core is 0.48 as wide and 0.82 as long as the cone, so it ends about 2.8 units
            // out.
            flame.transform.localScale = core ? new Vector3(.48f, .48f, .82f) : Vector3.one;
            flame.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = flame.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            // A property block gives each renderer its own _Core value while both keep sharing one
            // material.
            var properties = new MaterialPropertyBlock();
            properties.SetFloat("_Core", core ? 1f : 0f);
            renderer.SetPropertyBlock(properties);
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }
        var jet = root.AddComponent<ParticleSystem>();
        // The new system is stopped and cleared right away, and with playOnAwake off it only runs
        // once Show starts it.
        jet.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = jet.main;
        main.playOnAwake = false;
        main.startLifetime = .14f;
        main.startSpeed = 21f;
        main.startSize = new ParticleSystem.MinMaxCurve(.08f, .22f);
        main.startColor = new Color(.45f, .85f, 1f, .8f);
        // Local simulation keeps live particles moving with the body.
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.maxParticles = 40;
        var emission = jet.emission;
        // At 150 particles per second with a 0.14 s lifetime, about 21 are alive at once, under
        // the cap of 40.
        emission.rateOverTime = 150f;
        var shape = jet.shape;
        shape.shapeType = ParticleSystemShapeType.Cone; shape.radius = .18f; shape.angle = 2f;
        var size = jet.sizeOverLifetime;
        size.enabled = true;
        // Each particle shrinks linearly from full size to zero over its life.
        size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0f));
        var jetRenderer = jet.GetComponent<ParticleSystemRenderer>();
        jetRenderer.sharedMaterial = particles;
        jetRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        return root.transform;
    }

    /// <summary>Enciende o apaga una llamarada creada con <see cref="Create"/>: sus mallas y su chorro de partículas.</summary>
    public static void Show(Renderer[] flameRenderers, ParticleSystem flameParticles, bool visible)
    {
        // A null renderer array returns before the particles are touched as well.
        if (flameRenderers == null) return;
        foreach (var renderer in flameRenderers) renderer.enabled = visible;
        if (flameParticles == null) return;
        // Play and Stop are called only when the state actually changes, so calling this every
        // frame does not restart or clear the jet.
        if (visible && !flameParticles.isPlaying) flameParticles.Play();
        else if (!visible && flameParticles.isPlaying) flameParticles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
    }
}
