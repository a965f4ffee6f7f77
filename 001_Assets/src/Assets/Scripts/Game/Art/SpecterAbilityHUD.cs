/*
 * Turns timing values into a DisplayState (fill fraction, seconds label and status) and paints it
 * as a ring around a portrait. DrawArtwork lays a background ring, then the progress ring, the
 * portrait (dimmed unless active or full), the seconds, the status and the key hint. Draw feeds in
 * the Death Angel timings and a sub-rectangle of the specter face. The public DrawArtwork overload
 * uses the whole texture for the other abilities.
 */
using System.Collections;
using UnityEngine;

/// <summary>Retrato de habilidad con aro de carga: el del Ángel (rostro del espectro) y, con su propia imagen,
/// los de Depredador, Rock, Pionero y Relevo. Muestra el estado (ACTIVA, LISTA, RECARGA) y los segundos.</summary>
public static class SpecterAbilityHUD
{
    public readonly struct DisplayState
    {
        public readonly bool Active, Depleted;
        public readonly float Fill;
        public readonly string Label;
        public DisplayState(bool active, bool depleted, float fill, string label)
        {
            // Fill is clamped to 0..1 and a null label becomes empty, so drawing never has to
            // check either.
            Active = active; Depleted = depleted; Fill = Mathf.Clamp01(fill); Label = label ?? "";
        }
        /// <summary>
        /// Priority runs active, then depleted, then full, then recharging; .999 absorbs float
        /// rounding near a full ring.
        /// </summary>
        public string Status => Active ? "ACTIVA" : Depleted ? "SIN CARGA" : Fill >= .999f ? "LISTA" : "RECARGA";
    }

    public static IEnumerator Preload()
    {
        // Nothing is checked when effects are not rendered; otherwise it warns if the face is
        // missing and yields one frame.
        if (!ForjaProjectile.RenderEffects) yield break;
        if (AbilityGlyph.SpecterFace == null) Debug.LogWarning("Falta el retrato del espectro Specter/CursePortrait.");
        yield return null;
    }

    /// <summary>
    /// From 10 s up the value rounds up to whole seconds (12.2 gives "13 s"); below that it shows
    /// one decimal (3.46 gives "3.5 s") and negatives show as zero.
    /// </summary>
    public static string SecondsLabel(float seconds) =>
        seconds >= 10f ? Mathf.CeilToInt(seconds) + " s" : Mathf.Max(0f, seconds).ToString("0.0") + " s";

    /// <summary>Estado de una habilidad con duración y recarga fijas.</summary>
    public static DisplayState EvaluateTimed(bool active, float remaining, float cooldown, float duration, float recharge)
    {
        // While active the ring drains: 6 s left of 15 gives 0.4. The .01 floor avoids dividing by
        // zero.
        if (active) return new DisplayState(true, false, remaining / Mathf.Max(.01f, duration), SecondsLabel(remaining));
        // During cooldown the ring fills: 5 s left of 15 gives about 0.667.
        if (cooldown > 0f) return new DisplayState(false, false, 1f - cooldown / Mathf.Max(.01f, recharge), SecondsLabel(cooldown));
        // Ready with no cooldown means a full ring and no seconds label.
        return new DisplayState(false, false, 1f, "");
    }

    /// <summary>Habilidad del Ángel de la Muerte: 15 s activa, 15 s de recarga al terminar.</summary>
    public static void Draw(Rect rect, bool active, float activeRemaining, float cooldownRemaining)
    {
        var state = EvaluateTimed(active, activeRemaining, cooldownRemaining, DeathAngelAbility.Duration, DeathAngelAbility.Recharge);
        DrawArtwork(rect, AbilityGlyph.SpecterFace, state, VigiaSpecter.Violet, AbilityGlyph.SpecterFaceUV);
    }

    public static void DrawArtwork(Rect rect, Texture2D artwork, DisplayState state, Color activeColor) =>
        DrawArtwork(rect, artwork, state, activeColor, new Rect(0f, 0f, 1f, 1f));

    static void DrawArtwork(Rect rect, Texture2D artwork, DisplayState state, Color activeColor, Rect uv)
    {
        Color old = GUI.color;
        bool lit = state.Active || state.Fill >= .999f;
        CombatHUD.Ring(rect, 1f, new Color(.12f, .32f, .48f, .9f));
        CombatHUD.Ring(rect, state.Fill, state.Active ? activeColor : CombatHUD.Blue);
        if (artwork != null)
        {
            GUI.color = lit ? Color.white : new Color(.45f, .5f, .55f, .85f);
            // The portrait takes 72% of the rect, centred horizontally and set slightly high to
            // leave room for the status line.
            Rect inner = new Rect(rect.x + rect.width * .14f, rect.y + rect.height * .1f, rect.width * .72f, rect.height * .72f);
            GUI.DrawTextureWithTexCoords(inner, artwork, uv, true);
        }
        // The tint is restored before the text so labels are not dimmed.
        GUI.color = old;
        if (!string.IsNullOrEmpty(state.Label))
            CombatHUD.Text(new Rect(rect.x + 4, rect.center.y - 18, rect.width - 8, 36), state.Label,
                Mathf.RoundToInt(rect.height * .25f), state.Active ? activeColor : Color.white);
        CombatHUD.Text(new Rect(rect.x + 8, rect.yMax - 25, rect.width - 16, 14), state.Status, 10,
            state.Active ? activeColor : CombatHUD.Blue);
        CombatHUD.Text(new Rect(rect.x - 10, rect.yMax + 4, rect.width + 20, 16), "ESPACIO", 10, CombatHUD.Cyan);
    }
}
