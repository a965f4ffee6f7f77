/*
 * Runs two independent side weapons, index 0 for the left and 1 for the right, on a rig under the
 * turret. Initialize creates the hidden rig. Configure reads the pilot profile's side loadout for
 * a slot, rebuilds the models only when a loadout signature changes, then refills everything
 * through ResetWeapons. Fire is called each frame with the left and right requests and an aim ray,
 * and sends each side to its family's firing logic. That logic keeps ammo, reload time, next-shot
 * time and state flags in parallel two-element arrays. Nemesis sides hand their ammo and reload to
 * a per-side magazine object, and Prisma sides spend a continuous 18-second beam budget.
 */
using System.Collections;
using UnityEngine;

public sealed class SideArmoryWeapon : MonoBehaviour, IManualReloadWeapon
{
    public const float NemesisLauncherScale = 1f;
    /// <summary>
    /// Set only for Forja sides, and kept in step with the side's ammo count.
    /// </summary>
    private readonly ForjaVisual[] forjaVisuals = new ForjaVisual[2];
    private readonly ArmoryEntry[] entries = new ArmoryEntry[2];
    private readonly WeaponRankSpec[] specs = new WeaponRankSpec[2];
    /// <summary>
    /// guns holds each side's mount frame, not the loaded model; muzzles holds the point that shots
    /// and effects come from.
    /// </summary>
    private readonly Transform[] guns = new Transform[2], muzzles = new Transform[2];
    /// <summary>
    /// The PracticeTarget on this same object, fetched in Initialize; it supplies team, alive and
    /// stun state, pilot profile and position.
    /// </summary>
    private PracticeTarget health;
    private readonly RocketLuncherVisual[] rockets = new RocketLuncherVisual[2];
    /// <summary>
    /// Magazine count for every family except Nemesis, whose count lives in nemesis[side].
    /// </summary>
    private readonly int[] ammo = new int[2];
    /// <summary>
    /// ready is the time a reload ends, next is the earliest time of the next shot, and second is
    /// when the delayed second Gemelas missile leaves.
    /// </summary>
    private readonly float[] ready = new float[2], next = new float[2], second = new float[2];
    /// <summary>
    /// firing is cleared at the start of each side's turn in Fire and set when a shot goes out;
    /// pending marks a Gemelas second missile still owed.
    /// </summary>
    private readonly bool[] held = new bool[2], firing = new bool[2], pending = new bool[2];
    /// <summary>
    /// Unscaled time before which another Nemesis rejection log is suppressed, which limits logging
    /// to one line per second per side.
    /// </summary>
    private readonly float[] nemesisDiagnosticAt = new float[2];
    private readonly NemesisDartMagazine[] nemesis = { new NemesisDartMagazine(), new NemesisDartMagazine() };
    /// <summary>
    /// stormFiring stays true while a StarBreaker volley coroutine runs; rocketBurst keeps rockets
    /// firing after the request is released until the magazine is empty.
    /// </summary>
    private readonly bool[] stormFiring = new bool[2];
    private readonly bool[] rocketBurst = new bool[2];
    /// <summary>
    /// Target and aim point captured for the first Gemelas missile; Guided reuses them for the
    /// delayed second one.
    /// </summary>
    private readonly PracticeTarget[] captured = new PracticeTarget[2];
    private readonly Vector3?[] points = new Vector3?[2];
    /// <summary>
    /// Slot plus serialized loadout data from the last rebuild; while it matches, Configure keeps
    /// the existing models.
    /// </summary>
    private string signature = "";
    private Material glow, metal;
    private readonly ArcoSwarmVisual[] arcoCharge = new ArcoSwarmVisual[2];
    /// <summary>
    /// Prisma beam state per side: beam end point, seconds used out of the 18-second budget,
    /// seconds of unbroken contact with one target, and fractional damage not yet applied.
    /// </summary>
    private readonly Vector3[] prismaBeamEnd = new Vector3[2];
    private readonly float[] prismaUsed = new float[2], prismaContact = new float[2], prismaDamage = new float[2];
    /// <summary>
    /// prismaTarget is the target currently touched; prismaLocked is the locked target, valid only
    /// while its DeploymentId still equals prismaDeployment.
    /// </summary>
    private readonly PracticeTarget[] prismaTarget = new PracticeTarget[2], prismaLocked = new PracticeTarget[2];
    private readonly int[] prismaDeployment = new int[2];
    private GemelasTargetLock targeting;
    /// <summary>
    /// Proposal stored by SetArcTargetProposal; non-human pilots use it for Arco discharges only
    /// while hasArcProposal is true.
    /// </summary>
    private PracticeTarget arcProposal;
    private int arcProposalDeployment;
    private bool hasArcProposal;
    public Transform Rig { get; private set; }
    public bool Active { get; private set; }

    /// <summary>
    /// Shows a brief orange point light at the muzzle for a shot made elsewhere; the object
    /// destroys itself after 0.09 seconds.
    /// </summary>
    public void ShowRemoteMuzzleFlash(int side)
    {
        if (!Active || side < 0 || side >= muzzles.Length || muzzles[side] == null) return;
        var transform = muzzles[side];
        var flash = new GameObject("Destello de disparo remoto") { transform = { position = transform.position } };
        var light = flash.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = new Color(1f, .64f, .28f);
        light.intensity = 4f;
        light.range = 4f;
        Object.Destroy(flash, .09f);
    }

    /// <summary>
    /// Only Forja sides hold a visual, so for other sides this does nothing.
    /// </summary>
    public void ShowRemoteLoadedAmmo(int side, int count) { if (side >= 0 && side < 2 && count >= 0) forjaVisuals[side]?.SyncAmmo(count); }

    public void SetArcTargetProposal(PracticeTarget target, int deployment, bool provided)
    {
        arcProposal = target;
        arcProposalDeployment = deployment;
        hasArcProposal = provided;
    }

