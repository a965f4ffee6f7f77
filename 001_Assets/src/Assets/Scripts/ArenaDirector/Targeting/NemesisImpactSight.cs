/*
 * Keeps, for each shooter and target pair, the times of recent hits and draws them over the target
 * as a six-direction drum of lit pips. Record stamps Time.time for the pair, Recent drops stamps
 * older than the window and caps the count at the magazine capacity, and Draw colours pips and
 * picks the caption from that count. The dictionary is static, so every caller shares one set of
 * hit histories. Equipped decides from the loadout whether the sight applies.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Mira de impactos Némesis: sobre el objetivo seleccionado cuenta los dardos propios que lo alcanzaron
/// en la última ráfaga, con el tambor de seis recámaras.
/// </summary>
public static class NemesisImpactSight
{
    /// <summary>
    /// A hit stays counted while no more than this many seconds have passed: a stamp at 10.0 still
    /// counts at 12.5 and is dropped at 12.6.
    /// </summary>
    const float Window = 2.5f;
    static readonly Dictionary<(PracticeTarget, PracticeTarget), List<float>> impacts = new Dictionary<(PracticeTarget, PracticeTarget), List<float>>();

    /// <summary>
    /// With side weapons the answer comes from Sides.HasNemesis; otherwise it needs an octopus
    /// loadout with neither rocket nor storm and a non-null weapon list.
    /// </summary>
    public static bool Equipped(PlayerMechLoadout loadout) =>
        loadout != null && (loadout.UsesSides ? loadout.Sides.HasNemesis :
            loadout.IsOctopus && !loadout.UsesRocket && !loadout.UsesStorm && loadout.Weapons != null);

    public static void Record(PracticeTarget owner, PracticeTarget target)
    {
        if (owner == null || target == null) return;
        if (!impacts.TryGetValue((owner, target), out var times)) impacts[(owner, target)] = times = new List<float>();
        // Pruning before adding keeps each list limited to the current window.
        times.RemoveAll(t => Time.time - t > Window);
        times.Add(Time.time);
    }

    static int Recent(PracticeTarget owner, PracticeTarget target)
    {
        if (owner == null || target == null || !impacts.TryGetValue((owner, target), out var times)) return 0;
        times.RemoveAll(t => Time.time - t > Window);
        // The count is capped so the drum never lights more pips than it has chambers; eight hits
        // in the window still show as full capacity.
        return Mathf.Min(NemesisDartMagazine.Capacity, times.Count);
    }

    /// <summary>Recuadro compacto y cuadrado centrado en el objetivo.</summary>
    public static Rect MarkerBox(Rect outline)
    {
        // The side is 80% of the shorter outline edge, clamped to 56–150: a 100×300 outline gives
        // 80, a 40×40 one is raised to 56.
        float side = Mathf.Clamp(Mathf.Min(outline.width, outline.height) * .8f, 56f, 150f);
        return new Rect(outline.center.x - side * .5f, outline.center.y - side * .5f, side, side);
    }

    public static void Draw(Rect box, PracticeTarget observer, PracticeTarget target)
    {
        var teal = new Color(.05f, 1f, .9f);
        int hits = Recent(observer, target);
        float size = Mathf.Min(box.width, box.height) * .42f;
        var drum = new Rect(box.center.x - size * .5f, box.center.y - size * .5f, size, size);
        CombatHUD.Icon(drum, 14, teal);
        for (int i = 0; i < NemesisDartMagazine.Capacity; i++)
        {
            // Pips sit 60° apart starting at −90°, which is the top of the drum in GUI coordinates
            // because y grows downward.
            float angle = (i * 60f - 90f) * Mathf.Deg2Rad;
            Vector2 pip = drum.center + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * size * .27f;
            // The first `hits` pips are orange-red and the rest dim teal; GUI.color is restored so
            // later drawing keeps its tint.
            Color old = GUI.color; GUI.color = i < hits ? new Color(1f, .3f, .15f) : new Color(.05f, .3f, .3f, .6f);
            GUI.DrawTexture(new Rect(pip.x - 3f, pip.y - 3f, 6f, 6f), Texture2D.whiteTexture);
            GUI.color = old;
        }
        CombatHUD.Text(new Rect(box.x - 20f, box.yMax + 2f, box.width + 40f, 16f),
            hits > 0 ? "IMPACTOS " + hits + " / " + NemesisDartMagazine.Capacity : "NÉMESIS", 10, hits > 0 ? Color.white : teal);
    }
}
