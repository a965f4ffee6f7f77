/*
 * Draws the hangar screen for the Star Breaker weapon using immediate-mode GUI. The player picks
 * an energy variant, a star rank and a mech slot, sees a preview and stats, then buys, upgrades or
 * equips through BeaconMode. The public fields keep the selection between GUI passes, and Table
 * switches Draw to a grid comparing all seven rank columns. WeaponVisualScale supplies size
 * factors per weapon family and energy. The Star Breaker factor uses prefab lengths that are
 * measured once per energy value and cached.
 */
using System.Collections.Generic;
using UnityEngine;

public class StormRackArsenal : MonoBehaviour
{
    public int Slot;
    public int Energy = 6;
    public int Stars = 1;
    /// <summary>
    /// Maxed marks the seventh, "6★ MAX", rank, which also has six stars.
    /// </summary>
    public bool Maxed = false;
    public int Copies = 2;
    public bool Table = false;
    Texture2D preview;
    string notice = "";
    static readonly Color Blue = new Color(.65f, .84f, 1f), Gold = new Color(1f, .75f, .35f);

    static void Text(Rect r, string t, int size = 14) => CombatHUD.Text(r, t, size, Blue, TextAnchor.MiddleCenter);

    public void Draw(BeaconMode mode, float w, float h)
    {
        HangarProfile r = mode.Hangar;
        // The spec for the current selection drives the stat lines and the copy limit below.
        WeaponRankSpec s = WeaponCatalog.FindStorm(Energy, Stars, Maxed);
        if (Table) { DrawTable(w, h); return; }
        Text(new Rect(28, 119, 600, 26), "STAR BREAKER · LEGENDARIA · MISILES", 20);
        for (int k = 0; k < 5; k++)
        {
            int e = WeaponCatalog.Energies[k];
            Rect b = new Rect(28, 166 + k * 76, 164, 65);
            MechMenuStyle.Card(b, Energy == e, true);
            // Picking an energy resets the rank to the one owned, at least 1, and resets copies to
            // one.
            if (MechMenuStyle.Button(b, e + " ENERGÍA")) { Energy = e; Stars = Mathf.Max(1, r.StormRank(e)); Maxed = r.StormMaxed(e); Copies = 1; }
        }
        if (preview == null) preview = Resources.Load<Texture2D>("UI/StarBreakerPreview");
        // ForEnergy(16) is 1.1, so the 460×235 preview area grows to 506×258.5 around the same
        // center.
        float visualScale = WeaponVisualScale.ForEnergy(16);
        Rect visual = new Rect(230, 157, 460, 235);
        visual = new Rect(visual.center.x - visual.width * visualScale / 2f,
                          visual.center.y - visual.height * visualScale / 2f,
                          visual.width * visualScale, visual.height * visualScale);
        if (preview != null) GUI.DrawTexture(visual, preview, ScaleMode.ScaleToFit);
        // Buttons 0–5 select 1–6 stars, and button 6 selects six stars with Maxed.
        for (int i = 0; i < 7; i++) { int star = Mathf.Min(6, i + 1); bool max = i == 6;
            Rect b = new Rect(222 + i * 74, 406, 68, 30);
            if (MechMenuStyle.Button(b, max ? "6★ MAX" : star + " ★")) { Stars = star; Maxed = max; }
            if (Stars == star && Maxed == max) MechMenuStyle.Border(b, max ? new Color(.95f, .35f, 1f) : Gold, 2);
        }
        if (MechMenuStyle.Button(new Rect(229, 453, 240, 35), "VER TODOS LOS ATRIBUTOS")) Table = true;
        Text(new Rect(229, 503, 520, 30), "Poder " + s.Power + " · Daño/disparo " + s.DamagePerMissile);
        Text(new Rect(229, 539, 520, 30), "8 misiles simultáneos · Recarga 11 s · Alcance 160 m");
        Text(new Rect(229, 575, 520, 30), "Radio " + s.BlastRadius + " · +50 % contra escudos");
        MechMenuStyle.Panel(new Rect(w - 380, 123, 350, h - 208), "EQUIPAMIENTO");
        int k2 = 0;
        // Only slots 0, 1, 3 and 4 are offered, and only those that are equipped. k2 stacks the
        // shown ones without gaps.
        foreach (int i in new[] { 0, 1, 3, 4 })
            if (r.Equipped[i]) { Rect b = new Rect(w - 360, 178 + (k2++) * 43, 310, 35);
                if (MechMenuStyle.Button(b, HangarWorkshop.MechName(i))) Slot = i;
                if (Slot == i) MechMenuStyle.Border(b, Gold, 2); }
        int capacity = EquipmentEconomy.MechCapacity(Slot, r);
        // An equipment limit of 0 still allows one copy.
        Copies = Mathf.Clamp(Copies, 1, Mathf.Max(1, s.EquipmentLimit));
        Text(new Rect(w - 360, 324, 310, 30), "Energía: " + (Energy * Copies) + " / " + capacity, 14);
        // GUI.enabled stays as set until it is reset further down. For example, 16 energy into a
        // capacity of 24 leaves the two-weapon button disabled, since it needs 32.
        for (int i = 1; i <= 2; i++) { GUI.enabled = i <= s.EquipmentLimit && i * Energy <= capacity;
            if (MechMenuStyle.Button(new Rect(w - 360 + (i - 1) * 155, 363, 145, 34), i + " ARMA" + (i == 2 ? "S" : ""))) Copies = i; }
        int owned = r.StormRank(Energy); bool ownedMax = r.StormMaxed(Energy);
        if (owned == 0)
        {
            int gold = EquipmentEconomy.ExclusiveWeaponPrice(Energy);
            GUI.enabled = r.Balance("gold") >= gold;
            if (MechMenuStyle.Button(new Rect(w - 360, 422, 310, 40), "COMPRAR 1★ · " + gold + " Lanratixes") && mode.BuyHangarStorm(Energy)) { Stars = 1; Maxed = false; notice = "Star Breaker añadida al arsenal."; }
        }
        else
        {
            // Upgrading requires an unmaxed weapon and enough resources for the next rank.
            GUI.enabled = !ownedMax && EquipmentEconomy.CanUpgradeWeapon(r, owned + 1, Energy);
            if (MechMenuStyle.Button(new Rect(w - 360, 422, 310, 40), ownedMax ? "ARMA AL MÁXIMO" : "MEJORAR · " + EquipmentEconomy.WeaponUpgradeLabel(owned + 1, Energy)) && mode.UpgradeHangarStorm(Energy)) { Stars = r.StormRank(Energy); Maxed = r.StormMaxed(Energy); notice = "Mejora guardada."; }
            // && binds tighter than ||, so slot 1 also qualifies when slot 4 is equipped. The
            // shown rank must match the owned rank exactly before equipping.
            GUI.enabled = owned == Stars && ownedMax == Maxed && Energy * Copies <= capacity
                && (r.Equipped[Slot] || Slot == 1 && r.Equipped[4]);
            if (MechMenuStyle.Button(new Rect(w - 360, 477, 310, 40), "EQUIPAR")) notice = mode.SetHangarStorm(Slot, Energy, Copies) ? "Star Breaker equipada." : "Esa energía ya está equipada en otro mech.";
        }
        GUI.enabled = true;
        Text(new Rect(w - 360, 541, 310, 64), "La energía de cada variante es fija. Las estrellas aumentan sus atributos.", 12);
        Text(new Rect(220, h - 54, w - 250, 30), notice, 13);
    }

