/*
 * Builds every selectable mech body for one player object and switches between them by slot
 * number. Initialize creates the visual hierarchies under the root transform, weapon rigs under
 * the turret, and weapon and ability components that start disabled, then calls Select. Select
 * shows the matching body and enables the matching weapons and abilities. It also sets health,
 * speed and CharacterController size from the pilot's profile, then applies the skin. The portrait
 * and model methods temporarily Select another slot, and sometimes swap the pilot's profile, then
 * capture transforms from PortraitRoots or CatalogRoots and restore the previous slot and profile
 * in finally blocks.
 */
using UnityEngine;
using System.Collections.Generic;

public sealed class PlayerMechLoadout : MonoBehaviour
{
    /// <summary>
    /// Indexed by slot number. Initialize fills slots 5, 7 and 10 (starters), 8, 9, 11 and 12.
    /// Select toggles indices 5 through 12 and skips any entry still null.
    /// </summary>
    private readonly Transform[] addedBodies = new Transform[13];
    /// <summary>
    /// The turret passed to Initialize. Every use is null-checked, so aim queries before Initialize
    /// fall back to the root's forward or to identity.
    /// </summary>
    private Transform aimPivot;
    /// <summary>
    /// Looked up lazily in ApplyRemoteAim, including inactive children, and cached after the first
    /// successful lookup.
    /// </summary>
    private RelevoVisualRig remoteRelevoAim;
    private Transform teslaGemelasGuns;
    /// <summary>
    /// Each entry is the "Boca Rojo" child of a Gemelas gun and is null if the prefab lacks that
    /// child. Select skips null entries.
    /// </summary>
    private Transform[] guardianMuzzles;
    private Transform[] teslaGemelasMuzzles;
    private Transform tesla;
    private Transform teslaGuns;
    private GemelasTargetLock guardianLock;
    private Transform guardian;
    private Transform guardianGuns;
    /// <summary>
    /// The "DeathAngel visual" child of the turret. Select shows it for any slot that is not a
    /// starter, octopus, guardian or tesla.
    /// </summary>
    private Transform original;
    private Transform octopus;
    private PracticeTarget health;
    public Vector3 ArmorForward => aimPivot ? aimPivot.forward : transform.forward;
    public Quaternion AimLocalRotation => aimPivot ? aimPivot.localRotation : Quaternion.identity;
    /// <summary>
    /// Writes the received rotation to the aim pivot. For Relevo it then passes the pivot's
    /// resulting world forward to the rig's upper-body aim, so the rotation must be applied first.
    /// </summary>
    public void ApplyRemoteAim(Quaternion rotation)
    {
        if (aimPivot) aimPivot.localRotation = rotation;
        if (IsRelevo && aimPivot)
        {
            if (!remoteRelevoAim) remoteRelevoAim = GetComponentInChildren<RelevoVisualRig>(true);
            remoteRelevoAim?.SetUpperAim(aimPivot.forward);
        }
    }
    public VoladorFlight Volador { get; private set; }
    /// <summary>
    /// These slot checks compare SelectedSlot only, so they change with every Select.
    /// </summary>
    public bool IsVolador => SelectedSlot == 12;
    public bool IsVertice => SelectedSlot == 11;
    public VerticeDrive Vertice { get; private set; }
    public bool IsRelevo => SelectedSlot == 9;
    public RelevoAbility RepairDrones { get; private set; }
    public StarterMechAbility StarterAbility { get; private set; }
    public bool IsAracnido => SelectedSlot == 8;
    public AracnidoWebAbility Web { get; private set; }
    public AracnidoMissileRacks FactoryRacks { get; private set; }
    public AracnidoArmament SpiderArms { get; private set; }
    /// <summary>
    /// IsStarter is true for any slot MechRoster.Added accepts, and Select uses it to decide health
    /// speed, capsule size and which bodies stay hidden.
    /// </summary>
    public bool IsStarter => MechRoster.Added(SelectedSlot);
    /// <summary>
    /// Reports whether guided fire should keep going: either the trigger for a side is held or the
    /// weapon is still firing on its own. With side loadouts, side 0 maps to left and side 1 to
    /// right, and only Nemesis, Forja or Gemelas entries count. For example, with no input but a
    /// Gemelas entry on side 1 whose Sides.Firing(1) is true, the result is true. Without sides,
    /// octopus checks Nemesis bursts, and Guardian or Tesla with back Gemelas checks both Gemelas
    /// sides.
    /// </summary>
    public bool GuidedFireContinuing(bool left, bool right)
    {
        if (UsesSides)
        {
            for (int side = 0; side < 2; side++)
            {
                ArmoryEntry entry = Sides.Entry(side);
                if (entry == null) continue;
                if ((entry.IsNemesis || entry.IsForja || entry.Family == ArmoryFamily.Gemelas) &&
                    ((side == 0 ? left : right) || Sides.Firing(side)))
                    return true;
            }
            return false;
        }
        if (IsOctopus) return left || right || Weapons.Left.Bursting || Weapons.Right.Bursting;
        if ((IsGuardian || TeslaGemelas) && Gemelas)
            return left || right || Gemelas.IsFiringSide(0) || Gemelas.IsFiringSide(1);
        return false;
    }
    public SideArmoryWeapon Sides { get; private set; }
    public bool HasGuidedWeapons =>
        WeaponGuidancePolicy.Equipped(health?.Pilot?.Profile, SelectedSlot);
    /// <summary>
    /// Comparing with true makes a null health, pilot or profile give false instead of throwing.
    /// </summary>
    public bool UsesSides => health?.Pilot?.Profile?.HasSideLoadout(SelectedSlot) == true;
    public RocketLuncherWeapon Rocket { get; private set; }
    public bool UsesRocket => health?.Pilot?.Profile != null && health.Pilot.Profile.UsesRocket(SelectedSlot);
    /// <summary>
    /// Refuses a side outside 0..1, missing, dead or stunned health, or a DeathAngel that is
    /// returning. Aracnido goes to SpiderArms. Otherwise the first match wins: side loadout,
    /// rocket, storm, octopus Nemesis, Gemelas for Guardian or Tesla with back Gemelas, then
    /// Disruptor for Tesla. A Tesla on slot 1 with back Gemelas therefore reloads Gemelas, not the
    /// Disruptor. No match returns false.
    /// </summary>
    public bool ManualReload(int side)
    {
        if (side < 0 || side > 1 || !health || !health.IsAlive || health.IsStunned ||
            GetComponent<DeathAngelAbility>() is { Returning: true })
            return false;
        if (IsAracnido) return SpiderArms.ManualReload(side);
        IManualReloadWeapon weapon = UsesSides ? Sides :
            UsesRocket ? Rocket : UsesStorm ? Storm : IsOctopus ? Weapons :
            IsGuardian || TeslaGemelas ? Gemelas : IsTesla ? Disruptor : null;
        return weapon != null && weapon.ManualReload(side);
    }
    public StormRackWeapon Storm { get; private set; }
    /// <summary>
    /// Also requires the Storm component to exist, so before Initialize this is false whatever the
    /// profile says.
    /// </summary>
    public bool UsesStorm => Storm && health.Pilot?.Profile?.UsesStorm(SelectedSlot) == true;
    public int SelectedSlot { get; private set; }
    public bool IsTesla { get; private set; }
    public bool TeslaAvailable => tesla;
    /// <summary>
    /// Reads the activeSelf state that Select writes on the back Gemelas rig, so it reflects the
    /// last Select.
    /// </summary>
    public bool TeslaGemelas => IsTesla && teslaGemelasGuns && teslaGemelasGuns.gameObject.activeSelf;
    public TeslaHealing Healing { get; private set; }
    public DisruptorWeapon Disruptor { get; private set; }
    public bool IsOctopus { get; private set; }
    public bool IsGuardian { get; private set; }
    public bool GuardianAvailable => guardian;
    public GuardianBarrier GuardianAbility { get; private set; }
    public GemelasWeapon Gemelas { get; private set; }
    public int MountedWeapons { get; private set; }
    public bool Available => octopus;
    public OctopusAbility Ability { get; private set; }
    public NemesisWeapon Weapons { get; private set; }
    /// <summary>
    /// Must run once before the other members, because Select and the query properties read the
    /// health component and the components created here. Guardian is built before Tesla because
    /// InitializeTesla only adds back Gemelas when the Gemelas weapon already exists. The final
    /// Select(7) makes slot 7 the default and hides every other body.
    /// </summary>
    public void Initialize(Transform turret)
    {
        aimPivot = turret;
        health = GetComponent<PracticeTarget>();
        Sides = gameObject.AddComponent<SideArmoryWeapon>();
        Sides.Initialize(turret);
        Rocket = gameObject.AddComponent<RocketLuncherWeapon>();
        Rocket.Initialize(turret);
        Storm = gameObject.AddComponent<StormRackWeapon>();
        Storm.Initialize(turret);
        // Find returns null when the turret has no such child. Every later use of original is
        // null-checked.
        original = turret.Find("DeathAngel visual");
        GameObject rockPrefab = Resources.Load<GameObject>("RockApprovedBody");
        // The rock body is preferred. If neither prefab loads, octopus stays null, Available is
        // false and IsOctopus can never become true.
        GameObject prefab = rockPrefab ?? Resources.Load<GameObject>("OctopusPrime");
        if (!prefab) Debug.LogWarning("Octopus Prime: prefab pendiente de importar.");
        else
        {
        octopus = new GameObject("Ball visual").transform;
        octopus.SetParent(transform, false);
        // The rock body is lifted 0.5 on the container, while the fallback body gets its own
        // 0.46875 lift at the next step. The CharacterController height in Select adds the same
        // 0.5 when the rock prefab exists.
        if (rockPrefab)
            octopus.localPosition = Vector3.up * 0.5f;
        octopus.localScale = Vector3.one * 0.64f;
        var body = Instantiate(prefab, octopus, false);
        if (!rockPrefab) body.transform.localPosition += Vector3.up * 0.46875003f;
        // Dividing by the container's 0.64 cancels its scale for these weapon joints. For example,
        // a local scale of 1 becomes 1.5625, so the joint keeps its unscaled size in root space.
        if (rockPrefab)
            foreach (Transform child in body.GetComponentsInChildren<Transform>(true))
                if (child.name.StartsWith("Balero Arma ") || child.name.StartsWith("Seguro Arma "))
                    child.localScale /= 0.64f;
        // Creates the two weapon sockets, index 0 on the left. The fallback sockets are divided by
        // 0.64 so their position under the scaled container matches BallVisual.Socket in root
        // space.
        for (int i = 0; i < 2; i++)
        {
            var socket = new GameObject(i == 0 ? "BallSocketLeft" : "BallSocketRight").transform;
            socket.SetParent(octopus, false);
            socket.localPosition = rockPrefab ? RockApprovedVisual.LocalSocket(i) :
                BallVisual.Socket(i) / 0.64f;
        }
        // Every created body is moved to layer 8, including inactive children, as is done for each
        // other body in this class.
        foreach (Transform child in octopus.GetComponentsInChildren<Transform>(true))
            child.gameObject.layer = 8;
        Ability = gameObject.AddComponent<OctopusAbility>();
        Weapons = gameObject.AddComponent<NemesisWeapon>();
        Weapons.enabled = false;
        if (rockPrefab) octopus.gameObject.AddComponent<RockApprovedVisual>().Initialize(turret);
        else octopus.gameObject.AddComponent<BallVisual>().Initialize(turret);
        }
        // InitializeStarters and InitializeAracnido throw when their prefab is missing. Guardian
        // and Tesla only return early, leaving their availability flags false.
        InitializeStarters(turret);
        InitializeGuardian(turret); InitializeTesla(turret); InitializeAracnido(turret);
        Volador = VoladorFlight.Create(transform, turret);
        addedBodies[12] = Volador.transform;
        Volador.gameObject.SetActive(false);
        // Vertice and Volador bodies are stored at their slot indices and hidden, so only Select
        // can show them.
        var vertice = Instantiate(Resources.Load<GameObject>(MechRoster.Resource(11)), transform, false);
        foreach (Transform child in vertice.GetComponentsInChildren<Transform>(true))
            child.gameObject.layer = 8;
        Vertice = vertice.GetComponent<VerticeDrive>();
        Vertice.aim = turret;
        addedBodies[11] = vertice.transform;
        vertice.SetActive(false);
        addedBodies[9] = RelevoModel.Create(transform, turret, out RelevoAbility drones);
        RepairDrones = drones;
        addedBodies[9].gameObject.SetActive(false);
        Select(7);
    }
    /// <summary>
    /// Builds the starter bodies for slots 7, 5 and 10 in containers stored at their slot index.
    /// Each one is hidden, and the shared StarterMechAbility stays disabled until Select configures
    /// it. A missing prefab throws and stops the rest of Initialize.
    /// </summary>
    private void InitializeStarters(Transform turret)
    {
        StarterAbility = gameObject.AddComponent<StarterMechAbility>();
        StarterAbility.enabled = false;
        foreach (int slot in new[] { 7, 5, 10 })
        {
            GameObject prefab = Resources.Load<GameObject>(MechRoster.Resource(slot));
            if (!prefab) throw new System.InvalidOperationException("Falta el modelo de " + MechRoster.Name(slot));
            var container = new GameObject(MechRoster.Name(slot) + " · visual articulado").transform;
            container.SetParent(transform, false); addedBodies[slot] = container;
            var body = Instantiate(prefab, container, false);
            if (slot == 10) CometaFlight.PrepareModel(body);
            if (slot == 5) PioneroFootThrusters.Attach(body.transform, transform);
            body.AddComponent<StarterMechVisual>().Initialize(slot, transform, turret);
            foreach (Transform child in container.GetComponentsInChildren<Transform>(true))
                child.gameObject.layer = 8;
            container.gameObject.SetActive(false);
        }
    }
    /// <summary>
    /// Builds the spider body at slot 8 with its gait, web, missile racks and arms, all disabled
    /// and hidden. Select enables web and arms only while slot 8 is selected. The racks are never
    /// enabled there.
    /// </summary>
    private void InitializeAracnido(Transform turret)
    {
        GameObject prefab = Resources.Load<GameObject>("Aracnido");
        if (!prefab) throw new System.InvalidOperationException("Falta prefab Arácnido");
        var body = Instantiate(prefab, transform, false);
        addedBodies[8] = body.transform;
        body.GetComponent<AracnidoGait>().Initialize(transform, turret);
        foreach (Transform child in body.GetComponentsInChildren<Transform>(true))
            child.gameObject.layer = 8;
        Web = gameObject.AddComponent<AracnidoWebAbility>();
        Web.Initialize(health); Web.enabled = false;
        FactoryRacks = gameObject.AddComponent<AracnidoMissileRacks>(); FactoryRacks.enabled = false;
        SpiderArms = gameObject.AddComponent<AracnidoArmament>();
        SpiderArms.Initialize(body.transform, this); SpiderArms.enabled = false;
        body.SetActive(false);
    }
    /// <summary>
    /// Returns early, leaving guardian and Gemelas null, when either prefab is missing or the test
    /// loadout exceeds weapon energy. In that case Select falls back to octopus for slot 3, and
    /// InitializeTesla skips the back Gemelas.
    /// </summary>
    private void InitializeGuardian(Transform turret)
    {
        var prefab = Resources.Load<GameObject>("Guardian");
        var guns = Resources.Load<GameObject>("Geminis");
        if (!prefab || !guns) return;
        if (!GuardianStats.TestLoadoutFits)
        {
            Debug.LogError("Guardian: energía de armas excedida");
            return;
        }
        guardian = new GameObject("Guardian visual articulado").transform;
        guardian.SetParent(transform, false);
        var body = Instantiate(prefab, guardian, false);
        body.AddComponent<GuardianWalk>().Initialize(transform, turret);
        guardianGuns = new GameObject("Guardian armas intercambiables").transform;
        guardianGuns.SetParent(turret, false);
        var muzzles = new Transform[2];
        for (int side = 0; side < 2; side++)
        {
            // Un considerable offset lateral mantiene cada anclaje apartado del brazo/recuadro.
            var mount = new GameObject(side == 0 ? "Gemelas izquierda" : "Gemelas derecha").transform;
            mount.SetParent(guardianGuns, false);
            // Both guns sit 1.35 to either side of the turret, 0.55 up and 0.65 forward, before
            // WeaponMountAdapter.Fit adjusts the mount for slot 3.
            mount.localPosition = new Vector3(side == 0 ? -1.35f : 1.35f, 0.55f, 0.65f);
            // Side 1 prefers the mirrored "GeminisRight" prefab and falls back to the left gun
            // prefab when it is absent.
            var gun = Instantiate(Resources.Load<GameObject>(side == 0 ? "Geminis" : "GeminisRight") ?? guns, mount, false);
            muzzles[side] = gun.transform.Find("Boca Rojo");
            WeaponMountAdapter.Fit(mount, 3, side, false);
        }
        foreach (Transform child in guardian.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = 8;
        foreach (Transform child in guardianGuns.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = 8;
        // Reuses an existing lock component so a second one is not added.
        guardianLock = GetComponent<GemelasTargetLock>();
        if (!guardianLock) guardianLock = gameObject.AddComponent<GemelasTargetLock>();
        guardianMuzzles = muzzles;
        Gemelas = gameObject.AddComponent<GemelasWeapon>();
        // Gemelas starts bound to the guardian muzzles. Select rebinds it to the Tesla back
        // muzzles when those are active.
        Gemelas.Initialize(muzzles[0], muzzles[1]);
        GuardianAbility = gameObject.AddComponent<GuardianBarrier>();
    }
    /// <summary>
    /// Needs both the Tesla body and the Disruptor16 prefab, otherwise tesla stays null and slots 1
    /// and 4 fall back to octopus. It builds two shoulder Disruptors. If Gemelas exists, it also
    /// builds a second shoulder pair of Gemelas guns used only on slot 1.
    /// </summary>
    private void InitializeTesla(Transform turret)
    {
        var prefab = Resources.Load<GameObject>("HeilerTesla");
        var weapon = Resources.Load<GameObject>("Disruptor16");
        if (!prefab || !weapon) return;
        tesla = new GameObject("Heiler Tesla visual articulado").transform;
        tesla.SetParent(transform, false);
        var body = Instantiate(prefab, tesla, false);
        body.AddComponent<HeilerTeslaWalk>().Initialize(transform, turret);
        teslaGuns = new GameObject("Tesla armas en hombros").transform;
        teslaGuns.SetParent(turret, false);
        var mounts = new Transform[2];
        for (int side = 0; side < 2; side++)
        {
            var mount = new GameObject("Anclaje hombro Tesla " + side).transform;
            mount.SetParent(teslaGuns, false);
            mount.localPosition = new Vector3(side == 0 ? -1.05f : 1.05f, 1.02f, 0.1f);
            var gun = Instantiate(weapon, mount, false);
            // Turns each gun a quarter turn about Y, applied before its own prefab rotation, then
            // scales and pushes it 0.55 forward on the mount.
            gun.transform.localRotation = Quaternion.Euler(0, -90, 0) * gun.transform.localRotation;
            gun.transform.localScale *= 1.1f;
            gun.transform.localPosition = Vector3.forward * 0.55f;
            // The Disruptor muzzle is a new empty child of the mount, 1.95 along its forward axis,
            // rather than a point found inside the gun prefab.
            mounts[side] = new GameObject("Boca Disruptor " + side).transform;
            mounts[side].SetParent(mount, false);
            mounts[side].localPosition = Vector3.forward * 1.95f;
            WeaponMountAdapter.Fit(mount, 4, side, false);
        }
        foreach (Transform child in tesla.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = 8;
        foreach (Transform child in teslaGuns.GetComponentsInChildren<Transform>(true)) child.gameObject.layer = 8;
        var backGeminis = Resources.Load<GameObject>("Geminis");
        if (backGeminis && Gemelas)
        {
            // These back guns are not fitted here. Select positions, scales and fits them each
            // time slot 1 is selected with Gemelas mounted.
            teslaGemelasGuns = new GameObject("Tesla Gemelas en hombros").transform;
            teslaGemelasGuns.SetParent(turret, false);
            teslaGemelasMuzzles = new Transform[2];
            for (int side = 0; side < 2; side++)
            {
                var mount = new GameObject("Gemelas hombro Tesla " + side).transform;
                mount.SetParent(teslaGemelasGuns, false);
                mount.localPosition = new Vector3(side == 0 ? -1.05f : 1.05f, 1.02f, 0.25f);
                var gun = Instantiate(Resources.Load<GameObject>(
                    side == 0 ? "Geminis" : "GeminisRight") ?? backGeminis, mount, false);
                teslaGemelasMuzzles[side] = gun.transform.Find("Boca Rojo");
            }
            foreach (Transform child in teslaGemelasGuns.GetComponentsInChildren<Transform>(true))
                child.gameObject.layer = 8;
        }
        Healing = gameObject.AddComponent<TeslaHealing>();
        gameObject.AddComponent<TeslaRechargeVisual>().Initialize(body, Healing);
        Disruptor = gameObject.AddComponent<DisruptorWeapon>();
        Disruptor.Initialize(mounts[0], mounts[1]);
    }
    /// <summary>Renderiza la presentación actual del catálogo, incluida su Forja.</summary>
    public Texture2D EquippedPortrait(int slot)
    {
        int previous = SelectedSlot;
        try
        {
            Select(slot);
            // CatalogRoots always returns a one-element array, so index 0 is the body transform
            // for that slot.
            using (new PodiumPose(transform, aimPivot, slot, CatalogRoots(slot)[0], false))
                return MechPortrait.RenderEquipment(transform, PortraitRoots(slot), null, 1f, null, false, false, false, false);
        }
        finally
        {
            Select(previous);
        }
    }
    public MechPortrait.Model CreateHangarModel(int slot)
    {
        int previous = SelectedSlot;
        try
        {
            Select(slot);
            using (new PodiumPose(transform, aimPivot, slot, CatalogRoots(slot)[0], false))
                return MechPortrait.CreateModel(transform, PortraitRoots(slot), null, false);
        }
        finally
        {
            Select(previous);
        }
    }
    /// <summary>
    /// Keeps only roots that exist and are active themselves. This drops hidden weapon rigs and any
    /// null entry before building the model, then freezes its materials.
    /// </summary>
    public MechPortrait.Model CreateHomeModel(int slot)
    {
        int previous = SelectedSlot;
        try
        {
            Select(slot);
            using (new PodiumPose(transform, aimPivot, slot, CatalogRoots(slot)[0], false))
            {
                var roots = new List<Transform>();
                foreach (Transform root in PortraitRoots(slot))
                    if (root && root.gameObject.activeSelf) roots.Add(root);
                var model = MechPortrait.CreateModel(transform, roots.ToArray(), null, false);
                model.FreezeMaterials();
                return model;
            }
        }
        finally
        {
            Select(previous);
        }
    }
    /// <summary>
    /// Swaps in the given profile so Select and PortraitRoots read its loadout. The finally block
    /// restores the profile before reselecting, so the restored slot is configured from the
    /// original profile again.
    /// </summary>
    public MechPortrait.Model CreatePreviewModel(int slot, HangarProfile profile)
    {
        var original = health.Pilot.Profile;
        int selected = SelectedSlot;
        try
        {
            health.Pilot.Profile = profile;
            Select(slot);
            using (new PodiumPose(transform, aimPivot, slot, CatalogRoots(slot)[0], false))
            {
                var model = MechPortrait.CreateModel(transform, PortraitRoots(slot), null, false);
                model.FreezeMaterials();
                return model;
            }
        }
        finally
        {
            health.Pilot.Profile = original;
            Select(selected);
        }
    }
    /// <summary>
    /// Maps a slot to its body: added slots to addedBodies, 1 and 4 to tesla, 0 to original, 2 to
    /// octopus, and any other slot to guardian. For example, slot 4 gives tesla and slot 3 gives
    /// guardian.
    /// </summary>
    private Transform[] CatalogRoots(int slot) => new[] { MechRoster.Added(slot) ? addedBodies[slot] :
        slot == 1 || slot == 4 ? tesla : slot == 0 ? original : slot == 2 ? octopus : guardian };
    /// <summary>
    /// Only slot 2 with an octopus excludes anything, namely its two weapon anchors. Find yields
    /// null for an anchor that is not present.
    /// </summary>
    private Transform[] CatalogExcluded(int slot)
    {
        if (slot != 2 || !octopus) return null;
        return new[] { octopus.Find("Anclaje arma izquierda"), octopus.Find("Anclaje arma derecha") };
    }
    /// <summary>Toma el modelo completo de catálogo en una pose neutral de estudio.</summary>
    public MechPortrait.Model CreateCatalogModel(int slot)
    {
        int previous = SelectedSlot;
        try
        {
            Select(slot);
            var model = MechPortrait.CreateModel(transform, CatalogRoots(slot), CatalogExcluded(slot),
                // Solo la bola se fotografía desde su eje polar. El resto del
                // catálogo comparte la referencia frontal de los hangares.
                slot == 2);
            model.FreezeMaterials();
            return model;
        }
        finally
        {
            Select(previous);
        }
    }
    /// <summary>Renderiza la presentación neutral de un exterminador para el catálogo.</summary>
    public Texture2D CatalogPortrait(int slot)
    {
        // Cada retrato se rinde en su propia órbita: mantener vivo al Cometa
        // enfría la luz, pero impide mezclar su visual con los demás modelos.
        if (slot == 10) return CometaFlight.CatalogPortrait();
        int previous = SelectedSlot;
        try
        {
            Select(slot);
            return MechPortrait.RenderEquipment(transform, CatalogRoots(slot), null,
                1f, CatalogExcluded(slot), slot == 2, false, false, false);
        }
        finally
        {
            Select(previous);
        }
    }
    /// <summary>Renderiza un configurador independiente sin cambiar el exterminador elegido.</summary>
    public Texture2D ArsenalPortrait(int slot, bool storm, int energy, int stars, bool maxed, int side) =>
        global::ArsenalPortrait.Render(this, health, slot, storm, energy, stars, maxed, side);
    /// <summary>Renderiza un título sin cambiar el mecha del combate actual.</summary>
    public Texture2D SkinPortrait(int slot, MechSkin skin)
    {
        var original = health.Pilot.Profile;
        int selected = SelectedSlot;
        try
        {
            var preview = original.Copy();
            preview.SetSkin(slot, skin);
            health.Pilot.Profile = preview;
            return EquippedPortrait(slot);
        }
        finally
        {
            health.Pilot.Profile = original;
            Select(selected);
        }
    }
    /// <summary>Retrata la instantánea congelada de la run victoriosa sin alterar la sesión actual.</summary>
    public Texture2D PodiumPortrait(MechBattleRun run)
    {
        var original = health.Pilot.Profile;
        int selected = SelectedSlot;
        try
        {
            health.Pilot.Profile = run.Profile.Copy();
            Select(run.Slot);
            using (new PodiumPose(transform, aimPivot, run.Slot, CatalogRoots(run.Slot)[0], true))
                return MechPortrait.RenderEquipment(transform, PortraitRoots(run.Slot), null, 1f, null, false, true, false, false);
        }
        finally
        {
            health.Pilot.Profile = original;
            Select(selected);
        }
    }
    /// <summary>
    /// UsesSides, UsesRocket and UsesStorm read the pilot's profile for SelectedSlot, not for the
    /// slot argument, so callers Select the slot first. The order of precedence is the side loadout
    /// rig, then the rocket rig, then each slot's storm rig or built-in guns. Slot 4 and any slot
    /// not matched earlier end with tesla and its shoulder Disruptors.
    /// </summary>
    public Transform[] PortraitRoots(int slot)
    {
        if (slot == 10 || slot == 11 || slot == 12) return UsesSides ?
            new[] { addedBodies[slot], Sides.Rig } : new[] { addedBodies[slot] };
        if (slot == 9) return UsesSides ?
            new[] { addedBodies[slot], Sides.Rig } : new[] { addedBodies[slot] };
        if (slot == 8) return !UsesSides ? new[] { addedBodies[8] } :
            new[] { addedBodies[8], Sides.Rig };
        if (UsesSides) return new[] { CatalogRoots(slot)[0], Sides.Rig };
        if (UsesRocket) return new[] { CatalogRoots(slot)[0], Rocket.Rig };
        // Los sockets ya orientan y ubican cada copia guiada del modelo Arsenal.
        if (slot == 3) return new[] { guardian, UsesStorm ? Storm.Rig : guardianGuns };
        if (slot == 1) return new[] { tesla, UsesStorm ? Storm.Rig : teslaGemelasGuns };
        if (slot == 0) return UsesStorm ? new[] { original, Storm.Rig } : new[] { original };
        if (slot == 2) return new[] { octopus };
        return new[] { tesla, teslaGuns };
    }
    /// <summary>Localiza la boca actual para observar la ubicación de un cambio.</summary>
    public Transform PreviewGun(int slot, bool storm, int side)
    {
        if (storm) return Storm.Mounts[Mathf.Min(side, Storm.Copies - 1)]?.parent;
        var muzzles = slot == 3 ? guardianMuzzles : teslaGemelasMuzzles;
        return muzzles[Mathf.Min(side, Gemelas.EquippedCopies - 1)]?.parent;
    }
    /// <summary>Captura el cuerpo articulado del Guardián.</summary>
    public Texture2D GuardianPortrait()
    {
        if (!GuardianAvailable) return null;
        return MechPortrait.Render(guardian);
    }
    public void Select(int slot)
    {
        // Los archivos guardados anteriormente pueden referenciar el modelo retirado.
        if (!MechRoster.Available(slot)) slot = 7;
        // Scale is fixed at 1 here, which puts the pivot 2.25 above the root.
        if (aimPivot) { float scale = 1f; aimPivot.localScale = Vector3.one * scale; aimPivot.localPosition = Vector3.up * (2.25f * scale); }
        // Cometa flight is reset only when the slot actually changes.
        if (SelectedSlot != slot) GetComponent<CometaFlight>()?.ResetFlight();
        SelectedSlot = slot;
        // Exactly the added body matching the slot stays active. All others from 5 to 12 are
        // hidden.
        for (int added = 5; added <= 12; added++) if (addedBodies[added]) addedBodies[added].gameObject.SetActive(added == slot);
        StarterAbility?.Configure(slot, health.Pilot?.Profile?.MechStars(slot) ?? 1);
        // Gemelas count as mounted only when the profile has them for the slot and the slot uses
        // neither storm nor rocket. A missing profile gives false.
        bool gemeloMounted = health.Pilot?.Profile != null && health.Pilot.Profile.HasGemelas(slot) &&
            !health.Pilot.Profile.UsesStorm(slot) && !health.Pilot.Profile.UsesRocket(slot);
        IsTesla = (slot == 4 || slot == 1) && TeslaAvailable;
        IsGuardian = slot == 3 && GuardianAvailable;
        health.ConfigureDeploymentHealth((health.Pilot?.Profile?.MechRank(slot) ?? MechProgression.Rank(slot)).HP);
        // Rank speeds are in km/h, and dividing by 3.6 gives metres per second, so 18 km/h becomes
        // 5 m/s. Slot 3 and starters use their mech rank, slot 0 uses the Angel rank, and every
        // other slot uses a fixed trial speed.
        health.BaseMovementSpeed = slot == 3 ?
            (health.Pilot?.Profile?.MechRank(slot) ?? MechProgression.Rank(3)).SpeedKmh / 3.6f :
            IsStarter ? (health.Pilot?.Profile?.MechRank(slot) ?? MechProgression.Rank(slot)).SpeedKmh / 3.6f :
            slot == 0 ? (health.Pilot?.Profile?.AngelRank.SpeedKmh ?? MechSpeedTrial.Kmh(18f)) / 3.6f :
            MechSpeedTrial.MetresPerSecond(6f);
        // && binds tighter than ||. Octopus is used for slot 2, for slot 3 without a guardian
        // body, or for slot 4 without a tesla body, and in every case only if the octopus body was
        // built.
        IsOctopus = (slot == 2 || slot == 3 && !GuardianAvailable || slot == 4 && !TeslaAvailable) && Available;
        if (original) original.gameObject.SetActive(!IsStarter && !IsOctopus && !IsGuardian && !IsTesla);
        if (octopus) octopus.gameObject.SetActive(IsOctopus);
        // Runs on every Select, so the target lock, barrier deployment and Gemelas weapons are
        // cleared even when switching between two non-guardian slots.
        if (guardian)
        {
            guardian.gameObject.SetActive(IsGuardian);
            guardianGuns.gameObject.SetActive(IsGuardian && gemeloMounted);
            guardianLock.Clear();
            guardianLock.enabled = IsGuardian && gemeloMounted;
            GuardianAbility.ResetDeployment();
            GuardianAbility.enabled = IsGuardian;
            Gemelas.ResetWeapons();
            Gemelas.enabled = IsGuardian && gemeloMounted;
        }
        if (tesla)
        {
            // Back Gemelas appear only on slot 1, not on the Disruptor-armed slot 4.
            bool backGemelas = IsTesla && slot == 1 && gemeloMounted && teslaGemelasGuns;
            tesla.gameObject.SetActive(IsTesla); teslaGuns.gameObject.SetActive(IsTesla && slot == 4);
            if (teslaGemelasGuns) teslaGemelasGuns.gameObject.SetActive(backGemelas);
            Healing.ResetDeployment();
            Healing.enabled = IsTesla;
            Disruptor.ResetWeapons();
            Disruptor.enabled = IsTesla && slot == 4;
            if (Gemelas)
            {
                // Rebinds Gemelas to whichever muzzle pair is in use. The enabled state set here
                // replaces the one set in the guardian block.
                var tgSrc = backGemelas ? teslaGemelasMuzzles : guardianMuzzles;
                Gemelas.Initialize(tgSrc[0], tgSrc[1]);
                Gemelas.enabled = backGemelas || (IsGuardian && gemeloMounted);
                guardianLock.enabled = Gemelas.enabled;
            }
        }
        if (Gemelas)
        {
            // Guardián sin Armería parte de 12 (mejora directa a Gemelas 16);
            // la Tesla parte de los 16 base.
            Gemelas.ConfigureEnergy(health.Pilot?.Profile?.GemelasEnergy(slot) ?? (slot == 3 ? 12 : 16),
                health.Pilot?.Profile?.GemelasStars(slot) ?? 5,
                health.Pilot?.Profile?.GemelasMaxed(slot) == true,
                health.Pilot?.Profile?.GemelasCopies(slot) ?? 2);
        }
        // Each visual is placed, scaled and fitted for the equipped energy. Its rest pitch is
        // zeroed before Fit and set to the energy's pitch afterwards. Sides that are not enabled
        // are hidden.
        if (Gemelas && (IsGuardian || TeslaGemelas))
        {
            var muzzles = TeslaGemelas ? teslaGemelasMuzzles : guardianMuzzles;
            for (int i = 0; i < 2; i++)
            {
                if (!muzzles[i]) continue;
                var visual = muzzles[i].parent;
                visual.GetComponent<StarterMountFollow>()?.SetRestPitch(0f);
                visual.gameObject.SetActive(Gemelas.SideEnabled(i));
                visual.localPosition = WeaponMountAdapter.WeaponPosition(slot, i, Gemelas.EquippedEnergy);
                visual.localScale = Vector3.one * GemelasWeapon.VisualScale(Gemelas.EquippedEnergy);
                WeaponMountAdapter.Fit(visual, slot, i, false);
                visual.GetComponent<StarterMountFollow>()?.SetRestPitch(GemelasWeapon.MountPitch(Gemelas.EquippedEnergy));
                // MPB compartido con el resto de mechas: repintar el material
                // compartido atentaba contra el renderizado del motor.
                foreach (var visualRenderer in visual.GetComponentsInChildren<Renderer>(true))
                {
                    var materials = visualRenderer.sharedMaterials;
                    for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
                        if (materials[materialIndex].name.Contains("Titanio"))
                        {
                            // A fresh block is set on each Titanio material, so an unmaxed weapon
                            // loses any purple tint from an earlier Select.
                            var block = new MaterialPropertyBlock();
                            if (Gemelas.EquippedMaxed) block.SetColor("_Color", new Color(0.42f, 0.12f, 0.65f));
                            visualRenderer.SetPropertyBlock(block, materialIndex);
                        }
                }
            }
        }
        Storm?.Configure(slot); Rocket?.Configure(slot);
        var body = GetComponent<CharacterController>();
        if (body)
        {
            // The capsule centre is set to half the height so its base stays at the root. The
            // octopus adds 0.5 when the rock body is used, matching the lift applied in
            // Initialize.
            body.height = IsStarter ? MechRoster.Height(slot) : IsGuardian || IsTesla ? 3.5f :
                slot == 0 ? 3.49f : IsOctopus ? 2.316f + (Resources.Load<GameObject>("RockApprovedBody") ? 0.5f : 0f) : 3.7f;
            body.radius = IsStarter ? MechRoster.Radius(slot) :
                MechHeightPolicy.Resized(slot) ? 0.9f * MechHeightPolicy.LegacyScale(slot) : slot == 0 ? 0.63f : IsOctopus ? 0.7808f : 0.9f;
            body.center = Vector3.up * (body.height * 0.5f);
        }
        var angel = GetComponent<DeathAngelAbility>();
        // DeathAngel follows the same rule as the original body: active only when no other family
        // claims the slot.
        if (angel) { angel.ResetDeployment(); angel.enabled = !IsStarter && !IsOctopus && !IsGuardian && !IsTesla; }
        if (Ability) { Ability.ResetDeployment(); Ability.enabled = IsOctopus; }
        Sides?.Configure(slot);
        // A side loadout replaces every built-in rig and weapon. The lock stays on only if a side
        // weapon is guided.
        if (UsesSides)
        {
            Storm.Rig.gameObject.SetActive(false);
            Rocket.Rig.gameObject.SetActive(false);
            if (guardianGuns) guardianGuns.gameObject.SetActive(false);
            if (teslaGemelasGuns) teslaGemelasGuns.gameObject.SetActive(false);
            if (teslaGuns) teslaGuns.gameObject.SetActive(false);
            if (Gemelas) Gemelas.enabled = false;
            if (Disruptor) Disruptor.enabled = false;
            if (guardianLock)
            {
                guardianLock.enabled = Sides.HasGuided;
                guardianLock.Clear();
            }
        }
        // Gemelas use a 170 reach. An octopus clears and drops the lock.
        if (guardianLock && !UsesSides)
        {
            if (IsOctopus) { guardianLock.Clear(); guardianLock.enabled = false; }
            else if (Gemelas && Gemelas.enabled) guardianLock.SetReach(170f);
        }
        if (SpiderArms)
        {
            Web.ResetDeployment(); Web.enabled = IsAracnido;
            SpiderArms.enabled = IsAracnido; FactoryRacks.enabled = false;
            if (IsAracnido) { SpiderArms.Configure(health.Pilot?.Profile?.MechStars(8) ?? 1);
                // For the spider, Prepare supplies the lock with reach 170 for Gemelas and 100
                // otherwise.
                if (UsesSides && Sides.HasGuided)
                    guardianLock = GemelasTargetLock.Prepare(gameObject,
                        Sides.HasGemelas ? 170f :
                        Sides.HasForja ? 100f : 100f);
                else if (guardianLock) guardianLock.enabled = false;
                guardianLock?.Clear(); }
        }
        // This final step overrides every earlier lock setting: the lock is on exactly when the
        // profile has guided weapons for the slot, and it is cleared otherwise.
        if (guardianLock)
        {
            guardianLock.enabled = HasGuidedWeapons;
            if (!HasGuidedWeapons) guardianLock.Clear();
        }
        if (RepairDrones) { RepairDrones.ResetDeployment(); RepairDrones.enabled = IsRelevo; }
        ApplySkin(slot);
    }
    /// <summary>
    /// Takes the skin from the profile, or the slot's original skin when there is none. The body is
    /// chosen the same way as in CatalogRoots, except that slot 8 uses the spider paint and slots
    /// 11 and 12 get no body skin. Weapon rigs are painted with the last argument true, and only
    /// the rigs in use for the slot are painted.
    /// </summary>
    private void ApplySkin(int slot)
    {
        MechSkin skin = health.Pilot?.Profile?.Skin(slot) ?? MechSkin.Original(slot);
        int identity = HangarProfile.MechIdentity(slot);
        if (slot == 2 && octopus) BallRearArmor.SetTattoo(octopus, skin);
        if (slot == 8) { AracnidoPaint.Apply(addedBodies[8], skin, false); }
        else if (slot != 11 && slot != 12)
            ArmorSkins.Apply(MechRoster.Added(slot) ? addedBodies[slot] : slot == 1 || slot == 4 ? tesla :
                slot == 0 ? original : slot == 2 ? octopus : guardian, skin, identity, false);
        if (UsesSides)
        {
            if (slot == 8) AracnidoPaint.Apply(Sides.Rig, skin, true);
            else ArmorSkins.Apply(Sides.Rig, skin, identity, true);
        }
        if (UsesStorm) ArmorSkins.Apply(Storm.Rig, skin, identity, true);
        if (UsesRocket) ArmorSkins.Apply(Rocket.Rig, skin, identity, true);
        if (slot == 1) ArmorSkins.Apply(teslaGemelasGuns, skin, identity, true);
        if (slot == 3) ArmorSkins.Apply(guardianGuns, skin, identity, true);
        if (slot == 4) ArmorSkins.Apply(teslaGuns, skin, identity, true);
        if (slot == 2 && octopus)
        {
            ArmorSkins.Apply(octopus.Find("Anclaje arma izquierda"), skin, identity, true);
            ArmorSkins.Apply(octopus.Find("Anclaje arma derecha"), skin, identity, true);
        }
    }
    /// <summary>Captura una miniatura del cuerpo articulado de Octopus Prime.</summary>
    public Texture2D Portrait() => Available ? MechPortrait.Render(octopus) : null;
}