    /// <summary>
    /// Must run before Configure, which uses Rig and health; the rig stays hidden until Configure
    /// finds a side loadout.
    /// </summary>
    public void Initialize(Transform turret)
    {
        health = GetComponent<PracticeTarget>();
        Rig = new GameObject("Armamento independiente izquierda y derecha").transform;
        Rig.SetParent(turret, false);
        Rig.gameObject.SetActive(false);
    }
    public ArmoryEntry Entry(int side) => entries[side];
    public WeaponRankSpec Spec(int side) => specs[side];
    /// <summary>
    /// Returns false here, so RangeSpec returns the stored spec unchanged.
    /// </summary>
    public bool PulseReady(int side) { return false; }
    /// <summary>
    /// Nemesis sides report from their magazine object; every other side uses the local ammo array.
    /// </summary>
    public int Ammo(int side) => entries[side]?.IsNemesis == true ? nemesis[side].Ammo : ammo[side];
    /// <summary>
    /// Outside Nemesis this is ready minus now, floored at zero; for example, ready 12.5 at time 10
    /// gives 2.5 seconds.
    /// </summary>
    public float ReloadRemaining(int side) { return entries[side]?.IsNemesis == true ? nemesis[side].ReloadRemaining(Time.time) : Mathf.Max(0, ready[side] - Time.time); }
    /// <summary>
    /// Counts a pending Gemelas second missile, a running storm volley, a rocket burst and a
    /// Nemesis burst as firing, as well as a shot this frame.
    /// </summary>
    public bool Firing(int side) { return firing[side] || pending[side] || stormFiring[side] || rocketBurst[side] || entries[side]?.IsNemesis == true && nemesis[side].Bursting; }
    public bool HasGemelas { get { return entries[0]?.Family == ArmoryFamily.Gemelas || entries[1]?.Family == ArmoryFamily.Gemelas; } }
    public bool HasNemesis { get { return entries[0]?.IsNemesis == true || entries[1]?.IsNemesis == true; } }
    public bool HasForja { get { return entries[0]?.IsForja == true || entries[1]?.IsForja == true; } }
    public bool HasArco { get { return entries[0]?.IsArco == true || entries[1]?.IsArco == true; } }
    /// <summary>
    /// Families that need the GemelasTargetLock component to fire.
    /// </summary>
    public bool HasGuided { get { return HasGemelas || HasNemesis || HasForja; } }
    public WeaponRankSpec RangeSpec(int side) { return PulseReady(side) ? new WeaponRankSpec { Confirmed = true, OptimalRange = specs[side].PulseRange, MaximumRange = specs[side].PulseRange } : specs[side]; }
    /// <summary>
    /// An empty side contributes 0, so one armed side alone sets the range.
    /// </summary>
    public float MaximumRange { get { return Mathf.Max(specs[0]?.MaximumRange ?? 0f, specs[1]?.MaximumRange ?? 0f); } }