    void DrawTable(float w, float h)
    {
        Rect b = new Rect(24, 112, w - 48, h - 137);
        MechMenuStyle.Panel(b, "ATRIBUTOS · STAR BREAKER " + Energy);
        if (MechMenuStyle.Button(new Rect(w - 160, 119, 110, 30), "VOLVER")) Table = false;
        string[] names = { "Coste de energía", "Límite equipamiento", "Poder", "Daño por cargador", "Daño por disparo", "Cadencia de fuego", "Cargador", "Recarga", "Alcance óptimo", "Alcance máximo", "Velocidad proyectil", "Radio de daño", "Daño de escudo" };
        // The table space is split into 13 rows and 7 rank columns.
        float rowh = (b.height - 99) / names.Length, col = (b.width - 224) / 7;
        for (int i = 0; i < names.Length; i++) { float ry = 201 + i * rowh; if (i % 2 == 0) MechMenuStyle.Row(new Rect(28, ry, w - 56, rowh)); Text(new Rect(37, ry, 207, rowh), names[i], 12); }
        for (int c = 0; c < 7; c++)
        {
            WeaponRankSpec s = WeaponCatalog.FindStorm(Energy, Mathf.Min(6, c + 1), c == 6);
            float x = 236 + c * col;
            CombatHUD.Text(new Rect(x, 167, col, 30), c == 6 ? "6★ MAX" : new string('★', s.Stars), 12, c == 6 ? new Color(.95f, .35f, 1f) : Gold, TextAnchor.MiddleCenter);
            // The order of v must match names, row for row.
            string[] v = { s.Energy.ToString(), s.EquipmentLimit.ToString(), s.Power.ToString(), s.MagazineDamage.ToString(), s.DamagePerMissile.ToString(), s.CadenceRPM + " rpm", s.MagazineSize.ToString(), s.ReloadSeconds + " s", "0–" + s.OptimalRange + " m", s.MaximumRange + " m", s.ProjectileSpeed.ToString(), s.BlastRadius.ToString(), "+50 %" };
            for (int i = 0; i < names.Length; i++) Text(new Rect(x, 201 + i * rowh, col, rowh), v[i], 12);
        }
    }
}

