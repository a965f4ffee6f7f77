using UnityEngine;

/// <summary>
/// Colocación de los mechs sobre el fondo panorámico del hangar. El fondo cubre la pantalla (como las luces de
/// plataforma): las plazas se expresan en la sala de 1920 × 1080 y se escalan igual. Las plazas aún bloqueadas se
/// oscurecen sobre una copia del fondo.
/// </summary>
public static class HomeHangarPlacement
{
    // Pies de cada plaza: centro al frente, laterales algo detrás y extremos al fondo.
    static readonly float[] feet = { 905f, 860f, 860f, 820f, 820f };
    static readonly float[] heights = { 430f, 380f, 380f, 330f, 330f };
    static Texture2D source, shaded; static int shadedUnlocked = -1;

    public static Rect Place(int place, int mech, float ratio, float bodyCentre, float width, float height)
    {
        place = Mathf.Clamp(place, 0, feet.Length - 1);
        float s = Mathf.Max(width / 1920f, height / 1080f), left = (width - 1920f * s) * .5f, top = (height - 1080f * s) * .5f;
        // La bola de Rock descansa en el suelo y es más baja que los mechs de pie.
        float tall = heights[place] * (mech == 2 ? .7f : 1f) * s;
        ratio = Mathf.Max(.05f, ratio);
        float wide = tall * ratio;
        if (wide > tall * 1.25f) { wide = tall * 1.25f; tall = wide / ratio; }
        float x = left + HangarDisplayPortraits.Centre(place) * s, y = top + feet[place] * s;
        return new Rect(x - wide * Mathf.Clamp01(bodyCentre), y - tall, wide, tall);
    }

    public static Texture Background(Texture2D backdrop, HangarProfile profile)
    {
        if (backdrop == null || profile == null || profile.UnlockedSlots >= feet.Length) return backdrop;
        if (backdrop == source && shaded != null && shadedUnlocked == profile.UnlockedSlots) return shaded;
        Color[] pixels;
        try { pixels = backdrop.GetPixels(); }
        catch (System.Exception) { return backdrop; }
        int w = backdrop.width, h = backdrop.height;
        for (int place = Mathf.Max(0, profile.UnlockedSlots); place < feet.Length; place++)
        {
            float cx = HangarDisplayPortraits.Centre(place) / 1920f * w, cy = (1f - feet[place] / 1080f) * h;
            float rx = 170f / 1920f * w, ry = 60f / 1080f * h;
            for (int y = Mathf.Max(0, (int)(cy - ry)); y < Mathf.Min(h, (int)(cy + ry) + 1); y++)
                for (int x = Mathf.Max(0, (int)(cx - rx)); x < Mathf.Min(w, (int)(cx + rx) + 1); x++)
                {
                    float d = ((x - cx) * (x - cx)) / (rx * rx) + ((y - cy) * (y - cy)) / (ry * ry);
                    if (d >= 1f) continue;
                    var c = pixels[y * w + x]; float dim = Mathf.Lerp(.35f, 1f, d * d);
                    pixels[y * w + x] = new Color(c.r * dim, c.g * dim, c.b * dim, c.a);
                }
        }
        if (shaded == null || shaded.width != w || shaded.height != h)
        {
            if (shaded != null) Object.Destroy(shaded);
            shaded = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "Hangar con plazas bloqueadas", wrapMode = TextureWrapMode.Clamp };
        }
        shaded.SetPixels(pixels); shaded.Apply();
        source = backdrop; shadedUnlocked = profile.UnlockedSlots;
        return shaded;
    }
}