    public void Configure(int slot)
    {
        // Active requires a profile with a side loadout for this slot; without one the rig is
        // hidden and the method returns before any other change.
        var profile = health?.Pilot?.Profile; Active = profile != null && profile.HasSideLoadout(slot); Rig.gameObject.SetActive(Active); if (!Active) return;
        targeting = GetComponent<GemelasTargetLock>();
        // Any change in the slot, the loadouts, the collections, or a side's name, rank or maxed
        // state makes this string differ and forces a rebuild.
        string next = slot + ":" + JsonUtility.ToJson(profile.SideLoadouts) + ":" + JsonUtility.ToJson(profile.StormCollection)
            + ":" + JsonUtility.ToJson(profile.GeminiCollection) + ":" + JsonUtility.ToJson(profile.RocketCollection);
        for (int side = 0; side < 2; side++)
        {
            entries[side] = profile.SideWeapon(slot, side);
            // Rank is raised to at least 1 for the spec lookup, so a rank of 0 reads the rank 1
            // spec.
            specs[side] = entries[side]?.Spec(Mathf.Max(1, entries[side].Rank(profile)), entries[side].Maxed(profile));
            next += ":" + entries[side]?.Name + ":" + entries[side]?.Rank(profile) + ":" + entries[side]?.Maxed(profile);
        }
        // Reach is 170 when either side is Gemelas and 100 otherwise.
        if (HasGuided) targeting = GemelasTargetLock.Prepare(gameObject, HasGemelas ? 170f : HasForja ? 100f : 100f);
        else if (HasGemelas && targeting != null) targeting.SetReach(170f);
        // Without a guided weapon the lock is cleared and the component disabled, so later code
        // that checks targeting.enabled treats it as unavailable.
        if (!HasGuided && targeting != null) { targeting.Clear(); targeting.enabled = false; }
        if (signature != next)
        {
            // Destroy takes effect at the end of the frame, so each child is deactivated first to
            // vanish at once.
            foreach (Transform child in Rig) { child.gameObject.SetActive(false); Destroy(child.gameObject); }
            for (int side = 0; side < 2; side++)
            {
                // Cleared first so an empty side ends with no gun, muzzle, rocket or Forja visual.
                guns[side] = muzzles[side] = null; rockets[side] = null; forjaVisuals[side] = null;
                ArmoryEntry e = entries[side]; if (e == null) continue;
                var gunFrame = new GameObject(side == 0 ? "Arma izquierda" : "Arma derecha").transform;
                gunFrame.SetParent(Rig,false);
                // Rocket launchers mount as energy 6 whatever their own energy.
                int mountEnergy = e.Family == ArmoryFamily.RocketLuncher ? 6 : e.Energy;
            // Slot 2 uses the ball seat, Normal weapons on slot 3 use a fixed offset of 1.2 to
            // either side, and the rest ask the mount adapter.
            gunFrame.localPosition = slot==2 ? BallVisual.WeaponSeat(side) : e.Normal && slot==3 ? new Vector3(side==0?-1.2f:1.2f,.68f,.9f) : WeaponMountAdapter.WeaponPosition(slot,side,mountEnergy);
            // Product of a roster factor (0.5 on slot 5, 0.65 on other added slots, otherwise 1),
            // a family or shotgun size, and the mounted multiplier.
            gunFrame.localScale = Vector3.one * (MechRoster.Added(slot)?slot==5?.5f:.65f:1f)
                * (e.Normal?ShotgunCatalog.Scale(e.Energy):WeaponVisualScale.ForEnergy(mountEnergy))
                * WeaponVisualScale.MountedMultiplier(e.Family,mountEnergy);
                if (e.IsArco) ArcoAudio.Preload();
                // Rocket launchers on slot 2 load a dedicated model for each side instead of the
                // entry's resource.
                bool rockApproved=slot==2&&e.Family==ArmoryFamily.RocketLuncher;
                string resource = rockApproved
                    ? side==0?"RockApprovedRocket":"RockApprovedRocketRight"
                    : e.Resource(side);
                bool starBreaker = e.Family == ArmoryFamily.StarBreaker;
                // A StarBreaker on slot 0 sits at the model's socket 2.25 units lower, at unit
                // scale, and follows that socket.
                if (starBreaker && slot == 0)
                {
                    gunFrame.localPosition = AngelEspectroR7Model.Socket(side) - Vector3.up * 2.25f;
                    gunFrame.localScale = Vector3.one;
                    gunFrame.gameObject.AddComponent<AngelR7MountFollow>().Side = side;
                }
                // StarBreaker racks are built by the model class; every other family loads its
                // prefab from Resources into the frame.
                GameObject f = starBreaker
                    ? AngelEspectroR7Model.InstantiateRack(gunFrame, side)
                    : Object.Instantiate(Resources.Load<GameObject>(resource),gunFrame,false);guns[side]=gunFrame;
                forjaVisuals[side]=e.IsForja?f.GetComponent<ForjaVisual>():null;
                if (e.IsPrisma) { PrismaBeam.Paint(f); if (PrismaBeam.LateralMount(slot) || slot == 9) PrismaBeam.AlignModel(f.transform); }
                if (e.IsLegion) f.AddComponent<LegionBarrelHeat>();
                // Parts are captured before fitting and passed to ApplyMountedLength once the
                // mount is settled.
                var liveParts = WeaponSizePolicy.CaptureModelParts(gunFrame);
                float presence = WeaponVisualScale.Presence(e.Family);
                // Only the first matching branch fits the frame, so the order sets which rule wins
                // for a slot and family pair.
                if (slot == 11 && e.Family == ArmoryFamily.RocketLuncher) StarterWeaponMount.FitRocket(gunFrame, slot, side);
                else if (slot == 7 && starBreaker) StarDepredadorMount.Fit(gunFrame, side);
                else if ((slot == 2 || slot == 11) && starBreaker) StarterWeaponMount.Fit(gunFrame,slot,side,e.Energy,true,1,false,true,false);
                else if (e.IsPrisma && PrismaBeam.LateralMount(slot))
                    StarterWeaponMount.Fit(gunFrame,slot,side,e.Energy,true,1,false,true,true);
                else if (e.IsArco)
                {
                    // Arco scales its longest extent to 1.9435 m at energy 12, otherwise 1.15 m; a
                    // 2.3 m model aiming at 1.15 gets a factor of 0.5, and the 0.001 floor avoids
                    // dividing by zero.
                    float target = e.Energy==12 ? 1.9435f : 1.15f;
                    gunFrame.localScale *= target / Mathf.Max(.001f, WeaponSizePolicy.LongestMetres(f.transform));
                    if (slot == 9) RelevoWeaponMount.Fit(gunFrame, side, false, target*.7f);
                    else if (slot == 0) JalvaTecModel.FitWeapon(gunFrame, side, true);
                    else
                    {
                        StarterWeaponMount.Fit(gunFrame,slot,side,6,true,1,true,true,false);
                        if (slot == 2 || slot == 11 || slot == 12)
                        {
                            // On slots 2, 11 and 12 the follow is rebound to the Arco's inner
                            // bearing and the built-in pin is hidden.
                            var barrel = ArcoBearing.Inner(f.transform, side);
                            var follow = gunFrame.GetComponent<StarterMountFollow>();
                            if (barrel != null && follow != null)
                            {
                                gunFrame.Find("Pin y balero integrado").gameObject.SetActive(false);
                                follow.Bind(follow.Socket, barrel);
                            }
                        }
                    }
                }
                else if (e.IsBastion)
                {
                    if (slot == 9) RelevoWeaponMount.Fit(gunFrame, side, true);
                    else if (slot == 2)
                    {
                        gunFrame.localPosition = BallVisual.WeaponSeat(side);
                        gunFrame.localScale=Vector3.one*.75f;
                        gunFrame.gameObject.AddComponent<RockWeaponSeat>().Initialize(side);
                    }
                    else if (slot == 0) JalvaTecModel.FitWeapon(gunFrame, side, false);
                    else
                    {
                        StarterWeaponMount.Fit(gunFrame, slot, side, 6, true, .85f, false, true, false);
                        if (slot != 7)
                        {
                            // Searches inactive children too for the Bastion's lateral mount
                            // point.
                            var mount = System.Array.Find(f.GetComponentsInChildren<Transform>(true), part => part.name == "Mount_Lateral");
                            var follow = gunFrame.GetComponent<StarterMountFollow>();
                            if (mount != null && follow != null)
                            {
                                gunFrame.Find("Pin y balero integrado").gameObject.SetActive(false);
                                follow.Bind(follow.Socket, mount);
                            }
                        }
                    }
                }
                else if (slot == 11 && e.IsNemesis) WeaponSizePolicy.FitNemesis(gunFrame, slot, side);
                else if (slot == 11 && !e.IsForja) gunFrame.gameObject.AddComponent<StarterMountFollow>().Bind(VerticeDrive.Socket(transform, side), gunFrame);
                else if (e.IsForja)
                {
                    ForjaAudio.Preload();
                    gunFrame.gameObject.AddComponent<ForjaMount>().Initialize(slot,side);
                }
                else if (slot == 12)
                {
                    // Slot 12 rockets are reset to unit scale before fitting.
                    if (e.Family == ArmoryFamily.RocketLuncher) gunFrame.localScale = Vector3.one;
                    StarterWeaponMount.Fit(gunFrame, slot, side, mountEnergy, true, 1, true, true, false);
                    if (e.IsNemesis && side == 1)
                    {
                        var follow = gunFrame.GetComponent<StarterMountFollow>();
                        var pin = gunFrame.Find("Pin y balero integrado");
                        // The right-side Nemesis pin moves 0.09 units along the frame's right
                        // axis, and the follow binds to it.
                        if (follow != null && pin != null) { pin.position += gunFrame.right * .09f; follow.Bind(follow.Socket,pin); }
                    }
                }
                else if (slot == 9) RelevoWeaponMount.Fit(gunFrame,side,false);
                else if (!(starBreaker && slot==0))
                {
                if (slot == 0) JalvaTecModel.FitWeapon(gunFrame, side, e.IsPrisma);
                else if (e.IsNemesis) WeaponSizePolicy.FitNemesis(gunFrame, slot, side);
                else if (rockApproved)
                {
                    gunFrame.localPosition=BallVisual.WeaponSeat(side);
                    gunFrame.localScale=Vector3.one*RockApprovedVisual.RocketScale;
                    gunFrame.gameObject.AddComponent<RockWeaponSeat>().Initialize(side);
                    f.GetComponent<RocketLuncherVisual>().RockBakedRoundOrigins=true;
                }
                else if (e.Family == ArmoryFamily.RocketLuncher) StarterWeaponMount.FitRocket(gunFrame, slot, side);
                else if (MechRoster.Added(slot)) StarterWeaponMount.Fit(gunFrame, slot, side, e.Family==ArmoryFamily.StarBreaker ? 16 : e.Energy,
                    slot==10 || (slot==7 && (e.Family==ArmoryFamily.Gemelas || e.Normal || e.IsNemesis)) || (slot==6 && e.IsLegion) || slot == 5,
                    presence * (e.Family == ArmoryFamily.StarBreaker ? .5f : WeaponVisualScale.MountedMultiplier(e.Family, e.Energy)), false,slot==7 && (e.Normal||e.IsNemesis)); else
                {
                    gunFrame.localScale *= presence;
                    WeaponMountAdapter.Fit(gunFrame, slot, side, slot == 2 || e.Normal || e.IsNemesis);
                }
                }
                // Nemesis barrels rest 20 degrees pitched, either through the follow or by
                // rotating the frame about its tripod seat, or about its own position when there
                // is no tripod.
                if (e.IsNemesis)
                {
                    var follow = gunFrame.GetComponent<StarterMountFollow>();
                    if (follow != null) follow.SetRestPitch(20);
                    else
                    {
                        var tripo = gunFrame.GetComponent<JalvaTecMount>();
                        gunFrame.RotateAround(tripo != null ? gunFrame.TransformPoint(tripo.Seat) : gunFrame.position, gunFrame.right, -20);
                    }
                }
                // Prisma frames grow by 1.3 after fitting, and the mounts are synced so they pick
                // up the new scale.
                if (e.IsPrisma && slot != 9)
                {
                    gunFrame.localScale *= 1.3f;
                    gunFrame.GetComponent<StarterMountFollow>()?.Sync();
                    gunFrame.GetComponent<JalvaTecMount>()?.Sync();
                }
                if (e.Family == ArmoryFamily.Gemelas)
                    gunFrame.GetComponent<StarterMountFollow>()?.SetRestPitch(GemelasWeapon.MountPitch(e.Energy));
                // Arco targets a mounted length of 1 and every other family 0.7.
                float targetLength = e.IsArco ? 1f : .7f;
                WeaponSizePolicy.ApplyMountedLength(gunFrame, f.transform, liveParts, targetLength);
                if (slot == 9 && e.IsNemesis)
                {
                    var fixedMount=f.transform.Find("FixedMount");
                    if(fixedMount!=null) fixedMount.gameObject.SetActive(false);
                }
                // Puts every part of the weapon, inactive ones included, on layer 8.
                foreach (Transform child in gunFrame.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = 8;
                if (e.Family == ArmoryFamily.RocketLuncher) rockets[side] = f.GetComponent<RocketLuncherVisual>();
                // Each family names its muzzle in the model; sides whose family has no named
                // muzzle get a new empty object.
                muzzles[side] = e.IsArco ? System.Array.Find(f.GetComponentsInChildren<Transform>(true),t=>t.name=="Muzzle")
                    : e.IsBastion || e.IsForja ? f.transform.Find("Muzzle")
                    : e.IsNemesis ? f.transform.Find("Boca") : e.IsLegion ? f.transform.Find("Boca") : e.Normal ? f.transform.Find("Boca Izquierda")
                    : e.Family==ArmoryFamily.Gemelas ? f.transform.Find("Boca Rojo") : new GameObject("Boca de disparo").transform;
                if (e.IsArco && muzzles[side] != null) arcoCharge[side] = ArcoSwarmVisual.Attach(muzzles[side]);
                // Every side except Arco, Bastion, Forja, Gemelas, Normal and Nemesis has its
                // muzzle reparented under the frame, and that includes Legion's found muzzle. The
                // muzzle goes to the first StarBreaker port or 0.95 units forward.
                if (!e.IsArco&&!e.IsBastion&&!e.IsForja&&e.Family!=ArmoryFamily.Gemelas&&!e.Normal&&!e.IsNemesis) { muzzles[side].SetParent(gunFrame,false); muzzles[side].localPosition = starBreaker ? gunFrame.GetComponent<StarBreakerPorts>().Points[0].localPosition : Vector3.forward*.95f; }
            }
            // Saved only after a rebuild, so an unchanged loadout skips all model work on the next
            // Configure.
            signature = next;
        }
        // Runs on every active Configure, so magazines refill even when no rebuild was needed.
        ResetWeapons();
    }

    public void ResetWeapons()
    {
        // Ends any running storm volley, so no coroutine keeps reducing ammo after the reset.
        StopAllCoroutines();
        for (int i = 0; i < 2; i++)
        {
            prismaUsed[i] = prismaContact[i] = prismaDamage[i] = 0;
            prismaTarget[i] = prismaLocked[i] = null;
            // Nemesis reload length comes from the spec, or 7 seconds when the side is empty.
            nemesis[i].ReloadSeconds = specs[i]?.ReloadSeconds ?? 7f;
            // The revolver visual is set to six loaded chambers.
            nemesis[i].Reset(); guns[i]?.GetComponentInChildren<NemesisRevolverVisual>()?.SyncAmmo(6);
            ammo[i] = specs[i]?.MagazineSize ?? 0; ready[i] = next[i] = 0f;
            held[i] = firing[i] = pending[i] = stormFiring[i] = rocketBurst[i] = false;
            // Rocket visuals show the full magazine with the cover open.
            if (rockets[i] != null) { rockets[i].Ammo(ammo[i]); rockets[i].Close(0); }
        }
    }

    /// <summary>
    /// Refills automatically once empty and the reload time has passed, unless a Gemelas second
    /// missile or a storm volley still owns the magazine; the Prisma budget also reloads this way.
    /// </summary>
    private void Refill(int side)
    {
        if (ammo[side] == 0 && !pending[side] && !stormFiring[side] && Time.time >= ready[side])
            ammo[side] = specs[side]?.MagazineSize ?? 0;
    }

    /// <summary>
    /// Gemelas, StarBreaker and Shotgun sides are left out and reload only by emptying.
    /// </summary>
    public bool SupportsManualReload(int side)
    {
        var entry = entries[side];
        return entry != null && (entry.IsArco || entry.IsBastion || entry.IsPrisma || entry.IsForja || entry.IsNemesis || entry.IsLegion || entry.Family == ArmoryFamily.RocketLuncher);
    }

    /// <summary>
    /// Returns whether a reload started; a started reload empties the magazine and sets ready to
    /// now plus ReloadSeconds.
    /// </summary>
    public bool ManualReload(int side)
    {
        if (!Active || side < 0 || side > 1) return false;
        // Nemesis decides for itself; a started reload stops the side and shows an empty revolver.
        if (entries[side]?.IsNemesis == true)
        {
            bool reloading=nemesis[side].ManualReload(Time.time);
            if (reloading) { held[side] = firing[side] = false; guns[side]?.GetComponentInChildren<NemesisRevolverVisual>()?.SyncAmmo(0); }
            return reloading;
        }
        if (!SupportsManualReload(side)) return false;
        // Refill first, so a reload that has already finished counts as a full magazine in the
        // checks below.
        Refill(side);
        if (entries[side].IsPrisma)
        {
            // Prisma refuses while reloading or when no beam time has been spent; otherwise it
            // clears its budget and lock.
            if (ReloadRemaining(side) > 0 || prismaUsed[side] <= 0) return false;
            ammo[side] = 0; ready[side] = Time.time + specs[side].ReloadSeconds;
            prismaUsed[side] = prismaContact[side] = prismaDamage[side] = 0; prismaTarget[side] = prismaLocked[side] = null;
            held[side] = firing[side] = false; return true;
        }
        // A Forja side with stormFiring set may reload even with a full magazine.
        bool spinningUp = entries[side].IsForja && stormFiring[side];
        // A full magazine, or a reload already running, refuses the request.
        if ((ammo[side] >= specs[side].MagazineSize && !spinningUp) || ReloadRemaining(side) > 0) return false;
        ammo[side]=0; ready[side]=Time.time+specs[side].ReloadSeconds; held[side]=firing[side]=rocketBurst[side]=false; return true;
    }

    /// <summary>
    /// Empties both magazines and starts a full reload on each side; coroutines stop, so storm
    /// volleys end at once.
    /// </summary>
    public void EMP()
    {
        if (!Active) return;
        StopAllCoroutines();
        for (int side = 0; side < 2; side++)
        {
            nemesis[side].ApplyEMP(Time.time);
            ammo[side] = 0; pending[side] = firing[side] = held[side] = stormFiring[side] = rocketBurst[side] = false;
            ready[side] = Time.time + (specs[side]?.ReloadSeconds ?? 0);
        }
    }

    /// <summary>
    /// Created on first use for storm rounds and destroyed in OnDestroy.
    /// </summary>
    private Material Metal
    {
        get
        {
            if (metal == null)
            {
                metal = new Material(Shader.Find("Standard"));
                metal.color = new Color(.055f, .07f, .12f);
                metal.SetFloat("_Metallic", .65f);
            }
            return metal;
        }
    }

    private Material Glow
    {
        get
        {
            if (glow == null) { glow = new Material(Shader.Find("Standard")); glow.color = new Color(1f, .35f, .06f); }
            return glow;
        }
    }

    /// <summary>
    /// Launches one Gemelas missile toward the captured target and point; the blue shot leaves from
    /// a sibling "Boca Azul" when one exists, else from the muzzle.
    /// </summary>
    private void Guided(int side, bool blue)
    {
        Transform muzzle = muzzles[side], shotBarrel = blue ? muzzle.parent.Find("Boca Azul") : null;
        WeaponRankSpec spec = specs[side];
        // Random.value decides whether DoubleDamageProbability doubles this missile's damage.
        GemelasProjectile.Launch(shotBarrel != null ? shotBarrel.position : muzzle.position, muzzle.forward,
            health, captured[side], blue, GemelasWeapon.RollDamage(spec.DamagePerMissile, spec.DoubleDamageProbability, Random.value),
            spec.ProjectileSpeed, spec.MaximumRange, entries[side].Energy, points[side]);
    }

    /// <summary>
    /// Returns -1 for a non-Prisma side, 0 while empty, or the unused share of the 18-second
    /// budget; 4.5 seconds used gives 0.75.
    /// </summary>
    public float PrismaCharge(int side)
    {
        if (entries[side]?.IsPrisma != true) return -1;
        return ammo[side] <= 0 ? 0 : Mathf.Clamp01(1 - prismaUsed[side] / 18);
    }

    /// <summary>
    /// True only on frames when the side fired its beam, so peers draw the beam only while it is
    /// live.
    /// </summary>
    public bool CapturePrismaBeam(int side,out Vector3 point)
    {
        point = prismaBeamEnd[side];
        return Active && health != null && health.IsAlive && entries[side]?.IsPrisma==true && firing[side];
    }

    public void ShowRemotePrismaBeam(int side,Vector3 point)
    {
        if (Active && side >= 0 && side < 2 && entries[side]?.IsPrisma==true && muzzles[side] != null) PrismaBeam.Draw(muzzles[side], point);
    }

    /// <summary>
    /// The lock is shared only while still valid as seen from 2.25 units above the mech.
    /// </summary>
    public PracticeTarget CapturePrismaLock(int side)
    {
        return side >= 0 && side < 2 && entries[side]?.IsPrisma == true && health != null
            && PrismaLockValid(side, health.transform.position + Vector3.up * 2.25f)
            ? prismaLocked[side] : null;
    }

    /// <summary>
    /// Stored without checks; PrismaLockValid tests it whenever it is used.
    /// </summary>
    public void ApplyRemotePrismaLock(int side,PracticeTarget target,int deployment)
    {
        if (side < 0 || side > 1) return;
        prismaLocked[side] = target;
        prismaDeployment[side] = deployment;
    }

    /// <summary>
    /// A lock holds only for a targetable enemy still in the same deployment, visible on radar and
    /// within the side's maximum range of the mech.
    /// </summary>
    private bool PrismaLockValid(int side,Vector3 origin)
    {
        var target = prismaLocked[side];
        if (target == null || !target.IsTargetable || target.Team == health.Team
            || target.DeploymentId != prismaDeployment[side] || !StarterMechAbility.RadarVisible(health.Team,target)) return false;
        var direction = GemelasTargetLock.Torso(target) - origin;
        if (Vector3.Distance(health.transform.position, target.transform.position) > specs[side].MaximumRange) return false;
        // Hits on any PracticeTarget are ignored; any other hit breaks line of sight unless it is
        // a barrier shield of this mech's team.
        foreach (var hit in Physics.RaycastAll(origin, direction.normalized, direction.magnitude, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider.GetComponentInParent<PracticeTarget>() != null) continue;
            var barrier = hit.collider.GetComponent<BarrierShield>();
            if (barrier == null || barrier.Team != health.Team) return false;
        }
        return true;
    }

    /// <summary>
    /// Left is checked before right, so when both sides have valid locks the left lock's torso
    /// wins.
    /// </summary>
    public bool PrismaTrackingPoint(Vector3 origin, bool left, bool right, out Vector3 point)
    {
        point = default;
        if (!Active) return false;
        for (int side = 0; side < 2; side++)
        {
            if (!(side == 0 ? left : right)) continue;
            if (entries[side]?.IsPrisma == true && ammo[side] > 0 && PrismaLockValid(side, origin))
            {
                point = GemelasTargetLock.Torso(prismaLocked[side]);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Like PrismaTrackingPoint but without the request, range, radar or line-of-sight checks, so
    /// the pose can keep facing a lock that tracking would reject.
    /// </summary>
    public bool PrismaPosePoint(out Vector3 point)
    {
        point = default;
        if (!Active || health == null) return false;
        for (int side = 0; side < 2; side++)
        {
            var target = prismaLocked[side];
            if (entries[side]?.IsPrisma != true || ammo[side] <= 0 || target == null
                || !target.IsTargetable || target.Team == health.Team || target.DeploymentId != prismaDeployment[side]) continue;
            point = GemelasTargetLock.Torso(target);
            return true;
        }
        return false;
    }

    private void FirePrisma(int side,bool pressed,Ray aim,WeaponRankSpec spec)
    {
        // Releasing the trigger or an empty magazine clears contact and the lock, so the next
        // press starts a new 0.5-second lock.
        if (!pressed || ammo[side] == 0)
        { prismaContact[side]=0; prismaTarget[side]=prismaLocked[side]=null; return; }
        // The step is capped to the budget left, so at 17.99 used with a 0.02 frame only 0.01 is
        // spent and the total stops at exactly 18.
        float delta=Mathf.Min(Time.deltaTime,18f-prismaUsed[side]); prismaUsed[side]+=delta; firing[side]=true;
        if (prismaLocked[side]!=null)
        {
            // A valid lock steers the beam to the target's torso; a broken one is dropped along
            // with its contact time.
            if (PrismaLockValid(side,aim.origin)) aim=new Ray(aim.origin,GemelasTargetLock.Torso(prismaLocked[side])-aim.origin);
            else { prismaLocked[side]=null; prismaContact[side]=0; prismaTarget[side]=null; }
        }
        Vector3 origin = health.transform.position;
        // Adds the distance from the aim origin to the mech, so an offset camera does not shorten
        // the beam.
        float range = spec.MaximumRange + Vector3.Distance(aim.origin, origin);
        var visible = TargetVisibility.ExactTarget(aim, health.Team, health, range, out var beamEnd);
        // Hits farther than MaximumRange from the mech itself are discarded.
        if (visible != null && Vector3.Distance(origin, visible.transform.position) > spec.MaximumRange) visible = null;
        // On a miss the beam ends at the aim point, capped at MaximumRange from the aim origin.
        prismaBeamEnd[side] = visible != null ? beamEnd : Vector3.MoveTowards(aim.origin, CombatAim.Point(aim,health.Team), spec.MaximumRange);
        if (ForjaProjectile.RenderEffects) PrismaBeam.Draw(muzzles[side], prismaBeamEnd[side]);
        // A new target, or losing the target, restarts the contact timer.
        if (visible != prismaTarget[side]) { prismaTarget[side]=visible; prismaContact[side]=0; }
        if (visible != null)
        {
            prismaContact[side]+=delta;
            // Half a second of unbroken contact with one target locks it.
            if (prismaLocked[side]==null && prismaContact[side]>=.5f)
            {
                prismaLocked[side]=visible;
                prismaDeployment[side]=visible.DeploymentId;
            }
            // Overheat bonus factor: 0.72 at energy 12, 0.6 at energy 16, otherwise 1.2.
            float multiplier = spec.Energy==12 ? .6f*1.2f : spec.Energy==16 ? .5f*1.2f : 1.2f;
            float overheatAt = PrismaOverheat.ThresholdFor(spec.Energy);
            // The part of this frame spent beyond the overheat threshold plus 2 seconds, capped at
            // the frame; with threshold 3, contact 5.01 and frame 0.02 it is 0.01.
            float overheated = Mathf.Clamp(prismaContact[side] - overheatAt - 2f, 0, delta);
            // The full 18 seconds deal MagazineDamage, and overheated time adds its share times
            // the factor; with MagazineDamage 180, a 0.02 frame and no overheat this adds 0.2.
            prismaDamage[side]+=spec.MagazineDamage*(delta+overheated*multiplier)/18;
            // Only whole points are dealt, and the fraction carries to later frames.
            int whole=Mathf.FloorToInt(prismaDamage[side]); prismaDamage[side]-=whole;
            if (whole>0) visible.Receive(whole,health.Team,muzzles[side].position,health,null,false,true);
            var heat=visible.GetComponent<PrismaOverheat>();
            if (heat==null) heat=visible.gameObject.AddComponent<PrismaOverheat>();
            heat.Hit(beamEnd,prismaContact[side],overheatAt);
        }
        // A spent budget empties the magazine and starts the reload; Refill restores it later.
        if (prismaUsed[side]>=18)
        { ammo[side]=0; ready[side]=Time.time+spec.ReloadSeconds; prismaTarget[side]=prismaLocked[side]=null; prismaContact[side]=prismaUsed[side]=0; }
    }

    public void Fire(bool left, bool right, Ray aim)
    {
        // Pose sync runs before the checks, even when the rig is inactive or the mech is dead.
        AngelMountPose.Sync(health);
        if (!Active || health == null || !health.IsAlive) return;
        if (entries[0]?.Family == ArmoryFamily.StarBreaker || entries[1]?.Family == ArmoryFamily.StarBreaker)
            StormManualAim.Track(health, aim);
        // Only non-human pilots have their lock tracked here from the aim ray.
        if (HasGuided && targeting != null && health.Pilot?.IsHuman != true) targeting.Track(aim, Time.deltaTime);
        // A blocked mech keeps its per-side bookkeeping but starts no new shots.
        bool blocked = health.IsStunned || PrismaOverheat.Blocked(this) || GetComponent<DeathAngelAbility>() is DeathAngelAbility death && death.Returning;
        for (int side = 0; side < 2; side++)
        {
            ArmoryEntry e = entries[side]; WeaponRankSpec spec = specs[side];
            if (e == null || spec == null) continue;
            // Clearing firing first means Firing reports only shots made this frame or still under
            // way.
            firing[side] = false; Refill(side); forjaVisuals[side]?.SyncAmmo(ammo[side]);
            bool requested = side == 0 ? left : right;
            if (e.IsArco) arcoCharge[side]?.SetCharge(!blocked && ammo[side]>0 ? 1 : 0);
            // A side blocked by Prisma overheat forces a Prisma beam release; a side of any other
            // family does nothing this frame.
            if (GetComponent<PrismaOverheat>()?.Blocks(side) == true) { if (e.IsPrisma) FirePrisma(side,false,aim,spec); }
            else if (e.IsPrisma) FirePrisma(side,requested && !blocked,aim,spec);
            else if (e.IsNemesis)
            {
                nemesis[side].Tick(Time.time);
                // Nemesis needs an enabled lock within 100 units; losing it while not blocked
                // cancels any burst.
                bool locked = targeting != null && targeting.enabled && targeting.InReach(100);
                if (!locked && !blocked) nemesis[side].Cancel();
                var target = locked ? targeting.Target : null;
                // Explains the first rejected press on each side, then stays quiet for one
                // real-time second.
                if (requested && Time.unscaledTime >= nemesisDiagnosticAt[side])
                {
                    if (blocked || !locked || nemesis[side].Ammo==0)
                    {
                        nemesisDiagnosticAt[side]=Time.unscaledTime+1f;
                        string reason = health.IsStunned ? "aturdido" : PrismaOverheat.Blocked(this) ? "bloqueo Prisma"
                            : blocked ? "retorno de habilidad" : nemesis[side].Ammo==0 ? "recarga"
                            : targeting == null || !targeting.enabled ? "sin sistema de fijación" : !targeting.Locked ? "fijación no confirmada" : "fuera de alcance";
                        Debug.Log($"[NEMESIS] Disparo rechazado: {reason} | piloto={health.Pilot?.RemotePilotCode ?? health.name} lado={side} municion={nemesis[side].Ammo} plasmaForja={GetComponent<ForjaPlasma>()?.Stacks ?? 0}");
                    }
                }
                // The magazine decides whether a dart leaves this frame; blocked or unlocked
                // presses pass true, so no shot is made.
                if (nemesis[side].TryFire(Time.time,requested,blocked || !locked,out var pattern,SpecterCurse.Torso(health)))
                {
                    NemesisDart.Launch(muzzles[side],health,spec,aim,pattern,target);
                    firing[side]=true;
                }
                guns[side]?.GetComponentInChildren<NemesisRevolverVisual>()?.SyncAmmo(nemesis[side].Ammo);
                held[side]=requested;
            }
            else
            {
                // The delayed second Gemelas missile empties the magazine and starts the reload.
                if (!blocked && pending[side] && Time.time >= second[side]) { Guided(side, false); ammo[side] = 0; pending[side] = false;
                ready[side] = Time.time + spec.ReloadSeconds; }
                // Once a rocket press lands with ammo, the burst keeps firing without the trigger
                // until the magazine is empty.
                if (e.Family==ArmoryFamily.RocketLuncher && !blocked && requested && ammo[side]>0) rocketBurst[side]=true;
                if (!blocked && (requested || rocketBurst[side]))
                {
                    // A new shot needs no pending Gemelas missile, no running volley and ammo
                    // left.
                    if (!pending[side] && !stormFiring[side] && ammo[side] > 0)
                    {
                        if (e.Family == ArmoryFamily.StarBreaker)
                        {
                            // The reload timer starts with the volley, and Refill waits for
                            // stormFiring to clear before refilling.
                            ready[side] = Time.time + spec.ReloadSeconds;
                            stormFiring[side] = true;
                            Vector3 storm = CombatAim.Point(aim, health.Team);
                            // When the left volley is also running, the right one starts 0.11
                            // seconds later.
                            float offset = side==1 && stormFiring[0] ? .11f : 0;
                            StartCoroutine(LaunchStormSequence(side, storm, offset));
                        }
                        else if (e.Family == ArmoryFamily.RocketLuncher && Time.time >= next[side])
                        {
                            var profile=health.Pilot.Profile;
                            int rank=e.Rank(profile);bool maxed=e.Maxed(profile);
                            // Rounds already fired from this magazine; a magazine of 6 with 4 left
                            // gives 2, which selects the round, its ice flag and its damage.
                            int loaded=spec.MagazineSize-ammo[side];
                            var round=rockets[side].Shot(loaded);
                            if(round!=null)
                            {
                                Vector3 target=CombatAim.Point(aim,health.Team);
                                RocketLuncherProjectile.Launch(round,(target-round.transform.position).normalized,health,
                                    RocketLuncherVisual.Ice(loaded),HangarProfile.RocketRoundDamage(e.Energy,rank,loaded,maxed),e.Energy,
                                    HangarProfile.RocketBlastRadius(e.Energy,rank,maxed));
                            }
                            // One rocket every 0.2 seconds before SpecterCurse.Delay adjusts it.
                            ammo[side]--; next[side] = Time.time + SpecterCurse.Delay(health, .2f); firing[side] = true;
                            if (ammo[side] == 0) { rocketBurst[side] = false;
                            ready[side] = Time.time + spec.ReloadSeconds; }
                        }
                        else if (e.IsArco && Time.time >= next[side] && muzzles[side] != null)
                        {
                            // Humans use the target framed on screen; other pilots use the stored
                            // proposal only when one was provided.
                            var proposed = health.Pilot?.IsHuman == true ? TargetOutline.PlayerFramedTarget : hasArcProposal ? arcProposal : null;
                            int proposedDeployment = health.Pilot?.IsHuman == true ? proposed?.DeploymentId ?? 0 : arcProposalDeployment;
                            // The shot index passed on is the number of discharges already made
                            // from this magazine.
                            ArcoDischarge.Fire(muzzles[side].position, CombatAim.Point(aim, health.Team), health, spec, spec.MagazineSize - ammo[side], proposed, proposedDeployment);
                            ammo[side]--; next[side] = Time.time + SpecterCurse.Delay(health,.4f); firing[side] = true;
                            if (ammo[side] == 0) ready[side] = Time.time + spec.ReloadSeconds;
                        }
                        else if (e.IsBastion && Time.time >= next[side])
                        {
                            Bastion.Fire(muzzles[side], health, spec);
                            ammo[side]--; next[side] = Time.time + .8f; firing[side] = true;
                            if (ammo[side] == 0) ready[side] = Time.time + spec.ReloadSeconds;
                        }
                        else if (e.IsForja && Time.time >= next[side])
                        {
                            // Without a lock in range the side is skipped, and with it the held
                            // and rocket-visual updates at the end of the loop.
                            if (targeting == null || !targeting.enabled || !targeting.InReach(spec.MaximumRange)) continue;
                            LaunchPreparedForja(side, targeting.Target);
                        }
                        else if (e.IsLegion && Time.time >= next[side])
                        {
                            Vector3 aimPoint = CombatAim.Point(aim, health.Team);
                            // Non-human pilots hold fire when the aim point lies behind the
                            // muzzle.
                            if (health.Pilot?.IsHuman != true && Vector3.Dot(muzzles[side].forward, aimPoint - muzzles[side].position) <= 0) continue;
                            LegionFire.Fire(muzzles[side], health, spec, aimPoint);
                            ammo[side]--;
                            next[side] = Time.time + SpecterCurse.Delay(health, .1f);
                            firing[side] = true;
                            if (ammo[side] == 0) ready[side] = Time.time + spec.ReloadSeconds;
                        }
                        else if (e.Family == ArmoryFamily.Shotgun)
                        {
                            Vector3 shotAim = CombatAim.Point(aim,health.Team);
                            ShotgunFire.Fire(muzzles[side].parent,health,spec,shotAim);
                            // One shotgun blast empties the magazine and starts the reload.
                            ammo[side]=0;ready[side]=Time.time+spec.ReloadSeconds;firing[side]=true;
                        }
                        else if (e.Family == ArmoryFamily.Gemelas)
                        {
                            // The first Gemelas missile needs a confirmed lock; one round is kept
                            // back for the second missile due 0.5 seconds later.
                            if (targeting == null || !targeting.enabled || !targeting.Locked) continue;
                            captured[side] = targeting != null && targeting.Locked ? targeting.Target : null;
                            points[side] = captured[side] != null ? targeting.AimPoint : (Vector3?)null;
                            Guided(side, true);
                            ammo[side] = 1; pending[side] = true; second[side] = Time.time + SpecterCurse.Delay(health, .5f);
                        }
                    }
                }
                held[side] = requested;
                // The rocket cover moves toward closed while empty and toward open otherwise, at 3
                // units per second.
                if (rockets[side] != null) { rockets[side].Ammo(ammo[side]); rockets[side].Close(Mathf.MoveTowards(rockets[side].Closure,ammo[side]==0?1:0,Time.deltaTime*3)); }
            }
        }
    }

    /// <summary>
    /// Rechecks every firing condition; the target must still be the current confirmed lock within
    /// the side's maximum range.
    /// </summary>
    private void LaunchPreparedForja(int side,PracticeTarget target)
    {
        if (!Active || health == null || !health.IsAlive || health.IsStunned || PrismaOverheat.Blocked(this)
            || ammo[side] <= 0 || muzzles[side] == null || target == null || !target.IsTargetable
            || targeting == null || !targeting.Locked || targeting.Target != target
            || !targeting.InReach(specs[side].MaximumRange)
            || GetComponent<DeathAngelAbility>() is DeathAngelAbility death && death.Returning) return;
        // The shot index is the number of rounds already fired from this magazine.
        ForjaProjectile.Launch(muzzles[side],target,health,specs[side],specs[side].MagazineSize-ammo[side]);
        targeting.ConfirmShot(target);
        // Floored at zero and synced to the Forja visual; the last round starts the reload.
        ammo[side] = Mathf.Max(0, ammo[side]-1);
        firing[side] = true;
        next[side] = Time.time+SpecterCurse.Delay(health,.6f);
        forjaVisuals[side]?.SyncAmmo(ammo[side]);
        if (ammo[side]==0) ready[side]=Time.time+specs[side].ReloadSeconds;
    }

    private IEnumerator LaunchStormSequence(int side, Vector3 end, float delay)
    {
        // Spec, gun, muzzle and deployment are captured at launch, so a respawn mid-volley ends
        // it.
        WeaponRankSpec spec=specs[side]; Transform gun=guns[side], muzzle=muzzles[side];
        int deployment=health.DeploymentId;
        if (delay>0) yield return new WaitForSeconds(delay);
        // One round per magazine slot; ammo counts down with each round.
        for (int round=0; round<spec.MagazineSize; round++)
        {
            // Stops early on deactivation, death, stun, Prisma block, a new deployment, lost parts
            // or a returning Death Angel.
            if (!Active || !health.IsAlive || health.IsStunned || PrismaOverheat.Blocked(this) || health.DeploymentId!=deployment
                || gun==null || muzzle==null || GetComponent<DeathAngelAbility>() is DeathAngelAbility death
                && death.Returning) break;
            var manual = GetComponent<StormManualAim>();
            // Manual aim, when available for this deployment, moves the impact point for this
            // round.
            if (manual != null && manual.TryPoint(deployment, out Vector3 manualPoint)) end = manualPoint;
            StormVolley.LaunchRound(gun, muzzle, end, health, spec, Glow, Metal, round);
            ammo[side]=Mathf.Max(0, ammo[side]-1);
            // Waits 0.22 seconds, adjusted by SpecterCurse.Delay, between rounds but not after the
            // last.
            if (round+1<spec.MagazineSize) yield return new WaitForSeconds(SpecterCurse.Delay(health,.22f));
        }
        // Whether the volley ends or breaks off, the magazine is left empty; the reload was
        // already timed at launch.
        ammo[side]=0; stormFiring[side]=false; firing[side]=false;
    }

    /// <summary>
    /// Stops volleys and Nemesis bursts on disable; ammo and reload times keep their values.
    /// </summary>
    private void OnDisable()
    {
        StopAllCoroutines();
        for (int side=0;side<2;side++) { stormFiring[side]=firing[side]=rocketBurst[side]=false; nemesis[side].Cancel(); }
    }

    /// <summary>
    /// Frees the two lazily created materials, which belong only to this component.
    /// </summary>
    private void OnDestroy()
    {
        if (glow != null) Destroy(glow);
        if (metal != null) Destroy(metal);
    }
}