/// <summary>Visual scale factors for hand-held weapon families.</summary>
public static class WeaponVisualScale
{
    public const float LegionPresence = 1.6f, LegionReduction200 = 0.7f, Shotgun16Reduction204 = 0.7f, Gemelas8Reduction208 = 0.7f;
    public static float Presence(ArmoryFamily family)
    {
        switch (family)
        {
            case ArmoryFamily.Nemesis: return 1f;
            case ArmoryFamily.Legion: return LegionPresence;
            default: return 1f;
        }
    }
    /// <summary>
    /// Cache keyed by energy, so each prefab measurement runs only once.
    /// </summary>
    static readonly Dictionary<int, float> stormLengths = new Dictionary<int, float>();
    static float StormLength(int energy)
    {
        if (stormLengths.TryGetValue(energy, out float cached)) return cached;
        GameObject prefab = Resources.Load<GameObject>("JalvaTec/StarBreaker_L");
        if (prefab == null) throw new System.InvalidOperationException("Falta Star Breaker" + energy);
        Bounds bounds = default; bool first = true;
        // Inactive children are included. Each mesh's eight local bound corners are moved to
        // prefab space to build one enclosing box.
        foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter.sharedMesh == null) continue;
            Bounds local = filter.sharedMesh.bounds;
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                Vector3 point = filter.transform.TransformPoint(corner);
                if (first) { bounds = new Bounds(point, Vector3.zero); first = false; } else bounds.Encapsulate(point);
            }
        }
        // The length is the box's largest side. An empty or near-zero result throws instead of
        // caching.
        float result = Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z);
        if (first || result < .001f) throw new System.InvalidOperationException("Star Breaker sin geometria" + energy);
        return stormLengths[energy] = result;
    }

    public static float MountedMultiplier(ArmoryFamily family, int energy)
    {
        if (family == ArmoryFamily.Gemelas && energy == 8) return Gemelas8Reduction208;
        if (family == ArmoryFamily.Legion) return LegionReduction200;
        if (family == ArmoryFamily.Shotgun && energy == 16) return Shotgun16Reduction204;
        // For energy 6: 1.1 × 0.5 / 0.7 ≈ 0.786, multiplied by the ratio of the measured lengths.
        if (family == ArmoryFamily.StarBreaker) return ForEnergy(16) * .5f / ForEnergy(energy) * StormLength(16) / StormLength(energy);
        return 1f;
    }

    public static float ForEnergy(int energy)
    {
        // Energy 6 maps to 0.7 and 16 to 1.1, with 11 giving 0.9. Values outside 6–16 are clamped
        // to the ends.
        return Mathf.Lerp(.7f, 1.1f, Mathf.InverseLerp(6f, 16f, energy));
    }
}
