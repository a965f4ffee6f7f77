/*
 * Runs a ten-second rain of stones over a 15 m circle, damaging enemies and healing the owner by a
 * share of the damage dealt. Create builds the object, its materials, the boundary ring and 32
 * pooled stones. Update spawns stones on an even schedule, drops each at 30 m/s, sphere-casts
 * along its fall for the first valid hit and returns it to the pool on impact. Every fifth stone
 * homes on the nearest enemy inside the circle. A visual-only copy, made with remaining time,
 * starts partway through, spawns fewer stones and skips physics and damage.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

public sealed class RockStoneRain : MonoBehaviour
{
    /// <summary>
    /// Pooled per-stone state; marked and deployment record a homing target and the life it was
    /// aimed at.
    /// </summary>
    sealed class Stone
    {
        public GameObject visual, marker;
        public LineRenderer line;
        public Vector3 target;
        public float size;
        public int tier;
        public PracticeTarget marked;
        public int deployment;
    }

    /// <summary>
    /// Radius is horizontal, so the circle is 30 m across; FlightTime matches the 18 m drop at 30
    /// m/s.
    /// </summary>
    public const float Radius = 15f, Duration = 10f, HealingRatio = 0.35f, FlightTime = 0.6f;
    public const int StoneCount = 250;
    /// <summary>
    /// Built once and shared by every rain; OnDestroy leaves it alive.
    /// </summary>
    static Mesh stoneMesh;

    readonly List<Stone> stones = new(40);
    readonly Queue<Stone> pool = new(40);
    readonly RaycastHit[] fallHits = new RaycastHit[128], groundHits = new RaycastHit[64];
    PracticeTarget owner;
    int deployment;
    float began;
    float nextImpactSound;
    bool visualOnly;
    bool traceServer;
    Material rock, warning;
    GameObject ring;

    public int Spawned { get; private set; }
    public int ActiveStoneCount => stones.Count;
    /// <summary>
    /// Visual-only copies spawn 150 stones instead of 250.
    /// </summary>
    int PresentationStoneCount => visualOnly ? 150 : StoneCount;
    public float Remaining => Mathf.Max(0f, Duration - (Time.time - began));

    public static RockStoneRain Create(PracticeTarget owner, Vector3 point, float visualRemaining = 0f)
    {
        var object3D = new GameObject("Rock - lluvia de piedras (30m diámetro)");
        object3D.transform.position = point;
        var rain = object3D.AddComponent<RockStoneRain>();
        // owner must be non-null; its DeploymentId is captured to end the rain on death or
        // respawn.
        rain.owner = owner; rain.deployment = owner.DeploymentId;
        rain.visualOnly = visualRemaining > 0f;
        // Logs only for a remote party member's real rain, and only where a DedicatedBattleWorker
        // exists.
        rain.traceServer = !rain.visualOnly && owner.Pilot?.IsRemotePartyMember == true &&
                           FindAnyObjectByType<DedicatedBattleWorker>() != null;
        if (rain.traceServer)
            Debug.Log($"[ROCK] Lluvia creada en {point:F2} para {owner.Pilot.Name}");
        // Backdates the start: visualRemaining 4 gives began = now − 6, so elapsed starts at 6.
        rain.began = Time.time - (rain.visualOnly ? Duration - Mathf.Clamp(visualRemaining, 0f, Duration) : 0f);
        rain.rock = new Material(Shader.Find("Standard")) { color = new Color(0.29f, 0.34f, 0.38f) };
        rain.warning = new Material(Shader.Find("Sprites/Default")) { color = new Color(1f, 0.55f, 0.12f, 0.5f) };
        rain.ring = new GameObject("Límite lluvia 30m");
        rain.ring.transform.SetParent(object3D.transform, false);
        var ringLine = rain.ring.AddComponent<LineRenderer>();
        ringLine.sharedMaterial = rain.warning;
        ringLine.useWorldSpace = false; ringLine.loop = true; ringLine.positionCount = 96; ringLine.widthMultiplier = 0.07f;
        for (int index = 0; index < 96; index++)
        {
            float angle = index * Mathf.PI * 2f / 96f;
            ringLine.SetPosition(index, new Vector3(Mathf.Cos(angle) * Radius, 0.12f, Mathf.Sin(angle) * Radius));
        }
        if (rain.visualOnly)
            rain.Spawned = Mathf.Clamp(Mathf.FloorToInt((Time.time - rain.began) * (rain.PresentationStoneCount - 1) / (Duration - FlightTime)), 0, rain.PresentationStoneCount);
        for (int index = 0; index < 32; index++) rain.pool.Enqueue(rain.MakeStone());
        return rain;
    }

    static Mesh SharedStone()
    {
        if (stoneMesh != null) return stoneMesh;
        // A UV sphere of 13 × 9 vertices; the repeated column and rows close the seam and poles.
        // Radius 0.5 gives diameter 1 before scaling.
        var vertices = new Vector3[13 * 9];
        // 12 slices × 8 stacks, two triangles each: 192 triangles.
        var triangles = new int[12 * 8 * 6];
        for (int stack = 0; stack <= 8; stack++)
            for (int slice = 0; slice <= 12; slice++)
            {
                float azimuth = slice * Mathf.PI * 2f / 12f, polar = stack * Mathf.PI / 8f;
                vertices[stack * 13 + slice] = new Vector3(Mathf.Sin(polar) * Mathf.Cos(azimuth), Mathf.Cos(polar), Mathf.Sin(polar) * Mathf.Sin(azimuth)) * 0.5f;
            }
        int cursor = 0;
        for (int stack = 0; stack < 8; stack++)
            for (int slice = 0; slice < 12; slice++)
            {
                int first = stack * 13 + slice, second = first + 13;
                triangles[cursor++] = first; triangles[cursor++] = first + 1; triangles[cursor++] = second;
                triangles[cursor++] = first + 1; triangles[cursor++] = second + 1; triangles[cursor++] = second;
            }
        stoneMesh = new Mesh { name = "Rock pooled stone 192 triangles" };
        stoneMesh.vertices = vertices; stoneMesh.triangles = triangles;
        stoneMesh.RecalculateNormals(); stoneMesh.RecalculateBounds();
        return stoneMesh;
    }

    Stone MakeStone()
    {
        var stone = new Stone();
        stone.visual = new GameObject("Piedra Rock reutilizable");
        stone.visual.transform.SetParent(transform, false);
        stone.visual.AddComponent<MeshFilter>().sharedMesh = SharedStone();
        var renderer = stone.visual.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = rock;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        stone.marker = new GameObject("Aviso impacto piedra reutilizable");
        stone.marker.transform.SetParent(transform, false);
        stone.line = stone.marker.AddComponent<LineRenderer>();
        stone.line.sharedMaterial = warning;
        stone.line.loop = true; stone.line.positionCount = 20; stone.line.widthMultiplier = 0.04f;
        stone.line.shadowCastingMode = ShadowCastingMode.Off;
        stone.visual.SetActive(false); stone.marker.SetActive(false);
        return stone;
    }

    public static int DamageFor(int maximum, int tier)
    {
        // E.g. MaxHP 1000, tier 2 gives 30; MaxHP 40, tier 0 gives 0.4, rounded to 0, then raised
        // to the minimum of 1.
        return Mathf.Max(1, Mathf.RoundToInt(maximum * (tier == 2 ? 0.03f : tier == 1 ? 0.02f : 0.01f)));
    }

    public static int ApplyStone(PracticeTarget source, PracticeTarget target, int tier, Vector3 point)
    {
        // Rejects a dead or missing source, self hits, the source's own children, untargetable
        // targets and teammates.
        if (source == null || !source.IsAlive || target == null || target == source ||
            target.transform.IsChildOf(source.transform) || !target.IsTargetable || target.Team == source.Team) return 0;
        if (!target.Receive(DamageFor(target.MaxHP, tier), source.Team, point, source, null, false, true)) return 0;
        // The damage actually applied, which can differ from the requested amount.
        int applied = target.LastAppliedDamage;
        if (applied <= 0) return applied;
        int before = source.HP;
        // Heals 35% of the applied damage as a fraction of the owner's max; e.g. 30 applied heals
        // 10.5 HP.
        source.HealFraction(applied * HealingRatio / source.MaxHP);
        // Measured as the HP difference, so a heal capped at max reports only the real gain.
        int restored = source.HP - before;
        if (restored > 0) RockHealingNotice.Report(source, restored);
        return applied;
    }

    void SpawnStone()
    {
        Vector2 circle = Random.insideUnitCircle * Radius;
        Vector3 target = transform.position + new Vector3(circle.x, 0f, circle.y);
        PracticeTarget marked = null;
        // Spawned 0, 5, 10 and so on aim at the nearest enemy; starting at Radius² keeps the
        // choice inside the circle.
        if (!visualOnly && Spawned % 5 == 0)
        {
            float nearest = Radius * Radius;
            foreach (PracticeTarget candidate in FindObjectsByType<PracticeTarget>())
            {
                if (candidate == owner || candidate.Team == owner.Team || !candidate.IsTargetable) continue;
                Vector3 delta = candidate.transform.position - transform.position; delta.y = 0f;
                if (delta.sqrMagnitude > nearest) continue;
                // The landing point takes the enemy's full position, height included.
                nearest = delta.sqrMagnitude; marked = candidate; target = candidate.transform.position;
            }
        }
        // Casts down 50 m from 0.3 m above the landing point to find the ground.
        int count = Physics.RaycastNonAlloc(target + Vector3.up * 0.3f, Vector3.down, groundHits, 50f, ~0, QueryTriggerInteraction.Ignore);
        // A full buffer may have dropped hits, so RaycastAll repeats the cast to see them all.
        RaycastHit[] ground = count == groundHits.Length
            ? Physics.RaycastAll(target + Vector3.up * 0.3f, Vector3.down, 50f, ~0, QueryTriggerInteraction.Ignore) : groundHits;
        if (ground != groundHits) count = ground.Length;
        float bestDistance = float.MaxValue;
        float landingTop = target.y + 0.3f;
        for (int index = 0; index < count; index++)
        {
            RaycastHit hit = ground[index];
            // Keeps the nearest hit that is not on a target, faces up (normal.y above 0.6, slopes
            // under about 53°) and is no higher than the start; with none, target.y stays.
            if (hit.distance < bestDistance && hit.collider.GetComponentInParent<PracticeTarget>() == null
                && hit.normal.y > 0.6f && hit.point.y <= landingTop)
            { bestDistance = hit.distance; target.y = hit.point.y; }
        }
        // Tier odds: 60% tier 0, 30% tier 1 (0.4 × 0.75), 10% tier 2.
        int tier = Random.Range(0, 10) < 6 ? 0 : Random.Range(0, 4) < 3 ? 1 : 2;
        float size = tier == 2 ? 1f : tier == 1 ? 0.65f : 0.36f;
        var stone = pool.Count > 0 ? pool.Dequeue() : MakeStone();
        stone.target = target; stone.marked = marked; stone.deployment = marked?.DeploymentId ?? 0;
        stone.tier = tier; stone.size = size;
        // Starts 18 m above its landing point.
        stone.visual.transform.position = target + Vector3.up * 18f;
        stone.visual.transform.localScale = new Vector3(size, size * 0.8f, size * 0.9f);
        stone.visual.transform.rotation = Random.rotation;
        for (int index = 0; index < 20; index++)
        {
            float angle = index * Mathf.PI * 2f / 20f;
            stone.line.SetPosition(index, target + new Vector3(Mathf.Cos(angle) * size, 0.07f, Mathf.Sin(angle) * size));
        }
        // Visual copies show the rock of only every fifth stone; the warning ring always shows.
        stone.visual.SetActive(!visualOnly || Spawned % 5 == 0); stone.marker.SetActive(true);
        stones.Add(stone);
        Spawned++;
    }

    void Update()
    {
        // The rain ends when the owner dies, is destroyed or respawns.
        if (owner == null || !owner.IsAlive || owner.DeploymentId != deployment) { Destroy(gameObject); return; }
        float elapsed = Time.time - began;
        if (elapsed > Duration) { Destroy(gameObject); return; }
        while (Spawned < PresentationStoneCount && elapsed >= Spawned * (Duration - FlightTime) / (PresentationStoneCount - 1)) SpawnStone();
        // Backwards, because landed stones are removed from the list inside the loop.
        for (int index = stones.Count - 1; index >= 0; index--)
        {
            Stone stone = stones[index];
            TrackMarkedStone(stone);
            Vector3 previous = stone.visual.transform.position;
            // At most 30 m/s, and never past the landing height.
            float step = Mathf.Min(30f * Time.deltaTime, Mathf.Max(0f, previous.y - stone.target.y));
            // Visual copies cast nothing, so they never hit or damage.
            int hitsCount = visualOnly ? 0 : Physics.SphereCastNonAlloc(previous, stone.size * 0.4f, Vector3.down, fallHits, step, ~0, QueryTriggerInteraction.Ignore);
            RaycastHit[] hitsBuffer = fallHits;
            // Repeats the cast with SphereCastAll when the buffer filled, so no closer hit is
            // missed.
            if (hitsCount == fallHits.Length)
            { hitsBuffer = Physics.SphereCastAll(previous, stone.size * 0.4f, Vector3.down, step, ~0, QueryTriggerInteraction.Ignore); hitsCount = hitsBuffer.Length; }
            int firstTarget = -1;
            float firstDistance = float.MaxValue;
            for (int hitIndex = 0; hitIndex < hitsCount; hitIndex++)
            {
                RaycastHit choice = hitsBuffer[hitIndex];
                var choiceRoot = choice.collider.GetComponentInParent<PracticeTarget>();
                if (choice.collider.transform.IsChildOf(owner.transform) || choiceRoot == owner) continue;
                // The owner, its children, allies and untargetable targets are passed through;
                // terrain and other colliders still count as impacts.
                if (choiceRoot != null && (choiceRoot.Team == owner.Team || !choiceRoot.IsTargetable)) continue;
                if (choice.distance < firstDistance) { firstDistance = choice.distance; firstTarget = hitIndex; }
            }
            bool damaged = firstTarget >= 0;
            Vector3 impact = stone.target;
            if (damaged)
            {
                RaycastHit hit = hitsBuffer[firstTarget];
                impact = hit.point;
                PracticeTarget struck = hit.collider.GetComponentInParent<PracticeTarget>();
                if (!visualOnly && struck != null)
                {
                    Vector3 remote = struck.transform.position - transform.position; remote.y = 0f;
                    // Damage applies only if the struck target's centre is inside the circle
                    // horizontally.
                    if (remote.sqrMagnitude <= Radius * Radius)
                    {
                        int applied = ApplyStone(owner, struck, stone.tier, hit.point);
                        if (traceServer && applied > 0)
                            Debug.Log($"[ROCK] {owner.Pilot?.Name} → {struck.Pilot?.Name}: piedra confirmó {applied} HP de daño");
                    }
                }
            }
            stone.visual.transform.position = previous + Vector3.down * step;
            stone.visual.transform.Rotate(40f * Time.deltaTime, 65f * Time.deltaTime, 0f);
            // A stone ends on any hit, on reaching its landing height or when time runs out.
            if (damaged || stone.visual.transform.position.y <= stone.target.y + 0.02f || elapsed >= Duration)
            {
                // No sound without a graphics device; visual copies play at most one impact per
                // 0.15 s.
                if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null && (!visualOnly || Time.time >= nextImpactSound))
                    { RockStoneImpactAudio.Emit(impact, stone.tier); nextImpactSound = Time.time + 0.15f; }
                // Hidden and returned to the pool for reuse.
                stone.visual.SetActive(false); stone.marker.SetActive(false); pool.Enqueue(stone); stones.RemoveAt(index);
            }
        }
        if (elapsed >= Duration) Destroy(gameObject);
    }

    void TrackMarkedStone(Stone stone)
    {
        PracticeTarget marked = stone.marked;
        // Homing stops when the marked target is gone, untargetable or has respawned.
        if (marked == null || !marked.IsTargetable || marked.DeploymentId != stone.deployment) return;
        Vector3 target = marked.transform.position;
        Vector3 horizontal = target - transform.position; horizontal.y = 0f;
        if (horizontal.sqrMagnitude > Radius * Radius) return;
        Vector3 stoneAt = stone.visual.transform.position;
        // Within 2 m above the target the stone stops steering and falls straight.
        if (stoneAt.y <= target.y + 2f) return;
        // Horizontal steering capped at 18 m/s.
        Vector3 delta = Vector3.ClampMagnitude(new Vector3(target.x - stoneAt.x, 0f, target.z - stoneAt.z), 18f * Time.deltaTime);
        // A blocked sideways move cancels this frame's steering.
        if (Physics.SphereCast(stoneAt, stone.size * 0.4f, delta.normalized, out _, delta.magnitude, ~0, QueryTriggerInteraction.Ignore)) return;
        stone.visual.transform.position = stoneAt + delta;
        // The warning ring and landing point move with the stone so the warning stays under it.
        stone.marker.transform.position += delta;
        stone.target += delta;
    }

    void OnDestroy()
    {
        // The materials are made per rain in Create, so each rain destroys its own.
        if (rock != null) Destroy(rock);
        if (warning != null) Destroy(warning);
    }
}
