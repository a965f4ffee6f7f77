/*
 * Shows remote Angel warning and lava effects driven by network state. Each call to Apply
 * reconciles one snapshot of effect records, keyed by record id, against live actors. It creates,
 * refreshes or destroys one Entry per record, and at the end disposes every entry the snapshot did
 * not mention. LateUpdate runs independently: it expires entries whose actors died, redeployed, or
 * were not refreshed for over a second, and it keeps each live warning floating in front of the
 * camera. Disabling the component disposes everything.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Presentación remota de Advertencia y Lava del Angel. La lava remota no
/// hace daño local. Nada de esto modifica HP, socket, collider ni movimiento
/// ajeno: sólo crea hijos temporales.
/// </summary>
public sealed class AngelRemoteEffects : MonoBehaviour
{
    /// <summary>
    /// Filled lazily from Camera.main in LateUpdate; warnings are not positioned while it is null.
    /// </summary>
    Camera view;
    /// <summary>
    /// The deployment ids are kept from creation so that a respawned actor (new DeploymentId)
    /// invalidates the entry in LateUpdate.
    /// </summary>
    sealed class Entry
    {
        public PracticeTarget Source, Target;
        public int SourceDeployment, TargetDeployment;
        public bool Seen; public float WarningUntil, LastSeen;
        public GameObject Warning; public AngelLavaEffect Lava;
    }
    readonly Dictionary<int, Entry> entries = new Dictionary<int, Entry>();
    /// <summary>
    /// A reusable buffer: ids are collected first and removed after enumeration, because a
    /// Dictionary cannot be modified while it is being enumerated.
    /// </summary>
    readonly List<int> expired = new List<int>();
    public int WarningCount { get { int n=0; foreach(var e in entries.Values) if(e.Warning!=null)n++; return n; } }
    public int LavaCount { get { int n=0; foreach(var e in entries.Values) if(e.Lava!=null)n++; return n; } }

    static bool CanRender
    { get { return SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null; } }

    public void Apply(BattleAngelEffect[] states, IList<PilotState> pilots,
                      PilotState viewer, IList<PracticeTarget> actors = null)
    {
        // Mark-and-sweep: only records present and valid in this call set Seen again; the rest are
        // disposed at the end.
        foreach (var e in entries.Values) e.Seen = false;
        // If nothing can be rendered or pilots is null, no entry is marked, so every existing
        // entry is disposed.
        if (CanRender && pilots != null) foreach (var wire in states ??
                System.Array.Empty<BattleAngelEffect>())
        {
            // Source and target are 1-based indices into actors when given, otherwise into pilots.
            // For example, source 1 maps to index 0, and 0 or a value above the list count is
            // skipped.
            if (wire == null || wire.id <= 0 || wire.source < 1 || wire.target < 1 ||
                wire.source > (actors != null ? actors.Count : pilots.Count) ||
                wire.target > (actors != null ? actors.Count : pilots.Count)) continue;
            var source = actors != null ? actors[wire.source - 1] : pilots[wire.source - 1]?.Mech;
            var target = actors != null ? actors[wire.target - 1] : pilots[wire.target - 1]?.Mech;
            // Both actors must be alive, on different teams, and on the deployment the record
            // names.
            if (source == null || target == null || !source.IsAlive || !target.IsAlive ||
                source.Team == target.Team || source.DeploymentId != wire.sourceDeployment ||
                target.DeploymentId != wire.targetDeployment) continue;
            bool local = viewer != null && viewer.Mech == target;
            // A non-local record is only shown when its target is within 200 units of the viewer's
            // mech, compared squared (40000) to avoid a square root.
            if (!local && (viewer == null || viewer.Mech == null ||
                (target.transform.position - viewer.Mech.transform.position).sqrMagnitude >
                200f * 200f)) continue;
            Entry entry;
            if (!entries.TryGetValue(wire.id, out entry))
            {
                entry = new Entry { Source = source, Target = target,
                    SourceDeployment = wire.sourceDeployment, TargetDeployment = wire.targetDeployment };
                entries.Add(wire.id, entry);
            }
            entry.Seen = true; entry.LastSeen = Time.unscaledTime;
            // A negative warning time is clamped to 0, so WarningUntil is now and LateUpdate drops
            // the warning on its next frame.
            entry.WarningUntil = Time.unscaledTime + Mathf.Max(0f, wire.warning);
            // The warning body exists only when the viewer is the target and assets are ready; in
            // any other case an existing one is destroyed.
            if (local && wire.warning > 0f &&
                SpecterAppearance.AssetsReady)
            {
                if (entry.Warning == null) entry.Warning =
                    SpecterAppearance.Body("Angel · advertencia al atacante local");
            }
            else if (entry.Warning != null) { Destroy(entry.Warning); entry.Warning = null; }
            if (wire.lava > 0f)
            {
                // Lava is created once per entry; later snapshots only resync its remaining time,
                // and a record with no lava destroys it.
                if (entry.Lava == null)
                {
                    entry.Lava = new GameObject("Angel · lava remota sin daño local")
                        .AddComponent<AngelLavaEffect>();
                    entry.Lava.BeginRemote(source, target, wire.lava);
                }
                else entry.Lava.SyncRemoteRemaining(wire.lava);
            }
            else if (entry.Lava != null)
            {
                Destroy(entry.Lava.gameObject); entry.Lava = null;
            }
        }
        expired.Clear();
        foreach (var pair in entries) if (!pair.Value.Seen) expired.Add(pair.Key);
        foreach (var id in expired) { Dispose(entries[id]); entries.Remove(id); }
    }

    void LateUpdate()
    {
        if (view == null) view = Camera.main;
        expired.Clear();
        foreach (var pair in entries)
        {
            var e = pair.Value;
            // Entries that Apply stops refreshing are dropped after one second, even if Apply is
            // not called again.
            if (e.Source == null || e.Target == null || !e.Source.IsAlive ||
                !e.Target.IsAlive || e.Source.DeploymentId != e.SourceDeployment ||
                e.Target.DeploymentId != e.TargetDeployment ||
                Time.unscaledTime - e.LastSeen > 1f) { expired.Add(pair.Key); continue; }
            if (e.Warning != null)
            {
                if (Time.unscaledTime > e.WarningUntil)
                { Destroy(e.Warning); e.Warning = null; }
                else if (view != null)
                {
                    Transform t = view.transform;
                    // Each warning is placed 2.8 units ahead of and 0.55 below the camera, then
                    // turned to face it.
                    e.Warning.transform.position = t.position + t.forward * 2.8f -
                        t.up * 0.55f;
                    e.Warning.transform.rotation = Quaternion.LookRotation(
                        t.position - e.Warning.transform.position, Vector3.up);
                }
            }
        }
        foreach (var id in expired) { Dispose(entries[id]); entries.Remove(id); }
    }
    static void Dispose(Entry e)
    {
        if (e.Warning != null) Destroy(e.Warning);
        if (e.Lava != null) Destroy(e.Lava.gameObject);
    }
    public void Clear()
    {
        foreach (var e in entries.Values) Dispose(e);
        entries.Clear();
    }
    void OnDisable() { Clear(); }
}
