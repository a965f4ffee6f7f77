using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Retratos de los mechs expuestos en el hangar: cada mech se fotografía de frente en su vista orbital (girado y
/// ladeado como lo dejó el piloto) y se recorta a su silueta. Se vuelve a fotografiar solo cuando cambia la vista o
/// el retrato equipado del mech.
/// </summary>
public class HangarDisplayPortraits : MonoBehaviour
{
    // Centro horizontal de cada plaza del hangar sobre la sala de 1920 × 1080: centro, izquierda, derecha y extremos.
    static readonly float[] centres = { 960f, 590f, 1330f, 250f, 1670f };
    static readonly float[] heights = { 520f, 470f, 470f, 420f, 420f };
    const float FeetLine = 745f;

    sealed class Shot { public Texture2D Image; public bool Owned; public Rect UV = new Rect(0, 0, 1, 1); public float Body = .5f, Angle, Tilt; public Texture Source; }
    readonly Dictionary<(HangarOrbitView, int), Shot> shots = new Dictionary<(HangarOrbitView, int), Shot>();
    readonly float[] bodyCentre = { .5f, .5f, .5f, .5f, .5f, .5f, .5f, .5f, .5f, .5f, .5f, .5f, .5f };
    HangarOrbitView home;

    public static float Centre(int place) { return centres[Mathf.Clamp(place, 0, centres.Length - 1)]; }

    public HangarOrbitView HomeOrbit(Transform owner)
    {
        if (home == null) { home = HangarOrbitView.CreateIsolated(owner, "Vista frontal del hangar"); home.ResetFacing(); }
        return home;
    }

    /// <summary>Al volver de una partida, los mechs vuelven a mirar al frente y se descartan las fotos viejas.</summary>
    public void ResetHomeView()
    {
        if (home != null) home.ResetPresentation();
        Forget();
    }

    /// <summary>Fracción del ancho del retrato donde cae el eje del cuerpo (las armas pueden descentrarlo).</summary>
    public float BodyCentreFraction(int mech) { return bodyCentre[Mathf.Clamp(mech, 0, bodyCentre.Length - 1)]; }

    public bool Get(BeaconMode mode, HangarOrbitView orbit, int slot, out Texture2D texture, out Rect uv)
    {
        texture = null; uv = new Rect(0, 0, 1, 1);
        if (mode == null || slot < 0 || slot >= 13) return false;
        Texture source = mode.HangarPortrait(slot);
        float angle = orbit != null ? orbit.Angle(slot) : 0f, tilt = orbit != null ? orbit.Tilt(slot) : 0f;
        shots.TryGetValue((orbit, slot), out Shot shot);
        bool stale = shot == null || shot.Image == null || shot.Source != source || shot.Angle != angle || shot.Tilt != tilt;
        // Solo se fotografía al pintar; los demás eventos usan la última foto.
        bool painting = Event.current == null || Event.current.type == EventType.Repaint;
        if (stale && (painting || shot == null || shot.Image == null))
        {
            var fresh = Take(mode, orbit, slot);
            if (fresh != null)
            {
                fresh.Source = source; fresh.Angle = angle; fresh.Tilt = tilt;
                if (shot != null && shot.Owned && shot.Image != null && shot.Image != fresh.Image) Destroy(shot.Image);
                shots[(orbit, slot)] = shot = fresh;
                bodyCentre[slot] = fresh.Body;
            }
        }
        if (shot == null || shot.Image == null) return false;
        texture = shot.Image; uv = shot.UV;
        return true;
    }

    Shot Take(BeaconMode mode, HangarOrbitView orbit, int slot)
    {
        Texture view = orbit != null && mode.Arena?.Loadout != null ? orbit.RenderView(mode, slot, null, "home-front:" + slot, false) : mode.HangarPortrait(slot);
        var shot = new Shot();
        if (view is RenderTexture target)
        {
            var previous = RenderTexture.active;
            RenderTexture.active = target;
            var image = new Texture2D(target.width, target.height, TextureFormat.RGBA32, false) { name = "Retrato del hangar " + slot };
            image.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0);
            image.Apply();
            RenderTexture.active = previous;
            shot.Image = image; shot.Owned = true;
        }
        else shot.Image = view as Texture2D;
        if (shot.Image == null) return null;
        shot.UV = MatchResultsView.FramePortrait(shot.Image);
        float anchor = orbit != null && view is RenderTexture ? orbit.BodyAnchorU : .5f;
        shot.Body = Mathf.Clamp01((anchor - shot.UV.x) / Mathf.Max(.0001f, shot.UV.width));
        return shot;
    }

    /// <summary>Rectángulo de la sala de 1920 × 1080 donde se apoya el retrato en la plaza <paramref name="bay"/>.</summary>
    public Rect Fit(int bay, Texture2D image, Rect uv)
    {
        bay = Mathf.Clamp(bay, 0, centres.Length - 1);
        float ratio = image != null && uv.height > 0 ? image.width * uv.width / (image.height * uv.height) : .8f;
        float height = heights[bay], width = height * ratio;
        if (width > height * 1.3f) { width = height * 1.3f; height = width / ratio; }
        return new Rect(centres[bay] - width * .5f, FeetLine - height, width, height);
    }

    void Forget()
    {
        foreach (var shot in shots.Values) if (shot.Owned && shot.Image != null) Destroy(shot.Image);
        shots.Clear();
        for (int i = 0; i < bodyCentre.Length; i++) bodyCentre[i] = .5f;
    }

    void OnDestroy()
    {
        Forget();
        if (home != null) Destroy(home.gameObject);
    }
}
