/*
 * Handles the Bastion weapon. Spec turns energy and stars into rank stats. Fire plays a launch
 * sound and starts a coroutine on the owner that grows a ring outward each frame up to
 * MaximumRange. Each enemy the ring first reaches through a clear path becomes a detonation point
 * that damages it and nearby enemies, at most once per pulse, and shoves them. Sound and particles
 * play only when ForjaProjectile.RenderEffects is set. RemoteLaunch and RemoteImpact replay the
 * sound and visuals at a point without dealing damage, using the BastionImpactVisual pool of up to
 * 24 reusable fog systems. BattleBotLoadoutSync tracks each bot's current side weapons by pilot
 * index under a revision counter, and BattleBotLoadout.Prepare applies one such record to a bot
 * profile.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public static class Bastion
{
    public const int StandardEnergy = 16;
    public const int CompactEnergy = 12;
    public const float Interval = .8f;
    /// <summary>
    /// Splash reach is 4 units, a push moves 2 units, the front travels 34 units per second, and
    /// trailing rings are spaced 2.2 units apart.
    /// </summary>
    private const float BlastRadius = 4f, PushDistance = 2f, WaveSpeed = 34f, RingSpacing = 2.2f;
    private static Material fogMaterial;
    private static AudioClip launchClip, impactClip;

    public static bool HasEnergy(int energy) => WeaponCatalog.HasEnergy(energy);

    public static WeaponRankSpec Spec(int energy, int stars, bool maxed)
    {
        stars = Mathf.Clamp(stars, 1, 6);
        int floor = 364 * energy;
        // The base is 364 per energy. Below a maxed 6 stars it scales from 45% at 1 star to 90% at
        // 6. For example, energy 16 at 3 stars gives 5824 × 0.63 ≈ 3669.
        int damage = maxed && stars == 6 ? floor : Mathf.RoundToInt(floor * Mathf.Lerp(.45f, .9f, (stars - 1) / 5f));
        // Energy of 12 or less gets a 20% bonus. For example, energy 12 maxed at 6 stars gives
        // 4368 → 5242, then ×1.3 → 6815.
        if (energy <= CompactEnergy) damage = Mathf.RoundToInt(damage * 1.2f);
        if (maxed && stars == 6) damage = Mathf.RoundToInt(damage * 1.3f);
        // Energy 16 maxed at 6 stars is pinned to 9000, replacing the 7571 the formula would give.
        if (energy == StandardEnergy && maxed && stars == 6) damage = 9000;
        return new WeaponRankSpec
        {
            Family = "Bastión", Type = "Pulso de nanobots", Rarity = "Exclusivo", Energy = energy,
            Stars = stars, Maxed = maxed && stars == 6, Confirmed = HasEnergy(energy),
            DamagePerMissile = damage, MagazineDamage = damage * 5, Power = Mathf.RoundToInt(damage / 100f),
            EquipmentLimit = 2, BlastRadius = BlastRadius, MagazineSize = 5, ReloadSeconds = 4,
            CadenceRPM = 75, OptimalRange = 40, MaximumRange = 40, Source = "Valores iniciales de Bastión"
        };
    }

    public static void Fire(Transform muzzle, PracticeTarget owner, WeaponRankSpec spec)
    {
        var center = muzzle.position;
        // The ??= loads each clip from Resources once and reuses it afterwards.
        Play(launchClip ??= Resources.Load<AudioClip>("Bastion-1-Salida"), center, owner);
        // The pulse runs as a coroutine on the owner, so it lives only as long as the owner's
        // coroutines do.
        owner.StartCoroutine(Expand(center, owner, spec));
    }

    private static IEnumerator Expand(Vector3 center, PracticeTarget owner, WeaponRankSpec spec)
    {
        int team = owner.Team;
        var run = owner.Pilot?.CurrentRun;
        // detonations leaves gaps in the ring particles around impact points, and affected keeps
        // any target from being damaged twice by one pulse.
        var detonations = new List<Vector3>();
        var affected = new HashSet<PracticeTarget>();
        int pulseFeed = BastionPulseFeed.Begin(center, spec.MaximumRange);
        var wave = ForjaProjectile.RenderEffects ? MakeFog("Onda de Bastión", center) : null;
        // Targets are gathered once at fire time, so anything spawned later is never hit, and
        // destroyed entries are skipped by the null check.
        float radius = 0; var targets = UnityEngine.Object.FindObjectsByType<PracticeTarget>();
        while (radius < spec.MaximumRange)
        {
            // The radius grows 34 units per second and is clamped, so the final frame lands
            // exactly on the range (about 1.2 s for a range of 40) and the loop ends.
            radius = Mathf.Min(spec.MaximumRange, radius + WaveSpeed * Time.deltaTime);
            BastionPulseFeed.Advance(pulseFeed, radius);
            // Up to four rings are drawn, at 0, 2.2, 4.4 and 6.6 units behind the front. Rings at
            // 0.15 or less are skipped.
            for (int i = 0; i < 4; i++)
            {
                float ring = radius - i * RingSpacing;
                if (wave != null && ring > .15f) EmitRing(wave, center, ring, detonations);
            }
            foreach (var target in targets)
            {
                if (target == null || target.Team == team || !target.IsTargetable || affected.Contains(target)) continue;
                var collider = target.GetComponent<Collider>();
                // Using the nearest collider point means a large target is reached when the front
                // touches its surface, not its centre.
                Vector3 point = collider != null ? collider.ClosestPoint(center) : target.transform.position;
                if ((point - center).sqrMagnitude > radius * radius || !HasClearPath(center, point, owner, target)) continue;
                detonations.Add(point);
                Play(impactClip ??= Resources.Load<AudioClip>("Bastion-2-Impacto"), point, owner);
                UnityEngine.Object.FindAnyObjectByType<DedicatedBattleWorker>()?.RecordBastionImpact(point);
                if (ForjaProjectile.RenderEffects)
                {
                    var explosion = MakeFog("Detonación de Bastión", point);
                    var burst = explosion.main; burst.startSpeed = new ParticleSystem.MinMaxCurve(7f, 17f);
                    explosion.Emit(new ParticleSystem.EmitParams { startColor = new Color(1f, .83f, .25f, .85f), startSize = 1.8f, startLifetime = .32f }, 110);
                    UnityEngine.Object.Destroy(explosion.gameObject, .5f);
                }
                foreach (var secondary in targets)
                {
                    if (secondary == null || secondary.Team == team || !secondary.IsTargetable || affected.Contains(secondary)) continue;
                    var bounds = secondary.GetComponent<Collider>();
                    Vector3 secondaryPoint = bounds != null ? bounds.bounds.center : secondary.transform.position;
                    // The reached target itself always takes damage. Other enemies need their
                    // bounds centre within 4 units of the impact point and a clear path from it.
                    if (secondary != target && ((secondaryPoint - point).sqrMagnitude > BlastRadius * BlastRadius || !HasClearPath(point, secondaryPoint, owner, secondary))) continue;
                    affected.Add(secondary);
                    secondary.Receive(spec.DamagePerMissile, team, center, owner, run);
                    // Only enemies that are still targetable and actually took damage are pushed.
                    // The reached target moves away from the pulse centre, and splash targets move
                    // away from the impact point.
                    if (secondary.IsTargetable && secondary.LastAppliedDamage > 0)
                        secondary.StartCoroutine(Push(secondary, secondary == target ? point - center : secondaryPoint - point));
                }
            }
            yield return null;
        }
        BastionPulseFeed.End(pulseFeed);
    }

    public static void RemoteLaunch(Vector3 point) { if (ForjaProjectile.RenderEffects) CombatAudio.NormalShot(launchClip ??= Resources.Load<AudioClip>("Bastion-1-Salida"), point, false); }
    public static void RemoteImpact(Vector3 point)
    {
        if (!ForjaProjectile.RenderEffects) return;
        BastionImpactVisual.Show(point);
        CombatAudio.NormalShot(impactClip ??= Resources.Load<AudioClip>("Bastion-2-Impacto"), point, false);
    }

    /// <summary>
    /// Sounds from a human pilot's weapon are mostly 2D (0.25 spatial blend), while others are
    /// fully 3D. Each sound gets a temporary object that is destroyed just after the clip ends.
    /// </summary>
    private static void Play(AudioClip clip, Vector3 position, PracticeTarget owner)
    {
        if (!ForjaProjectile.RenderEffects || clip == null) return;
        var holder = new GameObject("Audio Bastión") { transform = { position = position } };
        var source = holder.AddComponent<AudioSource>();
        source.spatialBlend = owner.Pilot?.IsHuman == true ? .25f : 1f; source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 12f; source.maxDistance = 80f; source.dopplerLevel = 0f; source.priority = 55;
        source.volume = CombatAudio.Effects * CombatAudio.Master; source.clip = clip; source.Play();
        UnityEngine.Object.Destroy(holder, clip.length + .1f);
    }

    private static bool HasClearPath(Vector3 from, Vector3 to, PracticeTarget source, PracticeTarget target)
    {
        // The mask ~4 leaves out layer 2, and trigger colliders are ignored.
        var offset = to - from; var hits = Physics.RaycastAll(from, offset.normalized, offset.magnitude, ~4, QueryTriggerInteraction.Ignore);
        foreach (var hit in hits)
        {
            // Hits on any PracticeTarget never block. Any other collider blocks unless it belongs
            // to a BarrierShield of the firer's team.
            var blocker = hit.collider.GetComponentInParent<PracticeTarget>();
            if (blocker != null) continue;
            var shield = hit.collider.GetComponentInParent<BarrierShield>();
            if (shield == null || shield.Team != source.Team) return false;
        }
        return true;
    }

    private static IEnumerator Push(PracticeTarget target, Vector3 direction)
    {
        // The push is horizontal only. Remembering the deployment id ends the push if the target
        // is redeployed mid-slide.
        direction.y = 0f; var controller = target.GetComponent<CharacterController>(); int deployment = target.DeploymentId; float moved = 0;
        while (moved < PushDistance && target.IsTargetable && target.DeploymentId == deployment && controller != null && controller.enabled)
        {
            // The push moves 10 units per second, with the last step trimmed so the total is
            // exactly PushDistance.
            float step = Mathf.Min(PushDistance - moved, 10f * Time.deltaTime);
            // The push ends early as soon as the controller hits something sideways.
            if ((controller.Move(direction.normalized * step) & CollisionFlags.CollidedSides) != 0) yield break;
            moved += step; yield return null;
        }
    }

    private static void EmitRing(ParticleSystem wave, Vector3 center, float radius, List<Vector3> detonations)
    {
        // The ring uses 9 particles per unit of radius, clamped to 24–140. For example, radius 2
        // gives 24, radius 10 gives 90 and radius 20 gives 140.
        int count = Mathf.Clamp(Mathf.CeilToInt(radius * 9), 24, 140);
        for (int i = 0; i < count; i++)
        {
            // The angle is jittered within each particle's own slice, so the spacing stays even
            // but irregular.
            float angle = (i + Random.value) * Mathf.PI * 2f / count;
            var horizontal = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
            var position = center + horizontal * (radius + Random.Range(-.35f, .35f)) + Vector3.up * Random.Range(-.45f, .45f);
            // Particles within 4 units (16 = 4²) of a detonation are dropped, leaving a gap where
            // the wave struck.
            if (detonations.Exists(contact => (position - contact).sqrMagnitude <= 16f)) continue;
            wave.Emit(new ParticleSystem.EmitParams { position = position, velocity = horizontal * WaveSpeed * .65f, startSize = Random.Range(.65f, 2.1f), startLifetime = .1f, startColor = new Color(1, .7f, .08f, .2f) }, 1);
        }
    }

    /// <summary>
    /// Builds a world-space particle system with emission off, so particles appear only through
    /// explicit Emit calls, and alpha fades from 1 to 0 over each particle's life. Pooled systems
    /// are capped at 128 particles and kept. Others hold up to 3000 and are destroyed after 2 s.
    /// </summary>
    internal static ParticleSystem MakeFog(string label, Vector3 center, bool pooled = false)
    {
        if (fogMaterial == null)
        {
            var texture = new Texture2D(64, 64, TextureFormat.RGBA32, false); var pixels = new Color[4096];
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
            {
                float d = new Vector2(x - 31.5f, y - 31.5f).magnitude / 31.5f;
                // d is 0 at the centre and 1 at the edge. Alpha is (1 − d²)² scaled by Perlin
                // noise between 0.25 and 1, and anything beyond the edge is 0.
                float alpha = Mathf.Pow(Mathf.Clamp01(1 - d * d), 2) * Mathf.Lerp(.25f, 1f, Mathf.PerlinNoise(x * .18f, y * .18f));
                pixels[y * 64 + x] = new Color(1, 1, 1, alpha);
            }
            texture.SetPixels(pixels); texture.Apply(false, true); texture.wrapMode = TextureWrapMode.Clamp;
            fogMaterial = new Material(Shader.Find("Sprites/Default")) { mainTexture = texture };
        }
        var holder = new GameObject(label) { transform = { position = center } };
        var effect = holder.AddComponent<ParticleSystem>(); effect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = effect.main; main.simulationSpace = ParticleSystemSimulationSpace.World; main.maxParticles = pooled ? 128 : 3000; main.startSpeed = 0;
        var emission = effect.emission; emission.enabled = false;
        var color = effect.colorOverLifetime; color.enabled = true;
        var gradient = new Gradient();
        gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) }, new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(0, 1) });
        color.color = gradient;
        var sprite = effect.GetComponent<ParticleSystemRenderer>(); sprite.sharedMaterial = fogMaterial; sprite.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        effect.Play(); if (!pooled) UnityEngine.Object.Destroy(holder, 2);
        return effect;
    }
}

// Keeps the continuous burst inside each client's below-target frame budget.
public sealed class BastionImpactVisual : MonoBehaviour
{
    private const int Capacity = 24;
    private static BastionImpactVisual instance;
    /// <summary>
    /// The pool object is created lazily by WarmOne or Show.
    /// </summary>
    public static int PoolCount => instance != null ? instance.count : 0;

    /// <summary>
    /// Adds at most one slot per call, so the caller can spread creation over several frames.
    /// Returns false when effects are off or the pool is full.
    /// </summary>
    public static bool WarmOne()
    {
        if (!ForjaProjectile.RenderEffects) return false;
        if (instance == null) instance = new GameObject("Bastión · impactos reutilizables").AddComponent<BastionImpactVisual>();
        if (instance.count >= Capacity) return false;
        instance.CreateSlot();
        return true;
    }

    /// <summary>
    /// Callers must ensure count &lt; Capacity. New slots sit under the pool object, stopped and
    /// inactive.
    /// </summary>
    private int CreateSlot()
    {
        int index = count++;
        effects[index] = Bastion.MakeFog("Detonación de Bastión", Vector3.zero, true);
        effects[index].transform.SetParent(transform, true);
        var burst = effects[index].main; burst.startSpeed = new ParticleSystem.MinMaxCurve(7, 17);
        effects[index].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        effects[index].gameObject.SetActive(false);
        return index;
    }
    private readonly ParticleSystem[] effects = new ParticleSystem[Capacity];
    private readonly float[] until = new float[Capacity];
    /// <summary>
    /// A burst of 110 particles is spread out: 40 when shown, then up to 35 per later frame from
    /// the remaining 70.
    /// </summary>
    private readonly int[] remainingBurst = new int[Capacity], lastBurstFrame = new int[Capacity];
    private int count;
    public static int ActiveCount
    {
        get { int active = 0; if (instance != null) for (int i = 0; i < instance.count; i++) if (instance.effects[i].gameObject.activeSelf) active++; return active; }
    }

    public static void Show(Vector3 point)
    {
        if (!ForjaProjectile.RenderEffects) return;
        if (instance == null) instance = new GameObject("Bastión · impactos reutilizables").AddComponent<BastionImpactVisual>();
        instance.Emit(point);
    }

    private void Emit(Vector3 point)
    {
        int index = -1;
        // Reuse order: the first inactive slot, then a new slot while under capacity, then the
        // slot whose expiry time is soonest.
        for (int i = 0; i < count; i++) if (!effects[i].gameObject.activeSelf) { index = i; break; }
        if (index < 0 && count < Capacity) index = CreateSlot();
        if (index < 0)
        {
            index = 0;
            for (int i = 1; i < count; i++) if (until[i] < until[index]) index = i;
        }
        var effect = effects[index];
        effect.gameObject.SetActive(true);
        // Clearing before the move stops a reused slot from carrying old particles to the new
        // point.
        effect.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        effect.transform.position = point;
        effect.Play();
        EmitParticles(effect, 40);
        remainingBurst[index] = 70;
        // Marking the current frame keeps Update from adding more particles in the same frame the
        // burst started.
        lastBurstFrame[index] = Time.frameCount;
        // Unscaled time lets slots expire even when the time scale is changed.
        until[index] = Time.unscaledTime + .5f;
    }
    private void Update()
    {
        for (int i = 0; i < count; i++) if (effects[i].gameObject.activeSelf && remainingBurst[i] > 0 && lastBurstFrame[i] != Time.frameCount) { int count = Mathf.Min(35, remainingBurst[i]); EmitParticles(effects[i], count); remainingBurst[i] -= count; lastBurstFrame[i] = Time.frameCount; }
        // Slots are stopped and deactivated 0.5 s after they were last shown, which frees them for
        // reuse.
        for (int i = 0; i < count; i++) if (effects[i].gameObject.activeSelf && Time.unscaledTime >= until[i]) { effects[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); effects[i].gameObject.SetActive(false); }
    }
    private static void EmitParticles(ParticleSystem effect, int count) => effect.Emit(new ParticleSystem.EmitParams { startColor = new Color(1f, .83f, .25f, .85f), startSize = 1.8f, startLifetime = .32f }, count);
}

[System.Serializable]
public sealed class BattleAngelEffect
{
    public int id, source, target, sourceDeployment, targetDeployment;
    public float warning, lava;
}


[System.Serializable]
public sealed class BattleBotLoadout
{
    public int index, deployment, leftStars, rightStars;
    public bool leftMaxed, rightMaxed;
    public string name;
    public MechSideLoadout weapons;
    /// <summary>
    /// Skips humans, remote party members and empty loadouts. Otherwise it clears any side in the
    /// bot's other slots that holds the same weapon as either side here, then grants both weapons
    /// at the recorded stars and maxed state.
    /// </summary>
    public void Prepare(PilotState bot)
    {
        if (bot == null || bot.IsHuman || bot.IsRemotePartyMember || weapons == null) return;
        var left = weapons.Left?.Entry; var right = weapons.Right?.Entry;
        for (int slot = 0; slot < bot.Profile.Equipped.Length; slot++)
            if (slot != weapons.Slot)
                for (int side = 0; side < 2; side++)
                {
                    var item = bot.Profile.SideWeapon(slot, side);
                    if (item != null && (HangarProfile.SameWeapon(item, left) || HangarProfile.SameWeapon(item, right))) bot.Profile.PreviewSide(slot, side, null);
                }
        if (left != null) BotArmory.Grant(bot.Profile, left, leftStars, leftMaxed);
        if (right != null) BotArmory.Grant(bot.Profile, right, rightStars, rightMaxed);
    }
}

/// <summary>
/// Entries are keyed by position in the pilot list. Revision goes up once per created or rebuilt
/// entry, and Clear resets it to 0.
/// </summary>
public sealed class BattleBotLoadoutSync
{
    private readonly Dictionary<int, BattleBotLoadout> cache = new();
    public int Revision { get; private set; }
    public void Clear() { cache.Clear(); Revision = 0; }
    public void Update(IList<PilotState> pilots)
    {
        for (int index = 0; index < pilots.Count; index++)
        {
            var pilot = pilots[index];
            // Only bot pilots with a mech and a selected slot are tracked.
            if (pilot == null || pilot.IsHuman || pilot.IsRemotePartyMember || pilot.Mech == null || pilot.CurrentSlot < 0) continue;
            bool missing = !cache.TryGetValue(index, out var current);
            // An entry is rebuilt when it is new, when the mech has been redeployed, or when the
            // bot switched slots.
            if (missing || current.deployment != pilot.Mech.DeploymentId || current.weapons.Slot != pilot.CurrentSlot)
            {
                var left = pilot.Profile.SideWeapon(pilot.CurrentSlot, 0); var right = pilot.Profile.SideWeapon(pilot.CurrentSlot, 1);
                cache[index] = new BattleBotLoadout { index = index, deployment = pilot.Mech.DeploymentId, name = pilot.Name,
                    leftStars = left?.Rank(pilot.Profile) ?? 0, rightStars = right?.Rank(pilot.Profile) ?? 0,
                    leftMaxed = left?.Maxed(pilot.Profile) == true, rightMaxed = right?.Maxed(pilot.Profile) == true,
                    weapons = new MechSideLoadout { Slot = pilot.CurrentSlot, Left = MountedArmoryWeapon.From(left), Right = MountedArmoryWeapon.From(right) } };
                Revision++;
            }
        }
    }
    public BattleBotLoadout[] Pending(int acknowledged)
    {
        // Returns null when the caller has seen the current revision. Otherwise it returns a copy
        // of every cached loadout, not just the changed ones.
        if (acknowledged >= Revision) return null;
        var loadouts = new BattleBotLoadout[cache.Count];
        cache.Values.CopyTo(loadouts, 0);
        return loadouts;
    }
}
