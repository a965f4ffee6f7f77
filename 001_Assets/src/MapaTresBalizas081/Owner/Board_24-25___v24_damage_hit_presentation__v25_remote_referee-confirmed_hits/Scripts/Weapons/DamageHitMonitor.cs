/*
 * Keeps a shared static list of recent hits and draws each one as a floating number near the sight
 * in OnGUI. Record is the entry for damage events: it forwards enemy hits by remote party members
 * to a DedicatedBattleWorker. For hits by a human pilot, it also rates the hit against weapon
 * range and passes it to ShowConfirmed, which creates the drawing object on first use and appends
 * the hit. Update prunes expired or stale hits, and OnDestroy empties the list so a later instance
 * starts fresh.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Floating damage figures for confirmed hits; remote party hits are also forwarded to the battle worker.</summary>
public class DamageHitMonitor : MonoBehaviour
{
    private struct Hit
    {
        public int damage;
        public float time;
        public bool ideal;
        public int deployment;
        public PracticeTarget attacker;
    }

    private static DamageHitMonitor instance;
    private static readonly List<Hit> hits = new List<Hit>();
    private static DedicatedBattleWorker worker;
    private ArenaPrototype arena;

    public static int ActiveHitCount { get { return hits.Count; } }
    /// <summary>
    /// Returns the newest hit's damage, or 0 when the list is empty.
    /// </summary>
    public static int LastConfirmedDamage { get { return hits.Count > 0 ? hits[hits.Count - 1].damage : 0; } }

    /// <summary>Shows a damage figure while the attacker is alive in the same deployment; at most 12 are kept.</summary>
    public static void ShowConfirmed(PracticeTarget attacker, int damage, bool ideal, int deployment)
    {
        // The deployment check drops hits whose attacker has since respawned; damage monitor
        // setting 0 turns the display off entirely.
        if (attacker == null || !attacker.IsAlive || attacker.DeploymentId != deployment || damage <= 0
            || AudioSettingsMenu.DamageMonitor == 0)
            return;
        if (instance == null) instance = new GameObject("Monitor de daño confirmado").AddComponent<DamageHitMonitor>();
        hits.Add(new Hit { damage = damage, time = Time.time, ideal = ideal, attacker = attacker, deployment = deployment });
        // Past 12 entries the oldest hit is dropped.
        if (hits.Count > 12) hits.RemoveAt(0);
    }

    public static void Record(PracticeTarget attacker, PracticeTarget target, int damage)
    {
        if (attacker != null && attacker.Pilot != null && attacker.Pilot.IsRemotePartyMember
            && target != null && target.Team != attacker.Team && damage > 0)
        {
            if (worker == null) worker = FindAnyObjectByType<DedicatedBattleWorker>();
            worker?.RecordDamageHit(attacker, target, damage);
        }
        if (attacker == null || attacker.Pilot == null || !attacker.Pilot.IsHuman || target == null
            || target.Team == attacker.Team || damage <= 0 || AudioSettingsMenu.DamageMonitor == 0)
            return;
        PlayerMechLoadout loadout = attacker.GetComponent<PlayerMechLoadout>();
        // A hit counts as ideal when the target lies within the loadout's maximum weapon range;
        // setting 2 colours those hits amber.
        bool ideal = Vector3.Distance(attacker.transform.position, target.transform.position)
            <= WeaponRangeHUD.Maximum(loadout);
        ShowConfirmed(attacker, damage, ideal, attacker.DeploymentId);
    }

    private void Update()
    {
        hits.RemoveAll(h => Time.time - h.time > 1.1f || h.attacker == null || !h.attacker.IsAlive
            || h.attacker.DeploymentId != h.deployment);
    }
    private void OnDestroy() { hits.Clear(); instance = null; }
    private void OnGUI()
    {
        if (AudioSettingsMenu.DamageMonitor == 0 || AudioSettingsMenu.Open) return;
        if (arena == null) arena = FindAnyObjectByType<ArenaPrototype>();
        Vector2 viewport = arena != null ? arena.SightViewport : new Vector2(.5f, .5f);
        for (int i = 0; i < hits.Count; i++)
        {
            Hit hit = hits[i];
            float age = Time.time - hit.time;
            int side = (i % 2 == 0) ? -1 : 1;
            Color color = AudioSettingsMenu.DamageMonitor == 2 && hit.ideal ? new Color(1f, .67f, .05f) : Color.white;
            // Opacity stays full until about 0.77 s, e.g. age 0.9 gives 0.6, and reaches 0 at 1.1
            // s, when Update removes the hit.
            color.a = Mathf.Clamp01((1.1f - age) * 3f);
            // For example, 1500 shows as 1.5k and 999 stays 999.
            string label = hit.damage >= 1000 ? (hit.damage / 1000f).ToString("0.#") + "k" : hit.damage.ToString();
            // Hits alternate left and right of the sight by index parity, offset 30, 48 or 66 px;
            // subtracting 45 centres the 90 px rect.
            float baseX = Screen.width * viewport.x + side * (30 + (i % 3) * 18) - 45f;
            // GUI y runs downward, so the viewport y is flipped. Each pair of hits stacks 21 px
            // higher, and every figure rises 42 px per second.
            float y = Screen.height * (1f - viewport.y) - 30f - age * 42f - (i / 2 * 21);
            CombatHUD.Text(new Rect(baseX, y, 90f, 25f), label, 18, color, TextAnchor.MiddleCenter);
        }
    }
}
