/*
 * Spawns a short-lived effect of three expanding turquoise rings, each drawn as a thin crest line
 * over a wider glow line, starting Spacing seconds apart. Create sets up the object and draws the
 * first frame, and Update redraws from the time since birth. The root destroys itself after 1.54
 * s, once the last wave has faded at 0.44 + 1.05 = 1.49 s.
 */
using UnityEngine;

/// <summary>Three staggered control-pulse rings.</summary>
public sealed class BallPulseWaves : MonoBehaviour
{
    public const int WaveCount = 3;
    public const float Spacing = .22f;
    public const float WaveLifetime = 1.05f;
    const int Segments = 96;
    readonly LineRenderer[] crests = new LineRenderer[WaveCount];
    readonly LineRenderer[] glows = new LineRenderer[WaveCount];
    Material material;
    float born, radius;

    public static BallPulseWaves Create(Vector3 centre, float reach)
    {
        var root = new GameObject("Ball · tres ondas de control");
        root.transform.position = centre;
        var waves = root.AddComponent<BallPulseWaves>();
        waves.radius = reach;
        waves.born = Time.time;
        // One material is shared by all six line renderers and destroyed in OnDestroy.
        waves.material = new Material(Shader.Find("Sprites/Default"));
        for (var i = 0; i < WaveCount; i++)
        {
            waves.glows[i] = waves.Ring("Ola " + (i + 1) + " · resplandor", .32f);
            waves.crests[i] = waves.Ring("Ola " + (i + 1) + " · cresta", .065f);
        }
        waves.Refresh(0);
        Destroy(root, 1.54f);
        return waves;
    }

    LineRenderer Ring(string name, float width)
    {
        var go = new GameObject(name);
        go.transform.SetParent(transform, false);
        var ring = go.AddComponent<LineRenderer>();
        ring.useWorldSpace = false; ring.loop = true; ring.positionCount = Segments;
        ring.sharedMaterial = material; ring.startWidth = ring.endWidth = width;
        ring.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        ring.receiveShadows = false;
        return ring;
    }

    /// <summary>
    /// Fades in over 0.07 s, then eases out from age 0.3 to WaveLifetime; it is zero before the
    /// wave starts and after it ends. For example, wave 1 at elapsed 0.5 has age 0.28, which gives
    /// opacity 1.
    /// </summary>
    public static float Opacity(float elapsed, int wave)
    {
        var age = elapsed - wave * Spacing;
        return age < 0f || age >= WaveLifetime ? 0f
            : Mathf.Clamp01(age / .07f) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.3f, WaveLifetime, age)));
    }

    void Update() => Refresh(Time.time - born);

    void Refresh(float elapsed)
    {
        for (var i = 0; i < WaveCount; i++)
        {
            var age = elapsed - i * Spacing;
            var alpha = Opacity(elapsed, i);
            var visible = alpha > .001f;
            crests[i].enabled = glows[i].enabled = visible;
            if (!visible) continue;
            // The radius grows linearly to full reach over 0.82 s of age and holds there while the
            // wave fades.
            var expand = Mathf.Clamp01(age / .82f);
            var currentRadius = radius * expand;
            var crestColour = new Color(.7f, 1f, .96f, alpha * .85f);
            var glowColour = new Color(.015f, .94f, .78f, alpha * .26f);
            crests[i].startColor = crests[i].endColor = crestColour;
            glows[i].startColor = glows[i].endColor = glowColour;
            for (var step = 0; step < Segments; step++)
            {
                var angle = step * Mathf.PI * 2 / Segments;
                // Height ripples with nine bumps around the ring that travel as age advances; the
                // crest sits 0.01 above the glow.
                var position = new Vector3(Mathf.Cos(angle) * currentRadius, .1f + .055f * Mathf.Sin(angle * 9 - age * 8), Mathf.Sin(angle) * currentRadius);
                crests[i].SetPosition(step, position + Vector3.up * .01f);
                glows[i].SetPosition(step, position);
            }
        }
    }

    void OnDestroy()
    {
        if (material != null) Destroy(material);
    }

}
