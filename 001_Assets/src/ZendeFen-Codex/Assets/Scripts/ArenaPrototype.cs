/*
 * Runs the local player's side of a mech battle arena. Start builds the lighting and sky, the
 * player's mech and nine AI mechs, the battle mode, the loadout and a follow camera, in that
 * order. Each Update reads input, moves the chassis through one of several movement paths chosen
 * by loadout, refreshes the camera and aim, and then either forwards the controls to the
 * guest-battle chat component or fires the equipped weapon family locally. UpdateCamera recomputes
 * aimUV, aimedTarget and markedTarget, which SelectedEnemy, SelectedOrderAlly and the HUD then
 * read. OnGUI and DrawBarrierHUD draw the weapon and ability panels and prefer the server's
 * authoritative snapshot during a guest battle.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Start adds a BeaconMode to this same GameObject and sets its Arena to this instance, so both
/// components share one object for the whole battle.
/// </summary>
public class ArenaPrototype : MonoBehaviour
{
    /// <summary>
    /// The robot transform carries the chassis heading, while turret is a child pivot holding every
    /// part except the legs and waist, so the upper body can aim apart from the direction of
    /// travel.
    /// </summary>
    Transform robot, turret, leftLeg, rightLeg, leftMuzzle, rightMuzzle;
    /// <summary>
    /// A burst starts on a trigger press and is cleared only when that magazine empties, or on
    /// reset or EMP, so a single click fires all eight rounds 0.32 s apart: the last one leaves
    /// 2.24 s after the first.
    /// </summary>
    bool leftBurst, rightBurst;
    BeaconMode mode;
    PracticeTarget orderAlly;
    Camera cameraRig;
    /// <summary>
    /// elevatedAimCamera is a 0–1 blend that raises the camera when aiming high, cameraYaw lags
    /// behind aim.x, and pioneroFlightCamera is a 0–1 blend that rises while slot 5 is airborne.
    /// </summary>
    float elevatedAimCamera, cameraYaw, pioneroFlightCamera;
    GemelasTargetLock guidedLock;
    CharacterController controller;
    /// <summary>
    /// When linked is true the right trigger copies the left mouse button, so one button fires both
    /// sides.
    /// </summary>
    bool linked, controlsActive;
    /// <summary>
    /// leftReady and rightReady hold the earliest Time.time for the next launch on each side,
    /// shieldReady holds the end of the barrier cooldown, and gait is the leg-swing phase in
    /// radians.
    /// </summary>
    float leftReady, rightReady, shieldUntil, shieldReady, gait;
    int hits, shots;
    /// <summary>
    /// Until this time the reticle is tinted gold; OnMissileHit sets it 0.35 s ahead.
    /// </summary>
    float hitUntil;
    BarrierShield playerBarrier;
    PracticeTarget aimedTarget, markedTarget;
    /// <summary>
    /// The marked target is dropped once more than 1.2 s pass after markLastSeen without the mark
    /// being confirmed again.
    /// </summary>
    float markLastSeen, aimedDistance;
    Texture2D reticle;
    GUIStyle titleStyle, labelStyle, smallStyle;
    /// <summary>
    /// aim.x is the yaw in degrees, wrapped to 0–360, and aim.y is the pitch as an Euler X angle,
    /// so positive values look down; it is clamped to −20 through MaximumDownAim and starts at 8°
    /// down.
    /// </summary>
    Vector2 aim = new Vector2(0f, 8f);
    /// <summary>
    /// The reticle position in viewport space, where (0.5, 0.5) is the screen centre; UpdateCamera
    /// keeps it within 0.08–0.92 on both axes.
    /// </summary>
    Vector2 aimUV = new Vector2(.5f, .5f);
    /// <summary>
    /// Each side holds eight rounds, one for each visible missile sphere that BuildRobot places on
    /// that arm.
    /// </summary>
    int leftAmmo = 8, rightAmmo = 8;
    Transform[] leftRounds = new Transform[8], rightRounds = new Transform[8];
    readonly TurboCharge turbo = new TurboCharge();

    /// <summary>
    /// The PracticeTarget on the player's robot, created in Start; most members read its team, life
    /// and stun state, so Start must run before them.
    /// </summary>
    public PracticeTarget PlayerHealth { get; private set; }
    /// <summary>
    /// Holds the frame number of the last ally raycast, so SelectedOrderAlly reuses its result for
    /// the rest of that frame.
    /// </summary>
    int orderAllyFrame = -1;

    /// <summary>
    /// The ally under the reticle that number-key orders are addressed to, or null outside active
    /// targeting or while the audio menu is open.
    /// </summary>
    public PracticeTarget SelectedOrderAlly
    {
        get
        {
            // Un solo rayo de selección por frame renderizado.
            if (!BattleTargetingActive || AudioSettingsMenu.Open) return null;
            // The ray is cast only on the first read in a frame, even though Update and each OnGUI
            // pass read the property several times per frame.
            if (orderAllyFrame != Time.frameCount)
            {
                orderAllyFrame = Time.frameCount;
                orderAlly = CombatAim.Ally(AimRay(), PlayerHealth);
            }
            // The team and targetable checks run on every read, not only when the ray is cast, so
            // a cached ally that has since become untargetable yields null.
            return orderAlly != null && orderAlly.IsTargetable && orderAlly.Team == PlayerHealth.Team ? orderAlly : null;
        }
    }

    /// <summary>
    /// True only while a battle is active, unfinished and not in the workshop, and the player's
    /// mech exists and is alive.
    /// </summary>
    public bool BattleTargetingActive => mode != null && mode.IsBattleActive && !mode.Finished &&
        !mode.WorkshopOpen && PlayerHealth != null && PlayerHealth.IsAlive;
    /// <summary>
    /// Priority order is the guided-lock target, then the target the reticle ray hits this frame,
    /// then the sticky marked target, each of which must pass CombatAim.CanMark for the player's
    /// team.
    /// </summary>
    public PracticeTarget SelectedEnemy => GuidedLocked ? guidedLock.Target :
        CombatAim.CanMark(aimedTarget, PlayerHealth.Team) ? aimedTarget :
        CombatAim.CanMark(markedTarget, PlayerHealth.Team) ? markedTarget : null;
    /// <summary>
    /// True when no guided weapons are in use, a Nemesis sight is equipped and an enemy is
    /// selected, unless a VigiaSpecter condemnation is underway, meaning it is ready, has progress
    /// above zero and has a target.
    /// </summary>
    public bool NemesisTargetSightActive =>
        !GuidedEquipped &&
        !GuidedLocked &&
        NemesisImpactSight.Equipped(Loadout) &&
        SelectedEnemy != null &&
        !((PlayerHealth != null
                ? PlayerHealth.GetComponent<VigiaSpecter>()
                : null) is VigiaSpecter condemnation &&
            condemnation.Ready &&
            condemnation.Progress > 0f &&
            condemnation.Target != null);
    /// <summary>
    /// Requires both a loadout with guided weapons and a GemelasTargetLock that Update fetched and
    /// left enabled this frame.
    /// </summary>
    bool GuidedEquipped => Loadout != null && Loadout.HasGuidedWeapons && guidedLock != null && guidedLock.enabled;
    bool GuidedLocked => GuidedEquipped && guidedLock.Locked;
    public PlayerMechLoadout Loadout { get; private set; }

    /// <summary>
    /// Exposes aimUV in viewport space, so (0.5, 0.5) is the screen centre.
    /// </summary>
    public Vector2 SightViewport { get { return aimUV; } }

    /// <summary>
    /// The order matters: the mode exists before any AddPilot call, and the materials exist before
    /// BuildRobot and CreateGroundTexture read the armor, trim, dark, glow and ground fields.
    /// </summary>
    void Start()
    {
        // Restores the saved linked-weapons toggle, which V flips and saves in Update; 1 means
        // linked and any other value means independent.
        linked = PlayerPrefs.GetInt("Lanratix.Controls.LinkedWeapons", 0) == 1;
        // A fixed seed makes every later Random call in the session repeat the same sequence on
        // each run, including the noise in the ground texture.
        Random.InitState(2410);
        CombatAudio.Initialize();
        mode = gameObject.AddComponent<BeaconMode>();
        mode.Arena = this;
        MobileBattleInput.Attach(this, mode);
        GameGraphics.Apply(GameGraphics.Current);
        Application.runInBackground = true;
        // Arguments are the base colour, metallic and smoothness; only glow also turns on
        // emission.
        armor = Mat(new Color(0.13f, 0.20f, 0.29f), 0.85f, 0.63f, false);
        trim = Mat(new Color(0.48f, 0.22f, 0.68f), 0.75f, 0.55f, false);
        dark = Mat(new Color(0.055f, 0.075f, 0.095f), 0.65f, 0.40f, false);
        VisualSurfaces.Apply(armor);
        VisualSurfaces.Apply(trim);
        VisualSurfaces.Apply(dark);
        glow = Mat(new Color(0.08f, 0.75f, 1f), 0.30f, 0.5f, true);
        foliage = Mat(new Color(0.19f, 0.22f, 0.26f), 0f, .15f, false);
        bark = Mat(new Color(0.22f, 0.16f, 0.10f), 0f, .15f, false);
        stone = Mat(new Color(0.33f, 0.36f, 0.39f), 0f, .15f, false);
        ground = Mat(new Color(0.48f, 0.48f, 0.46f), 0f, .15f, false);
        tracer = new Material(Shader.Find("Sprites/Default"));
        // Must follow the ground material's creation, because the texture is assigned to it.
        CreateGroundTexture();
        RenderSettings.ambientMode = AmbientMode.Trilight;
        RenderSettings.ambientSkyColor = new Color(0.58f, 0.66f, 0.76f);
        RenderSettings.ambientEquatorColor = new Color(0.43f, 0.46f, 0.50f);
        RenderSettings.ambientGroundColor = new Color(0.29f, 0.25f, 0.19f);
        RenderSettings.ambientLight = new Color(0.48f, 0.57f, 0.68f);
        RenderSettings.fog = true;
        RenderSettings.fogColor = new Color(0.79f, 0.70f, 0.55f);
        RenderSettings.fogMode = FogMode.Exponential;
        RenderSettings.fogDensity = 0.0015f;
        var runtimeSky = Resources.Load<Shader>("StationSky");
        // Uses the StationSky shader from Resources when it loads and otherwise falls back to the
        // built-in procedural skybox.
        Material sky = new Material(runtimeSky != null ? runtimeSky : Shader.Find("Skybox/Procedural"));
        // The tint and atmosphere values are set only on shaders that expose _SkyTint, so a sky
        // shader without it keeps its own defaults.
        if (sky.HasProperty("_SkyTint"))
        {
            sky.SetColor("_SkyTint", new Color(0.30f, 0.55f, 0.85f));
            sky.SetFloat("_AtmosphereThickness", 1.0f);
        }
        RenderSettings.skybox = sky;
        var sun = new GameObject("Sol").AddComponent<Light>();
        sun.type = LightType.Directional; sun.color = new Color(1f, .88f, .70f); sun.intensity = 1.25f;
        sun.shadows = LightShadows.Soft; sun.shadowBias = 0.035f; sun.shadowNormalBias = 0.25f; sun.shadowStrength = 0.85f;
        sun.transform.rotation = Quaternion.Euler(35, -38, 0);
        RenderSettings.sun = sun;
        sun.gameObject.SetActive(false); Destroy(sun.gameObject);

        var battleMap = gameObject.AddComponent<BattleMapRuntime>();
        battleMap.Activate(BattleMapId.Marte);

        // The robot is placed at z = −30 here, and AddPilot then registers (0, 0, −68) as its
        // spawn point.
        robot = new GameObject("Centinela - robot propio de prueba").transform;
        robot.position = new Vector3(0, 0, -30);
        controller = robot.gameObject.AddComponent<CharacterController>();
        // A centre of 1.85 with a height of 3.7 makes the capsule run from the robot's root up to
        // 3.7 units.
        controller.height = 3.7f; controller.center = new Vector3(0, 1.85f, 0); controller.radius = .85f; controller.stepOffset = .35f;
        BuildRobot(robot, false);
        // These lookups match names given in BuildRobot; if an alternative model builder handles
        // the robot they can return null, which is why Update null-checks the legs.
        leftLeg = robot.Find("Pierna izquierda"); rightLeg = robot.Find("Pierna derecha");
        leftMuzzle = robot.Find("Boca izquierda"); rightMuzzle = robot.Find("Boca derecha");
        turret = new GameObject("Torso orientable").transform;
        turret.SetParent(robot, false); turret.localPosition = Vector3.up * 2.25f;
        // Children are collected into a list first and reparented afterwards, because changing
        // parents while looping over a transform's children would change that loop.
        List<Transform> torsoParts = new List<Transform>();
        foreach (Transform child in robot) if (child != turret && !child.name.StartsWith("Pierna") && child.name != "Cintura") torsoParts.Add(child);
        // Passing true keeps world positions, so moving parts under the pivot at height 2.25
        // doesn't shift them visually.
        foreach (Transform child in torsoParts) child.SetParent(turret, true);
        // Every part is put on layer 8 so that WorldMask, which excludes that layer, lets the aim
        // raycast pass through the player's own mech.
        robot.gameObject.layer = 8;
        foreach (Transform part in robot.GetComponentsInChildren<Transform>()) part.gameObject.layer = 8;
        PlayerHealth = robot.gameObject.AddComponent<PracticeTarget>();
        mode.AddPilot(PlayerHealth, 0, "Piloto", true, new Vector3(0, 0, -68f));
        robot.gameObject.AddComponent<LocalHealthWarning>();
        Material enemyArmor = Mat(new Color(0.43f, 0.12f, 0.09f), 0.6f, 0.35f, false);
        VisualSurfaces.Apply(enemyArmor);

        // Side 0 gets four AI mechs to go with the player and side 1 gets five, so each team
        // fields five.
        for (int side = 0; side < 2; side++)
            for (int i = 0; i < (side == 0 ? 4 : 5); i++) CreateBattleBot(side, i, enemyArmor);

        // The missile spheres are found under the turret because Start moved them there from the
        // robot root.
        for (int i = 0; i < 8; i++)
        {
            leftRounds[i] = turret.Find("Misil visible izquierda " + i);
            rightRounds[i] = turret.Find("Misil visible derecha " + i);
        }
        // The loadout is initialised with the turret pivot, so weapons it mounts turn with the
        // upper body.
        Loadout = robot.gameObject.AddComponent<PlayerMechLoadout>();
        Loadout.Initialize(turret);
        mode.Player = robot;
        cameraRig = new GameObject("Camara").AddComponent<Camera>();
        cameraRig.tag = "MainCamera";
        // TargetOutline and AllySpectator attach to the camera object, and both are given
        // references to this arena, the mode or the camera.
        cameraRig.gameObject.AddComponent<TargetOutline>().Initialize(this);
        cameraRig.fieldOfView = 62; cameraRig.nearClipPlane = 0.15f; cameraRig.farClipPlane = 700f;
        cameraRig.gameObject.AddComponent<AudioListener>();
        cameraRig.gameObject.AddComponent<AllySpectator>().Initialize(mode, cameraRig);
        // The cursor starts free; the first click in Update, or a deployment call, locks it.
        Cursor.lockState = CursorLockMode.None; Cursor.visible = true; CreateReticle(); UpdateCamera();
    }

    /// <summary>
    /// Builds a Standard-shader material; with emission on, the glow colour is the base colour
    /// times 1.8.
    /// </summary>
    Material Mat(Color c, float metallic = 0f, float smooth = .15f, bool emission = false)
    {
        var m = new Material(Shader.Find("Standard")); m.color = c;
        m.SetFloat("_Metallic", metallic); m.SetFloat("_Glossiness", smooth);
        if (emission) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", c * 1.8f); }
        return m;
    }

    /// <summary>
    /// Fills a 128×128 texture with Perlin noise sampled every 0.15 units plus up to 0.1 of random
    /// noise, then tiles it 28 times over the ground material.
    /// </summary>
    void CreateGroundTexture()
    {
        var tex = new Texture2D(128, 128);
        Color[] colors = new Color[128 * 128];
        for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
        {
            float v = Mathf.PerlinNoise(x * .15f, y * .15f) * .3f + Random.value * .1f;
            // v stays under about 0.4, so the blend factor v×1.8 tops out near 0.72 and the pixels
            // never quite reach the lighter colour.
            colors[y * 128 + x] = Color.Lerp(new Color(.34f, .35f, .36f), new Color(.72f, .69f, .61f), v * 1.8f);
        }
        tex.SetPixels(colors); tex.Apply(); tex.wrapMode = TextureWrapMode.Repeat; ground.mainTexture = tex; ground.mainTextureScale = new Vector2(28, 28);
    }

    /// <summary>
    /// Creates a named primitive under a parent, or at the world root when the parent is null, and
    /// places it with local coordinates.
    /// </summary>
    GameObject Shape(PrimitiveType type, string name, Vector3 pos, Vector3 scale, Material material, Transform parent = null, bool solid = true)
    {
        var o = GameObject.CreatePrimitive(type); o.name = name; o.transform.SetParent(parent, false); o.transform.localPosition = pos; o.transform.localScale = scale; o.GetComponent<Renderer>().sharedMaterial = material;
        // Los cubos se ven biselados.
        if (type == PrimitiveType.Cube) o.GetComponent<MeshFilter>().sharedMesh = FacilityVisuals.BevelCube();
        // The collider is disabled first because Destroy only takes effect at the end of the
        // frame, and disabling stops it from colliding before then.
        if (!solid) { var collider = o.GetComponent<Collider>(); collider.enabled = false; Object.Destroy(collider); }
        return o;
    }
    GameObject Box(string name, Vector3 pos, Vector3 scale, Material mat, Transform parent = null, bool solid = true) { return Shape(PrimitiveType.Cube, name, pos, scale, mat, parent, solid); }
    /// <summary>
    /// Unlike Box, Cylinder is non-solid by default, so a cylinder keeps its collider only when
    /// solid is passed as true.
    /// </summary>
    GameObject Cylinder(string name, Vector3 pos, Vector3 scale, Material mat, Transform parent = null, bool solid = false) { return Shape(PrimitiveType.Cylinder, name, pos, scale, mat, parent, solid); }

    /// <summary>
    /// Lays out a 160×160 ground slab whose top sits at y = 0, crossing roads, boundary walls, tree
    /// rows, covers, rocks, a ring of distant hills and two bases.
    /// </summary>
    void BuildMap()
    {
        Box("Pradera", new Vector3(0, -.5f, 0), new Vector3(160, 1, 160), ground);
        var roadMaterial = Mat(new Color(.48f, .48f, .43f), 0f, .15f, false);
        // Road layers sit at slightly different heights, 0.006, 0.010 and 0.025, so the flat boxes
        // don't flicker against the ground or each other.
        Box("Camino central", new Vector3(0, .006f, 0), new Vector3(10, .01f, 68), roadMaterial, null, false);
        Box("Camino transversal", new Vector3(0, .010f, 6), new Vector3(72, .01f, 7), roadMaterial, null, false);
        // Sixteen dashes 4 units apart run from z = −30 to z = 30 along the central road.
        for (int i = 0; i < 16; i++) Box("Linea vial", new Vector3(0, .025f, -30 + i * 4), new Vector3(.14f, .010f, 2), trim, null, false);
        // Runs once for side −1 and once for side +1, mirroring every piece across the centre.
        for (int side = -1; side <= 1; side += 2)
        {
            Box("Limite del campo", new Vector3(side * 39, 1.2f, 0), new Vector3(1, 2.4f, 80), stone);
            Box("Limite del campo", new Vector3(0, 1.2f, side * 39), new Vector3(80, 2.4f, 1), stone);
            // z takes six values from −35 to 35 in steps of 14; each gets one tree at the field
            // edge and two more further out between 43 and 68 units.
            for (int z = -35; z <= 35; z += 14)
            {
                Vector3 p = new Vector3(side * 36, 0, z); Tree(p, Random.Range(6f, 10f));
                for (int i = 0; i < 2; i++) Tree(new Vector3(side * Random.Range(43f, 68f), 0, z + Random.Range(-5, 5)), Random.Range(8f, 13f));
            }
            // Hileras laterales de árboles en el eje Z.
            for (int x = -28; x <= 28; x += 14) Tree(new Vector3(x, 0, side * 36), Random.Range(7f, 11f));
        }
        // Builds three cover blocks per side at z = −8, 4 and 16, each with a trim cap, five ribs
        // and a tank further out.
        for (int side = -1; side <= 1; side += 2)
            for (int z = -8; z <= 16; z += 12)
            {
                Vector3 p = new Vector3(side * 14, 0, z);
                Box("Cobertura blindada", p + Vector3.up * 1.4f, new Vector3(6, 2.8f, 2.6f), armor);
                Box("Borde de cobertura", p + Vector3.up * 2.86f, new Vector3(6.2f, .20f, 2.8f), trim);
                for (int i = -2; i <= 2; i++) Box("Refuerzo", p + new Vector3(i, 1.4f, -1.33f), new Vector3(.12f, 2.6f, .08f), dark);
                Cylinder("Deposito", new Vector3(side * 27f, 2, z + 3), new Vector3(3, 2, 3), stone, null, true);
            }
        // Even and odd indices put rocks on opposite sides of the road, between 20 and 34 units
        // out.
        for (int i = 0; i < 18; i++)
        {
            float r = Random.Range(20f, 34f) * (i % 2 == 0 ? 1 : -1); float z = Random.Range(-30f, 30f);
            var rock = Shape(PrimitiveType.Sphere, "Roca", new Vector3(r, 0.4f, z),
                new Vector3(Random.Range(1.5f, 3.5f), Random.Range(1f, 2f), 2f), stone, null);
            rock.transform.rotation = Random.rotation;
        }
        // Twelve hills sit every 30° on a ring of radius 90, outside the boundary walls at ±39.
        for (int i = 0; i < 12; i++)
        {
            float a = i * Mathf.PI * 2 / 12;
            Vector3 p = new Vector3(Mathf.Sin(a) * 90, 5, Mathf.Cos(a) * 90);
            Shape(PrimitiveType.Sphere, "Colina distante", p, new Vector3(38, Random.Range(18, 35), 38), foliage, null, false);
        }
        BuildBase(new Vector3(-27, 0, -27)); BuildBase(new Vector3(26, 0, 29));
    }

    /// <summary>
    /// Builds a station block with a roof, door, two lit windows and an antenna, all placed
    /// relative to p.
    /// </summary>
    void BuildBase(Vector3 p)
    {
        Box("Estacion", p + Vector3.up * 2.5f, new Vector3(9, 5, 7), stone);
        Box("Techo", p + Vector3.up * 5.1f, new Vector3(10, .35f, 8), dark);
        Box("Puerta", p + new Vector3(0, 1.8f, -3.55f), new Vector3(3.4f, 3.6f, .15f), armor);
        for (int s = -1; s <= 1; s += 2) Box("Ventana iluminada", p + new Vector3(s * 3, 3.5f, -3.6f), new Vector3(1.6f, .65f, .12f), glow);
        Cylinder("Antena", p + new Vector3(2, 7, 0), new Vector3(.12f, 2, .12f), dark, null, false);
    }
    
    /// <summary>
    /// A Unity cylinder is 2 units tall at scale 1, so a Y scale of 0.25h centred at 0.25h gives a
    /// trunk from the ground up to half the tree's height.
    /// </summary>
    void Tree(Vector3 p, float height)
    {
        // Pino: copa compuesta de conos escalonados sobre un tronco fino.
        Cylinder("Tronco", p + Vector3.up * height * .25f, new Vector3(.55f, height * .25f, .55f), bark, null, true);
        // For h = 10 the three cones start at heights 4.3, 6.1 and 7.9 with radii 2.8, 2.25 and
        // 1.7, and each is 4.5 tall, so the top reaches 12.4.
        for (int tier = 0; tier < 3; tier++)
        {
            float w = height * (0.43f + tier * 0.18f);
            float radius = height * (0.28f - tier * 0.055f);
            Cone(p + Vector3.up * w, radius, height * 0.45f, foliage);
        }
    }
    /// <summary>
    /// Builds an open-bottomed cone out of nine triangles; it has no collider, so the foliage never
    /// blocks movement or rays.
    /// </summary>
    void Cone(Vector3 pos, float radius, float height, Material mat)
    {
        var go = new GameObject("Copa de pino"); go.transform.position = pos;
        const int cuts = 9;
        var verts = new List<Vector3>(); var tris = new List<int>();
        for (int i = 0; i < cuts; i++)
        {
            float a0 = i * Mathf.PI * 2f / cuts, a1 = (i + 1) * Mathf.PI * 2f / cuts;
            // Every slice adds its own three vertices, apex included, so no vertex is shared and
            // RecalculateNormals yields flat facets.
            int v = verts.Count;
            verts.Add(new Vector3(Mathf.Cos(a0) * radius, 0, Mathf.Sin(a0) * radius));
            verts.Add(Vector3.up * height);
            verts.Add(new Vector3(Mathf.Cos(a1) * radius, 0, Mathf.Sin(a1) * radius));
            tris.Add(v); tris.Add(v + 1); tris.Add(v + 2);
        }
        var mesh = new Mesh();
        mesh.SetVertices(verts); mesh.SetTriangles(tris, 0); mesh.RecalculateNormals();
        go.AddComponent<MeshFilter>().sharedMesh = mesh;
        go.AddComponent<MeshRenderer>().sharedMaterial = mat;
    }

    /// <summary>
    /// If DeathAngelModel or FloatingMechModel builds the robot, the primitive mech is skipped;
    /// otherwise every part is created without a collider, so only the CharacterController
    /// collides.
    /// </summary>
    void BuildRobot(Transform root, bool enemy)
    {
        if (DeathAngelModel.Build(root)) return;
        if (FloatingMechModel.Build(root, armor, trim, dark, glow, enemy)) return;
        Box("Cintura", new Vector3(0, 1.5f, 0), new Vector3(1.4f, .5f, .85f), dark, root, false);
        // Coraza delantera inclinada.
        Box("Coraza principal", new Vector3(0, 2.5f, 0), new Vector3(1.75f, 1.25f, 1.05f), armor, root, false).transform.localRotation = Quaternion.Euler(-8, 0, 0);
        Box("Placa frontal", new Vector3(0, 2.55f, 0.62f), new Vector3(1.3f, .9f, .2f), trim, root, false);
        Box("Reactor", new Vector3(0, 2.5f, .76f), new Vector3(.48f, .6f, .12f), glow, root, false);
        Box("Mochila", new Vector3(0, 2.5f, -.8f), new Vector3(1.4f, 1.2f, .5f), dark, root, false);
        for (int side = -1; side <= 1; side += 2)
        {
            Cylinder("Reactor trasero", new Vector3(side * .43f, 2.65f, -1.1f), new Vector3(.45f, .22f, .45f), trim, root).transform.localRotation = Quaternion.Euler(90, 0, 0);
            Cylinder("Luz reactor", new Vector3(side * .43f, 2.65f, -1.34f), new Vector3(.3f, .025f, .3f), glow, root).transform.localRotation = Quaternion.Euler(90, 0, 0);
            Box("Aleta", new Vector3(side * .85f, 3f, -.65f), new Vector3(.15f, .9f, .65f), armor, root, false).transform.localRotation = Quaternion.Euler(0, 0, side * -18);
        }
        Box("Cuello", new Vector3(0, 3.21f, 0), new Vector3(.35f, .30f, .35f), dark, root, false);
        Box("Casco", new Vector3(0, 3.55f, 0.13f), new Vector3(.85f, .60f, .80f), armor, root, false);
        Box("Visor", new Vector3(0, 3.57f, 0.55f), new Vector3(.65f, .16f, .09f), glow, root, false);
        Box("Ceja blindada", new Vector3(0, 3.75f, 0.56f), new Vector3(.9f, .12f, .25f), dark, root, false);
        for (int i = 0; i < 5; i++) Box("Ventilacion dorsal", new Vector3(0, 2.12f + i * .16f, -1.08f), new Vector3(.44f, .065f, .12f), armor, root, false);
        // h = −1 builds the left side and h = +1 the right; names such as "Pierna izquierda",
        // "Boca derecha" and "Misil visible izquierda 3" are looked up by name in Start, so
        // renaming them breaks those lookups.
        for (int h = -1; h <= 1; h += 2)
        {
            string side = h < 0 ? "izquierda" : "derecha";
            // The leg pivot sits at hip height 1.45 and its parts hang below it, so rotating the
            // pivot swings the whole leg from the hip.
            Transform leg = new GameObject("Pierna " + side).transform; leg.SetParent(root, false); leg.localPosition = new Vector3(h * .60f, 1.45f, 0);
            var thigh = Box("Muslo", new Vector3(0, -.37f, 0), new Vector3(.63f, .75f, .68f), armor, leg, false); thigh.transform.localRotation = Quaternion.Euler(-12, 0, h * -8);
            Cylinder("Rodilla", new Vector3(0, -.75f, .13f), new Vector3(.52f, .35f, .52f), dark, leg).transform.localRotation = Quaternion.Euler(90, 0, 0);
            Box("Espinilla", new Vector3(0, -1.02f, .04f), new Vector3(.70f, .70f, .75f), armor, leg, false);
            Box("Placa de pierna", new Vector3(0, -1.0f, .47f), new Vector3(.56f, .45f, .12f), trim, leg, false);
            Box("Pie", new Vector3(0, -1.34f, .26f), new Vector3(.83f, .25f, 1.15f), dark, leg, false);
            Cylinder("Piston de rodilla", new Vector3(h * .34f, -.82f, -.25f), new Vector3(.12f, .40f, .12f), trim, leg);
            Box("Protector lateral", new Vector3(h * .34f, -.38f, 0f), new Vector3(.14f, .57f, .8f), trim, leg, false).transform.localRotation = Quaternion.Euler(0, 0, h * 12);
            for (int row = 0; row < 3; row++) Box("Suela mecanica", new Vector3(0, -1.43f, -.12f + row * .28f), new Vector3(.88f, .06f, .10f), armor, leg, false);
            Box("Hombrera", new Vector3(h * 1.24f, 2.96f, 0), new Vector3(.88f, .58f, 1.10f), trim, root, false);
            Cylinder("Articulacion hombro", new Vector3(h * 1.25f, 2.50f, 0), new Vector3(.57f, .32f, .57f), dark, root).transform.localRotation = Quaternion.Euler(0, 0, 90);
            Box("Brazo", new Vector3(h * 1.45f, 2.3f, .1f), new Vector3(.62f, .85f, .64f), armor, root, false);
            Box("Star Breaker 16 "+side, new Vector3(h*1.55f,2.25f,.70f),new Vector3(.95f,1.45f,.80f),dark,root,false);
            Box("Blindaje lanzador "+side,new Vector3(h*1.55f,3.02f,.70f),new Vector3(1.12f,.18f,1.05f),trim,root,false);
            Box("Blindaje inferior "+side,new Vector3(h*1.55f,1.50f,.70f),new Vector3(1.12f,.18f,1.05f),trim,root,false);
            Box("Carcasa lateral rack",new Vector3(h*2.08f,2.25f,.72f),new Vector3(.12f,1.40f,.92f),armor,root,false);
            for(int gridLine=0;gridLine<5;gridLine++)Box("Rejilla rack",new Vector3(h*2.16f,1.90f+gridLine*.16f,.72f),new Vector3(.035f,.065f,.56f),dark,root,false);
            // bolt % 2 gives an X offset of ±0.25 and bolt / 2, as integer division, gives a Z
            // offset of ±0.3, so the four bolts form a square on the pauldron.
            for(int bolt=0;bolt<4;bolt++)Shape(PrimitiveType.Sphere,"Perno hombrera",new Vector3(h*1.24f+(bolt%2-.5f)*.5f,3.27f,(bolt/2-.5f)*.6f),Vector3.one*.09f,dark,root,false);
            // Ocho tubos lanzamisiles por brazo, con su misil visible.
            for(int i=0;i<8;i++){
                // i % 2 picks a column at ±0.23 and i / 2 a row, so the eight tubes form a 2×4
                // grid at heights 1.73, 2.08, 2.43 and 2.78.
                float ox=h*1.55f+(i%2==0?-.23f:.23f);float oy=1.73f+(i/2)*.35f;
                Cylinder("Tubo misil "+side+" "+i,new Vector3(ox,oy,1.12f),new Vector3(.32f,.22f,.32f),dark,root,false).transform.localRotation=Quaternion.Euler(90,0,0);
                Shape(PrimitiveType.Sphere,"Misil visible "+side+" "+i,new Vector3(ox,oy,1.39f),new Vector3(.20f,.20f,.25f),trim,root,false);
            }
            // An empty marker in front of the launcher at z = 1.6, found by name in Start.
            Transform muzzle = new GameObject("Boca " + side).transform; muzzle.SetParent(root, false); muzzle.localPosition = new Vector3(h * 1.55f, 2.25f, 1.6f);
        }
    }

    public void ShowDeploymentOverview() { ShowEntryOverview(1f); }

    /// <summary>
    /// Eases the camera from a far overview toward a closer one as progress runs from 0 to 1,
    /// always looking at the map centre at ground height.
    /// </summary>
    public void ShowEntryOverview(float progress)
    {
        if (cameraRig == null) return;
        float groundY = BattleMapRuntime.Current != null ? BattleMapRuntime.Current.Ground(0f, 0f) : 0f;
        // progress is clamped and smoothed, so at 0.5 the eye is halfway between the two points:
        // (8, ground + 81, −112.5).
        float t = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(progress));
        Vector3 eye = Vector3.Lerp(new Vector3(16f, groundY + 90f, -125f), new Vector3(0f, groundY + 72f, -100f), t);
        Vector3 center = new Vector3(0f, groundY, 0f);
        cameraRig.orthographic = false;
        cameraRig.transform.SetPositionAndRotation(eye, Quaternion.LookRotation(center - eye, Vector3.up));
    }

    /// <summary>
    /// Adds the extra side-0 AI mech only once, detected by its object name.
    /// </summary>
    public void EnsureDedicatedAlly()
    {
        if (mode.Pilots.Exists(p => p.Mech.name == "Piloto IA dedicado")) return;
        Material enemyArmor = Mat(new Color(0.43f, 0.12f, 0.09f), 0.6f, 0.35f, false);
        // On side 0, index 4 maps to column 2, the centre of the spawn line at x = 0.
        CreateBattleBot(0, 4, enemyArmor).name = "Piloto IA dedicado";
    }

    /// <summary>
    /// Spawns an AI mech at z = −68 for side 0 or z = +68 for side 1, builds its body, turret
    /// pivot, health, loadout and bot brain, and registers it with the mode.
    /// </summary>
    GameObject CreateBattleBot(int side, int i, Material enemyArmor)
    {
        var pilot = new GameObject("Piloto IA");
        // On side 0, indices 0–4 map to columns 0, 1, 3, 4 and 2, so x is −28, −14, 14, 28 and 0;
        // side 1 uses the index as the column.
        int column = side == 0 ? (i == 4 ? 2 : (i < 2 ? i : i + 1)) : i;
        Vector3 spawn = new Vector3(-28 + column * 14, 0f, side == 0 ? -68 : 68);
        pilot.transform.position = spawn;
        // BuildRobot reads the armor field, so side 1 swaps it for the enemy colour and the shared
        // material is restored straight after.
        Material saved = armor; if (side == 1) armor = enemyArmor; BuildRobot(pilot.transform, true); armor = saved;
        var bodyController = pilot.AddComponent<CharacterController>();
        bodyController.height = 3.7f; bodyController.center = Vector3.up * 1.85f; bodyController.radius = .85f; bodyController.stepOffset = .35f;
        Transform turretPivot = new GameObject("Torso orientable").transform; turretPivot.SetParent(pilot.transform, false); turretPivot.localPosition = Vector3.up * 2.25f;
        // Same torso split as the player's: everything except the legs and waist moves under the
        // pivot, keeping world positions.
        List<Transform> parts = new List<Transform>(); foreach (Transform child in pilot.transform) if (child != turretPivot && !child.name.StartsWith("Pierna") && child.name != "Cintura") parts.Add(child);
        foreach (Transform child in parts) child.SetParent(turretPivot, true);
        foreach (Transform part in pilot.GetComponentsInChildren<Transform>()) part.gameObject.layer = 9;
        PracticeTarget health = pilot.AddComponent<PracticeTarget>();
        mode.AddPilot(health, side, "IA " + side + "-" + i, false, spawn);
        pilot.AddComponent<PlayerMechLoadout>().Initialize(turretPivot);
        // A second pass that includes inactive children, so objects added by the loadout also end
        // up on layer 9.
        foreach (Transform part in pilot.GetComponentsInChildren<Transform>(true)) part.gameObject.layer = 9;
        // Side 0 passes the index as is and side 1 passes 4 − i, so enemy indices 0–4 become 4–0.
        pilot.AddComponent<BeaconBot>().Setup(mode, side, side == 0 ? i : 4 - i, turretPivot, glow, trim, dark, tracer);
        return pilot;
    }

    /// <summary>
    /// Restores a full deployment: the loadout slot, magazines, cooldowns, aim facing the robot's
    /// heading at 8° down, a centred reticle and a locked cursor.
    /// </summary>
    public void ResetPlayerDeployment()
    {
        Loadout?.Select(PlayerHealth.Pilot.CurrentSlot);
        markedTarget = null;
        markLastSeen = -100f; turbo.Reset(); leftAmmo = rightAmmo = 8;
        leftBurst = rightBurst = false;
        leftReload = rightReload = 0f; leftReady = rightReady = 0f;
        shieldUntil = shieldReady = 0f;
        elevatedAimCamera = 0f;
        // Resets the sprint zoom to its walking value for the selected slot, or −1 when there is
        // no loadout.
        cameraTravelScale = MovementCameraZoom.WalkFor(Loadout != null ? Loadout.SelectedSlot : -1);
        aim = new Vector2(robot.eulerAngles.y, 8f);
        cameraYaw = aim.x;
        turret.rotation = Quaternion.Euler(0f, robot.eulerAngles.y, 0f);
        aimUV = new Vector2(.5f, .5f); controlsActive = true;
        GameInput.ResetInputAxes();
        for (int i = 0; i < 8; i++) { leftRounds[i].gameObject.SetActive(true); rightRounds[i].gameObject.SetActive(true); }
        Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false; UpdateCamera();
    }

    /// <summary>
    /// Turns the aim, camera and turret toward the confirmed facing; control and the cursor are
    /// taken only if the window has focus.
    /// </summary>
    public void AlignConfirmedDeployment(Quaternion facing)
    {
        float yaw = facing.eulerAngles.y;
        aim = new Vector2(yaw, 8f);
        cameraYaw = yaw;
        turret.rotation = Quaternion.Euler(0f, yaw, 0f);
        if (Application.isFocused)
        {
            controlsActive = true;
            GameInput.ResetInputAxes();
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }
        UpdateCamera();
    }

    /// <summary>
    /// Raises a team-coloured barrier 4 units in front of the mech's torso, or of its root when no
    /// torso pivot exists, and removes it after 7 s.
    /// </summary>
    public BarrierShield CreateBarrier(PracticeTarget mech)
    {
        var facing = mech.transform.Find("Torso orientable");
        // The Y component is zeroed before normalising, so the barrier stands upright even when
        // the torso is tilted.
        Vector3 fwd = facing != null ? facing.forward : mech.transform.forward; fwd.y = 0; fwd.Normalize();
        Vector3 pos = mech.transform.position + fwd * 4f;
        var shieldMat = new Material(Shader.Find("Standard"));
        shieldMat.color = mech.Team == 0 ? new Color(.04f, .8f, 1, .20f) : new Color(1, .12f, .08f, .20f);
        // Mode 3 with SrcAlpha/OneMinusSrcAlpha blending, ZWrite off, the alpha-blend keyword and
        // queue 3000 are the usual runtime settings for a transparent Standard material.
        shieldMat.SetFloat("_Mode", 3); shieldMat.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
        shieldMat.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha); shieldMat.SetInt("_ZWrite", 0); shieldMat.EnableKeyword("_ALPHABLEND_ON"); shieldMat.renderQueue = 3000;
        shieldMat.EnableKeyword("_EMISSION"); shieldMat.SetColor("_EmissionColor", new Color(shieldMat.color.r, shieldMat.color.g, shieldMat.color.b) * .6f);
        var barrier = Box("Barrera energetica", pos + Vector3.up * 2, new Vector3(6, 4, .2f), shieldMat);
        barrier.transform.rotation = Quaternion.LookRotation(fwd);
        var outline = barrier.AddComponent<LineRenderer>();
        outline.useWorldSpace = false; outline.sharedMaterial = tracer; outline.loop = true; outline.positionCount = 4;
        // The corners are at ±0.5 in local space, so the box's 6×4 scale stretches the loop to the
        // barrier's face.
        outline.SetPositions(new Vector3[] { new Vector3(-.5f, -.5f, 0), new Vector3(-.5f, .5f, 0), new Vector3(.5f, .5f, 0), new Vector3(.5f, -.5f, 0) });
        outline.startWidth = outline.endWidth = .025f;
        outline.startColor = outline.endColor = new Color(shieldMat.color.r, shieldMat.color.g, shieldMat.color.b, 1);
        barrier.layer = 10;
        var effect = barrier.AddComponent<BarrierShield>(); effect.Configure(mech.Team);
        // The material is destroyed 0.1 s after the barrier, so it is never freed while the
        // barrier is still drawn.
        Destroy(shieldMat, 7.1f); Destroy(barrier, 7); return effect;
    }

    /// <summary>Mensaje táctico breve. En una batalla de invitado la orden también se encola
    /// hacia el servidor y no se entrega localmente.</summary>
    void SendQuickOrder(int code, PracticeTarget marked = null, PracticeTarget ally = null)
    {
        // The queued order targets the ally when one is given and the marked enemy otherwise; the
        // local message is shown either way but runs only outside a guest battle.
        var chat = mode.GetComponent<HangarGeneralChat>();
        bool guestBattle = chat != null && chat.IsGuestBattle;
        if (guestBattle) chat.QueueBattleOrder(code, PlayerHealth, ally ?? marked);
        mode.QuickMessage(PlayerHealth.Pilot, code, marked, ally != null ? ally.Pilot : null,
            execute: !guestBattle);
    }

    /// <summary>
    /// Each frame runs, in order: menu gates, order keys, the fire-mode toggle, reload timers, aim,
    /// movement, the camera, and then either sending guest controls or local firing.
    /// </summary>
    void Update()
    {
        float dt = Time.unscaledDeltaTime;
        // Uses unscaled time, so frames slower than 0.1 s are logged even while the time scale is
        // changed.
        if (dt > 0.1f && mode != null && !mode.DedicatedSimulation)
            Debug.Log($"[LAG] {dt:F3}s | Frame={Time.frameCount} | Time={Time.unscaledTime:F1}");
        // While a menu blocks input, nothing below runs; reloads only compare against Time.time,
        // so they finish on the first frame after the menu closes.
        if (AudioSettingsMenu.BlocksCombatInput || BattleExitMenu.BlocksInput) return;
        if (mode == null || !mode.IsBattleActive || !PlayerHealth.IsAlive)
        {
            controlsActive = false; Cursor.lockState = CursorLockMode.None; Cursor.visible = true; return;
        }
        // A Death Angel that is returning home cannot move, and later code uses this flag to zero
        // travel and block jumps.
        bool returningHome = PlayerHealth.GetComponent<DeathAngelAbility>() is DeathAngelAbility homeAbility && homeAbility.Returning;

        // Órdenes rápidas 1–4.
        for (int orderKey = 0; orderKey < 4; orderKey++)
            if (GameInput.GetKeyDown(KeyCode.Alpha1 + orderKey)) SendQuickOrder(orderKey + 1, null, SelectedOrderAlly);
        // Modo de disparo: armas vinculadas o independientes; se recuerda para la próxima sesión.
        if (GameInput.GetKeyDown(KeyCode.V))
        {
            linked = !linked;
            PlayerPrefs.SetInt("Lanratix.Controls.LinkedWeapons", linked ? 1 : 0);
            PlayerPrefs.Save();
            Debug.Log("Modo de disparo: " + (linked ? "CONJUNTO" : "INDEPENDIENTE"));
        }
        // Reload runs before the control check, so empty magazines refill even while control is
        // released.
        Reload(ref leftAmmo, ref leftReload, leftRounds);
        Reload(ref rightAmmo, ref rightReload, rightRounds);
        if (!controlsActive)
        {
            // A click while control is released only takes control back and fires nothing;
            // ResetInputAxes clears that frame's axis input.
            if (GameInput.GetMouseButtonDown(0))
            {
                controlsActive = true; GameInput.ResetInputAxes();
                Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;
            }
            else
            {
                // Weapons are stepped with both triggers released, so reloads and ongoing effects
                // continue, and a Star Breaker burst already started keeps going through
                // AdvanceBurst.
                turbo.Step(Time.deltaTime, false, false);
                if (Loadout != null && Loadout.UsesSides) Loadout.Sides.Fire(false, false, AimRay());
                else if (Loadout != null && Loadout.UsesRocket) Loadout.Rocket.Fire(false, false, AimRay());
                else if (Loadout != null && Loadout.UsesStorm) Loadout.Storm.Fire(false, false, AimRay());
                else if (Loadout == null || !Loadout.IsOctopus) AdvanceBurst();
            }
        }
        else
        {
        float mouseX = GameInput.GetAxisRaw("Mouse X");
        float aimFactor = AudioSettingsMenu.AimSensitivity * (PlayerHealth.ChillRemaining > 0f ? 0.5f : 1f) *
            SpecterCurse.Torso(PlayerHealth);
        // Mouse Y is negated because a positive aim.y means looking down; yaw is scaled by 2.4 and
        // pitch by 1.8, and both are halved while chilled.
        Vector2 look = new Vector2(mouseX * 2.4f * aimFactor, -GameInput.GetAxisRaw("Mouse Y") * 1.8f * aimFactor);
        aim.x = Mathf.Repeat(aim.x + look.x, 360f); aim.y = Mathf.Clamp(aim.y + look.y, -20f, MaximumDownAim);
        aim.y = GroundAimLimit.ClampPitch(cameraRig.transform.position, robot.position, aim.x, aim.y, MaximumDownAim);
        if (Loadout != null && Loadout.UsesSides)
        {
            bool prismaLeft = GameInput.GetMouseButton(0);
            bool prismaRight = linked ? prismaLeft : GameInput.GetMouseButton(1);
            // While a Prisma weapon has a tracking point, the aim snaps to it: yaw from atan2(x,
            // z), pitch from the negated rise over horizontal distance, so a point 10 ahead and 10
            // below gives 45°.
            if (Loadout.Sides.PrismaTrackingPoint(cameraRig.transform.position, prismaLeft, prismaRight, out Vector3 prismaPoint))
            {
                Vector3 toPrisma = prismaPoint - cameraRig.transform.position;
                aim.x = Mathf.Repeat(Mathf.Atan2(toPrisma.x, toPrisma.z) * Mathf.Rad2Deg, 360f);
                aim.y = Mathf.Clamp(-Mathf.Atan2(toPrisma.y, new Vector2(toPrisma.x, toPrisma.z).magnitude) * Mathf.Rad2Deg, -20f, MaximumDownAim);
            }
        }
        // Fetched again every frame; a lock left over from a loadout without guided weapons is
        // cleared and disabled, which makes GuidedEquipped false.
        guidedLock = PlayerHealth.GetComponent<GemelasTargetLock>();
        if (guidedLock != null && Loadout != null && !Loadout.HasGuidedWeapons) { guidedLock.Clear(); guidedLock.enabled = false; }
        if (GuidedEquipped)
        {
            bool guidedLeft = GameInput.GetMouseButton(0);
            bool guidedRight = linked ? guidedLeft : GameInput.GetMouseButton(1);
            guidedLock.SetHeldFire(Loadout != null && Loadout.GuidedFireContinuing(guidedLeft, guidedRight));
            guidedLock.MouseMotion(look, Time.deltaTime);
            // Slot 0 tracks along the raised viewport ray; other guided loadouts track straight
            // along the aim angles from the camera.
            guidedLock.Track(Loadout != null && Loadout.SelectedSlot == 0
                ? RaisedAngelMouseRay() : new Ray(cameraRig.transform.position,
                    Quaternion.Euler(aim.y, aim.x, 0f) * Vector3.forward), Time.deltaTime);
            if (!AudioSettingsMenu.AutoTargets && GameInput.GetKeyDown(KeyCode.T))
                guidedLock.ToggleManual(new Ray(cameraRig.transform.position,
                    Quaternion.Euler(aim.y, aim.x, 0f) * Vector3.forward));
        }

        // Each axis is −1, 0 or 1 from the paired keys, and 0 when both are held.
        float steer = (GameInput.GetKey(KeyCode.D) ? 1f : 0f) - (GameInput.GetKey(KeyCode.A) ? 1f : 0f);
        float forward = (GameInput.GetKey(KeyCode.W) ? 1f : 0f) - (GameInput.GetKey(KeyCode.S) ? 1f : 0f);
        var authoritativeGuest = mode.GetComponent<HangarGeneralChat>();
        bool guestMovementOwner = authoritativeGuest != null && authoritativeGuest.IsGuestBattle;
        // In a guest battle travel comes straight from the aim yaw and the chassis isn't rotated
        // locally; otherwise ChassisDirection also turns the robot toward its heading.
        Vector3 travel = guestMovementOwner
            ? MechDrive.LateralTravel(aim.x, forward, steer)
            : ChassisDirection(forward, steer, Time.deltaTime);
        bool octopusHopAllowed = Loadout != null && Loadout.IsOctopus;
        // Travel is cut while returning home, stunned or in an Octopus dash, which also stops
        // turbo from counting as movement.
        if (returningHome || PlayerHealth.IsStunned || octopusHopAllowed && Loadout.Ability.Dashing) travel = Vector3.zero;
        bool sprint = GameInput.GetKey(KeyCode.LeftShift) || GameInput.GetKey(KeyCode.RightShift);
        turbo.Step(Time.deltaTime, sprint, travel.sqrMagnitude > .01f);
        Vector3 motion = travel * MechMovement.Speed(PlayerHealth, turbo.Boosting, octopusHopAllowed);
        // Only one movement path runs, chosen in order: Vertice, Volador, the jet-flight slots,
        // then plain falling motion; a guest battle runs none, because the server moves the mech.
        if (!guestMovementOwner && Loadout != null && Loadout.IsVertice)
            Loadout.Vertice.Move(controller, motion, !returningHome && !PlayerHealth.IsStunned &&
                GameInput.GetKeyDown(KeyCode.Space), Time.deltaTime);
        else if (!guestMovementOwner && Loadout?.IsVolador == true)
            Loadout.Volador.Step(controller, motion, forward > 0f,
                !returningHome && !PlayerHealth.IsStunned && GameInput.GetKeyDown(KeyCode.Space), Time.deltaTime);
        else if (!guestMovementOwner && Loadout != null && CometaFlight.Supports(Loadout.SelectedSlot))
        {
            var flight = PlayerHealth.GetComponent<CometaFlight>(); if (flight == null) flight = PlayerHealth.gameObject.AddComponent<CometaFlight>();
            // El Capitán sigue saltando mientras se mantiene el botón; el resto de
            // propulsores conserva la pulsación única.
            bool requestedJump = Loadout.SelectedSlot == 5 ? GameInput.GetKey(KeyCode.Space) :
                GameInput.GetKeyDown(KeyCode.Space);
            flight.Step(controller, motion,
                MechDrive.LateralTravel(aim.x, forward, steer) * PlayerHealth.SpeedFactor,
                !returningHome && !PlayerHealth.IsStunned && requestedJump, Time.deltaTime);
        }
        else if (!guestMovementOwner && (!octopusHopAllowed || !Loadout.Ability.Dashing)) MechFallMotion.Move(controller, motion, Time.deltaTime);
        // The phase advances by 9 rad/s, so a full stride takes about 0.7 s, and the two legs
        // swing ±20° in opposite directions.
        if (travel.sqrMagnitude > .01f) gait += Time.deltaTime * 9f;
        float swing = travel.sqrMagnitude > .01f ? Mathf.Sin(gait) * 20f : 0f;
        if (leftLeg != null) leftLeg.localRotation = Quaternion.Euler(swing, 0, 0);
        if (rightLeg != null) rightLeg.localRotation = Quaternion.Euler(-swing, 0, 0);
        // The camera updates before the aim ray is built, so the ray matches this frame's reticle.
        UpdateCamera();
        if (GameInput.GetKeyDown(KeyCode.Alpha5)) SendQuickOrder(5, markedTarget);
        if (GameInput.GetKeyDown(KeyCode.Alpha6)) SendQuickOrder(6, null, SelectedOrderAlly);
        Ray aimRay = WeaponAimRay();
        // Turns the turret and returns the world aim point, which guided abilities and guest
        // controls use as their target.
        Vector3 guidedTarget = OrientWeapons(aimRay);

        // Batalla de invitado: los controles se envían al servidor y no se simulan aquí.
        if (guestMovementOwner)
        {
            bool firingLeft = GameInput.GetMouseButton(0);
            authoritativeGuest.CaptureGuestControls(
                new Vector2(steer, forward), aimRay.direction, guidedTarget,
                firingLeft, linked ? firingLeft : GameInput.GetMouseButton(1),
                GameInput.GetKeyDown(KeyCode.Q), GameInput.GetKeyDown(KeyCode.E),
                GameInput.GetKeyDown(KeyCode.Space), GameInput.GetKey(KeyCode.Space), sprint);
            if (Loadout?.UsesSides == true && Loadout.Sides.HasGuided) authoritativeGuest.ProposeGuidedTarget(guidedLock?.MarkerTarget);
            if (Loadout?.UsesSides == true && Loadout.Sides.HasArco)
                authoritativeGuest.ProposeArcTarget(TargetOutline.PlayerFramedTarget);
            if (Loadout != null && Loadout.IsRelevo)
            {
                var relevo = Loadout.RepairDrones;
                relevo.Track(aimRay);
                if (GameInput.GetKeyDown(KeyCode.Space) && relevo.Locked) authoritativeGuest.ProposeRepairTarget(relevo.Target);
            }
            return;
        }

        if (Loadout != null && Loadout.IsVolador) Loadout.Volador.SyncAim();
        if (Loadout != null && Loadout.IsRelevo)
        {
            PlayerHealth.GetComponentInChildren<RelevoVisualRig>()?.SetUpperAim(aimRay.direction);
            Loadout.RepairDrones.Track(aimRay);
            Loadout.RepairDrones.ProcessLaunchInputs();
        }
        PlayerHealth.GetComponent<VigiaSpecter>()?.Track(aimRay, Time.deltaTime);
        // Q and E request a manual reload for the left and right side through the loadout.
        if (GameInput.GetKeyDown(KeyCode.Q)) ManualReload(0);
        if (GameInput.GetKeyDown(KeyCode.E)) ManualReload(1);
        bool leftHeld = GameInput.GetMouseButton(0), rightHeld = linked ? leftHeld : GameInput.GetMouseButton(1);
        if (Loadout != null && Loadout.IsAracnido)
        {
            Loadout.SpiderArms.Fire(leftHeld, rightHeld, aimRay);
            if (GameInput.GetKeyDown(KeyCode.R)) { ManualReload(0); ManualReload(1); }
            if (GameInput.GetKeyDown(KeyCode.Space)) { Loadout.Web.Activate(); return; }
        }
        else if (Loadout != null && (Loadout.IsRelevo || Loadout.IsVertice || Loadout.IsVolador || Loadout.UsesSides || Loadout.UsesStorm || Loadout.UsesRocket))
        {
            if (Loadout.UsesSides) Loadout.Sides.Fire(leftHeld, rightHeld, aimRay);
            else if (Loadout.UsesRocket) Loadout.Rocket.Fire(leftHeld, rightHeld, aimRay);
            else if (Loadout.UsesStorm) Loadout.Storm.Fire(leftHeld, rightHeld, aimRay);
            if (Loadout.IsRelevo || Loadout.IsVertice || Loadout.IsVolador || CometaFlight.Supports(Loadout.SelectedSlot)) { }
            else if (Loadout.IsStarter) { if (GameInput.GetKeyDown(KeyCode.Space)) Loadout.StarterAbility.Activate(); return; }
            else if (Loadout.IsTesla) { Loadout.Healing.Track(aimRay); if (GameInput.GetKeyDown(KeyCode.Space)) Loadout.Healing.Activate(); return; }
            else if (Loadout.IsGuardian) { if (GameInput.GetKeyDown(KeyCode.Space)) Loadout.GuardianAbility.Activate(guidedTarget); return; }
            else if (octopusHopAllowed) { if (GameInput.GetKeyDown(KeyCode.Space)) Loadout.Ability.Activate(guidedTarget); return; }
            else if (GameInput.GetKeyDown(KeyCode.Space)) { PlayerHealth.GetComponent<DeathAngelAbility>()?.Activate(); return; }
        }
        else if (Loadout != null && Loadout.IsTesla)
        {
            Loadout.Healing.Track(aimRay);
            if (Loadout.TeslaGemelas) Loadout.Gemelas.Fire(leftHeld, rightHeld, aimRay);
            else Loadout.Disruptor.Fire(leftHeld, rightHeld);
            if (GameInput.GetKeyDown(KeyCode.Space)) Loadout.Healing.Activate();
        }
        else if (Loadout != null && Loadout.IsGuardian)
        {
            Loadout.Gemelas.Fire(leftHeld, rightHeld, aimRay);
            if (GameInput.GetKeyDown(KeyCode.Space)) Loadout.GuardianAbility.Activate(guidedTarget);
        }
        else if (octopusHopAllowed)
        {
            Loadout.Weapons.Fire(leftHeld, rightHeld, aimRay);
            if (GameInput.GetKeyDown(KeyCode.Space)) Loadout.Ability.Activate(guidedTarget);
        }
        else
        {
            if (PlayerHealth.IsStunned) return;
            if (leftHeld && leftAmmo > 0 && !leftBurst) leftBurst = true;
            if (rightHeld && rightAmmo > 0 && !rightBurst) rightBurst = true;
            if (leftBurst && Time.time >= leftReady)
            {
                Launch(true); leftReady = Time.time + 0.32f; leftAmmo--;
                if (leftAmmo == 0) { leftBurst = false; leftReload = Time.time + 11f; }
            }
            if (rightBurst && Time.time >= rightReady)
            {
                Launch(false); rightReady = Time.time + 0.32f; rightAmmo--;
                if (rightAmmo == 0) { rightBurst = false; rightReload = Time.time + 11f; }
            }
            // A Death Angel ability takes Space first; without one, Space raises a barrier with a
            // 7 s life and a 16 s cooldown.
            if (GameInput.GetKeyDown(KeyCode.Space) && !PlayerHealth.IsStunned && PlayerHealth.GetComponent<DeathAngelAbility>() is DeathAngelAbility angelAbility) { angelAbility.Activate(); return; }
            if (GameInput.GetKeyDown(KeyCode.Space) && Time.time >= shieldReady)
            {
                playerBarrier = CreateBarrier(PlayerHealth); shieldUntil = Time.time + 7; shieldReady = Time.time + 16;
            }
        }
        }
    }

    /// <summary>
    /// Devuelve la dirección del chasis y orienta el cuerpo hacia el rumbo de avance.
    /// Aturdido, regresando a casa o durante la embestida del Octopus, la dirección es cero.
    /// </summary>
    internal Vector3 ChassisDirection(float throttle, float lateral, float delta)
    {
        // Stunned always yields zero: the stunned non-returning case exits here and the returning
        // case exits on the next check.
        if (PlayerHealth.IsStunned)
        {
            if (!(PlayerHealth.GetComponent<DeathAngelAbility>() is DeathAngelAbility homeAbility && homeAbility.Returning)) return Vector3.zero;
        }
        if (PlayerHealth.GetComponent<DeathAngelAbility>() is DeathAngelAbility returning && returning.Returning) return Vector3.zero;
        if (Loadout != null && Loadout.IsOctopus && Loadout.Ability.Dashing) return Vector3.zero;
        Vector3 travel = MechDrive.LateralTravel(aim.x, throttle, lateral);
        // The chassis turns only when there is input, going from its current yaw toward the travel
        // heading at a rate scaled by SpeedFactor.
        if (travel.sqrMagnitude > 0.0001f)
        {
            float heading = MechDrive.TravelHeading(travel, throttle);
            float orientedHeading = MechDrive.MouseHeading(robot.eulerAngles.y, heading, delta, PlayerHealth.SpeedFactor);
            robot.rotation = Quaternion.Euler(0f, orientedHeading, 0f);
        }
        return travel;
    }

    /// <summary>
    /// Returns the server's state for the local mech during a guest battle and null otherwise; the
    /// HUD falls back to local values on null.
    /// </summary>
    HangarGeneralChat.BattleMechState AuthoritativeHudState()
    {
        var chat = mode?.GetComponent<HangarGeneralChat>();
        if (chat == null || !chat.IsGuestBattle) return null;
        return chat.LocalAuthoritativeState;
    }

    /// <summary>
    /// Unguided weapons and slot 0 aim along the reticle ray; the guided families aim straight
    /// along the raw aim angles from the camera.
    /// </summary>
    Ray WeaponAimRay()
    {
        if (Loadout != null && (Loadout.SelectedSlot == 0 || !Loadout.HasGuidedWeapons)) return AimRay();
        if (Loadout == null || !(Loadout.IsAracnido || Loadout.IsGuardian || Loadout.TeslaGemelas ||
            Loadout.IsOctopus || Loadout.UsesSides && Loadout.Sides.HasGuided)) return AimRay();
        return new Ray(cameraRig.transform.position, Quaternion.Euler(aim.y, aim.x, 0f) * Vector3.forward);
    }

    /// <summary>
    /// Ángel elevado: proyecta la dirección del ratón al viewport, la eleva con
    /// AngelAimViewport y devuelve el rayo desde ese punto.
    /// </summary>
    UnityEngine.Ray RaisedAngelMouseRay()
    {
        Vector3 mouse = Quaternion.Euler(aim.y, aim.x, 0f) * Vector3.forward;
        // A point 100 units along the aim is projected into the viewport and clamped to the same
        // 0.08–0.92 margin the reticle uses.
        Vector3 mouseViewport = cameraRig.WorldToViewportPoint(cameraRig.transform.position + mouse * 100f);
        Vector2 protectedViewport = AngelAimViewport.Raise(new Vector2(
            Mathf.Clamp(mouseViewport.x, 0.08f, 0.92f), Mathf.Clamp(mouseViewport.y, 0.08f, 0.92f)));
        return cameraRig.ViewportPointToRay(new Vector3(protectedViewport.x, protectedViewport.y, 0f));
    }

    /// <summary>
    /// With guided weapons the turret follows the ray direction; otherwise it points from the
    /// turret to the world point the ray picks, limited by MaximumDownAim.
    /// </summary>
    Vector3 OrientWeapons(Ray ray)
    {
        Vector3 guidedTarget = CombatAim.Point(ray, PlayerHealth.Team);
        Vector3 aimPoint = GuidedEquipped ? ray.direction : guidedTarget - turret.position;
        if (aimPoint.sqrMagnitude > 0.001f) // Yaw of body is not affected; the firing mechanism follows the reticle.
            turret.rotation = Quaternion.LookRotation(MechDrive.Aim(aimPoint, MaximumDownAim));
        return guidedTarget;
    }
    /// <summary>
    /// Depends on aimUV from the latest UpdateCamera, so it is one step behind if read before the
    /// camera updates.
    /// </summary>
    Ray AimRay() { return cameraRig.ViewportPointToRay(new Vector3(aimUV.x, aimUV.y, 0)); }

    /// <summary>
    /// Losing focus releases control and the cursor; the next click in the arena takes control
    /// back.
    /// </summary>
    void OnApplicationFocus(bool focused)
    {
        ClientFocusDiagnostics.Report("foco", focused);
        if (focused) return;
        controlsActive = false; Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
    }

    void OnApplicationPause(bool paused) { ClientFocusDiagnostics.Report("pausa", paused); }
    /// <summary>
    /// Continues bursts already started, with the same timing as the firing loop in Update, but
    /// never starts a new one.
    /// </summary>
    void AdvanceBurst()
    {
        if (leftBurst && Time.time >= leftReady) { Launch(true); leftReady = Time.time + .32f; leftAmmo--; if (leftAmmo == 0) { leftBurst = false; leftReload = Time.time + 11f; } }
        if (rightBurst && Time.time >= rightReady) { Launch(false); rightReady = Time.time + .32f; rightAmmo--; if (rightAmmo == 0) { rightBurst = false; rightReload = Time.time + 11f; } }
    }
    /// <summary>
    /// Only sides 0 and 1 are accepted, and not while dead or stunned; the loadout decides whether
    /// the reload happens.
    /// </summary>
    public bool ManualReload(int side)
    {
        if (side < 0 || side > 1 || PlayerHealth == null || !PlayerHealth.IsAlive || PlayerHealth.IsStunned) return false;
        return Loadout != null && Loadout.ManualReload(side);
    }

    /// <summary>
    /// Empties both Star Breaker magazines, hides their missiles and delays firing by 11 s; Reload
    /// then refills them once that time passes, and the barrier cooldown restarts at 16 s.
    /// </summary>
    public void ApplyPlayerEMP()
    {
        Loadout?.Sides?.EMP();
        Loadout?.Storm?.EMP();
        Loadout?.Rocket?.EMP();
        rightAmmo = leftAmmo = 0; leftBurst = rightBurst = false;
        leftReload = rightReload = leftReady = rightReady = Time.time + 11f;
        foreach (Transform t in leftRounds) if (t != null) t.gameObject.SetActive(false);
        foreach (Transform t in rightRounds) if (t != null) t.gameObject.SetActive(false);
        shieldUntil = 0f; shieldReady = Time.time + 16f;
    }
    /// <summary>
    /// Refills a side to eight only when it is empty and its reload time has passed; resetting
    /// until to 0 marks that no reload is pending.
    /// </summary>
    void Reload(ref int ammo, ref float until, Transform[] rounds)
    {
        if (ammo == 0 && Time.time >= until)
        {
            ammo = 8; until = 0f; foreach (var t in rounds) if (t != null) t.gameObject.SetActive(true);
        }
    }
    /// <summary>
    /// Ranges from 45° with the elevated camera at 0 to 70° at 1; a blend of 0.4 allows 55°.
    /// </summary>
    public float MaximumDownAim => 45f + 25f * elevatedAimCamera;
    float cameraTravelScale = 0.6561f;
    /// <summary>
    /// Places the third-person camera by building a target orbit from loadout dimensions and sprint
    /// zoom, easing it upward for high aim, then shortening it against ceilings and obstacles,
    /// before projecting the aim to the reticle and refreshing the aimed and marked targets.
    /// </summary>
    void UpdateCamera()
    {
        float ground = PlayerHealth.Pilot != null ? PlayerHealth.Pilot.Spawn.y : 0f;
        // This is the horizontal half field of view: at a 62° vertical FOV and 16:9, atan(tan 31°
        // × 1.778) ≈ 46.9°, and 0.55 of that exceeds 18, so the follow limit is 18°.
        float visualAspect = UnityEngine.Mathf.Atan(
            UnityEngine.Mathf.Tan(cameraRig.fieldOfView * 0.5f * UnityEngine.Mathf.Deg2Rad) * cameraRig.aspect) *
            UnityEngine.Mathf.Rad2Deg;
        // Slot 6 locks the camera yaw to the aim; other slots let it trail the aim within the
        // limit above.
        cameraYaw = Loadout != null && Loadout.SelectedSlot == 6 ? aim.x :
            TorsoCameraFollow.Step(cameraYaw, aim.x, Time.deltaTime,
                UnityEngine.Mathf.Min(18f, visualAspect * 0.55f));
        Quaternion aimYaw = Quaternion.Euler(0f, cameraYaw, 0f);
        // Guardian and Tesla sit higher and further back: with a 3.7 controller the height is 4.1
        // and the tail 9.4; later checks for Starter, Aracnido, slot 0 and Octopus override these
        // values.
        bool tallPilot = Loadout != null && (Loadout.IsGuardian || Loadout.IsTesla);
        float height = tallPilot ? controller.height + 0.4f : 4.7f;
        float tailLength = tallPilot ? controller.height * 2 + 2 : 4.8f;
        if (Loadout != null && Loadout.IsStarter)
        {
            height = controller.height + 0.4f;
            tailLength = controller.height * 2f + 2f;
        }
        if (Loadout != null && Loadout.IsAracnido) tailLength = 11f;
        if (Loadout != null && Loadout.SelectedSlot == 0) { height = 2.805f; tailLength = 11.75f; }
        if (Loadout != null && Loadout.IsOctopus) { height = 2.55f; tailLength = 8.5f; }
        height *= MovementCameraZoom.HeightFor(Loadout != null ? Loadout.SelectedSlot : -1);
        var hudSnap = AuthoritativeHudState();
        // Sprint zoom follows the server's boosting flag when the snapshot carries one, and local
        // turbo otherwise.
        bool sprintCamera = hudSnap != null && hudSnap.hasSprintState ? hudSnap.sprintBoosting : turbo.Boosting;
        cameraTravelScale = MovementCameraZoom.Step(cameraTravelScale,
            sprintCamera && !PlayerHealth.IsStunned, Time.deltaTime,
            Loadout != null ? Loadout.SelectedSlot : -1);
        tailLength *= cameraTravelScale;
        bool pilotFlying = Loadout != null && Loadout.SelectedSlot == 5 &&
            robot.GetComponent<CometaFlight>() is CometaFlight cometa && cometa.Airborne;
        // 1 − exp(−6·dt) makes the easing independent of frame rate: about 0.095 per frame at 60
        // fps; at full blend the tail is 18% longer.
        pioneroFlightCamera = Mathf.Lerp(pioneroFlightCamera, pilotFlying ? 1f : 0f,
            1f - Mathf.Exp(-6f * Time.deltaTime));
        tailLength *= 1f + 0.18f * pioneroFlightCamera;
        float basePitch = Loadout != null && Loadout.IsAracnido ? 4 : 8;
        Vector3 focus = robot.position + Vector3.up * height + Quaternion.Euler(basePitch, cameraYaw, 0f) * Vector3.back * tailLength + aimYaw * Vector3.right * .25f;

        // La mira alta eleva la cámara de forma gradual.
        float elevated = AdaptiveCombatCamera.Desired(robot.position, focus, robot.eulerAngles.y, aim,
            controller.height, controller.radius, ground, SelectedEnemy);
        // Eased at rate 7 with the same frame-rate-independent form, so the camera rises gradually
        // rather than snapping.
        elevatedAimCamera = Mathf.Lerp(elevatedAimCamera, elevated, 1f - Mathf.Exp(-7f * Time.deltaTime));
        // Orbit pitch blends from the base pitch toward the aim pitch, clamped between base and
        // 50; with a base of 8, an aim of 30 and a blend of 0.5 it is 19°.
        Quaternion orbit = Quaternion.Euler(Mathf.Lerp(basePitch, Mathf.Clamp(aim.y, basePitch, 50f),
            elevatedAimCamera), cameraYaw, 0f);
        // High aim lifts the focus by up to 2.8 units, and a landing offset from MechFallMotion
        // lowers it.
        Vector3 adaptiveFocus = robot.position + Vector3.up * (height + 2.8f * elevatedAimCamera -
            (robot.GetComponent<MechFallMotion>()?.LandingOffset ?? 0f));
        Vector3 tail = orbit * Vector3.back * (tailLength + 1.2f * elevatedAimCamera) + aimYaw * Vector3.right * .25f;
        adaptiveFocus.y += AdaptiveCombatCamera.ExtraLift(robot.position, adaptiveFocus + tail, aim.x, aim.y,
            controller.height, controller.radius) * elevatedAimCamera;
        // Un techo, escalera o refuerzo sobre el robot no puede ponerle la vista dentro.
        Vector3 focal = robot.position + Vector3.up * (controller.height + .15f);
        float ceiling = adaptiveFocus.y - focal.y;
        if (ceiling > 0 && Physics.SphereCast(focal, .25f, Vector3.up, out RaycastHit above, ceiling, 1,
            QueryTriggerInteraction.Ignore)) adaptiveFocus.y = focal.y + Mathf.Max(0, above.distance - .1f);

        // Un SphereCast acorta la cola para que la cámara no quede dentro de un obstáculo.
        float desiredDistance = tail.magnitude;
        Vector3 direction = tail.normalized;
        // Cast from the focus outward; the camera stops 0.25 short of the hit and never closer
        // than 0.35.
        if (Physics.SphereCast(adaptiveFocus, .25f, direction, out RaycastHit impact, desiredDistance, 1))
            desiredDistance = Mathf.Max(.35f, impact.distance - .25f);
        cameraRig.transform.SetPositionAndRotation(adaptiveFocus + direction * desiredDistance, orbit);

        // The pitch is clamped again from the final camera position, since the move can change how
        // much ground is in view.
        aim.y = GroundAimLimit.ClampPitch(cameraRig.transform.position, robot.position,
            aim.x, aim.y, MaximumDownAim);
        Vector2 randomInterference = PlayerHealth.AimInterference;
        // Interference offsets the aim angles before projection, so the reticle drifts while the
        // stored aim stays put.
        Vector3 visualLook =	 Quaternion.Euler(GroundAimLimit.ClampPitch(cameraRig.transform.position,
            robot.position, aim.x + randomInterference.x, aim.y + randomInterference.y,
            MaximumDownAim), aim.x + randomInterference.x, 0f) *
            Vector3.forward;
        Vector3 screen = cameraRig.WorldToViewportPoint(cameraRig.transform.position + visualLook * 100);
        aimUV = new Vector2(Mathf.Clamp(screen.x, .08f, .92f), Mathf.Clamp(screen.y, .08f, .92f));
        if (Loadout != null && Loadout.SelectedSlot == 0) aimUV = AngelAimViewport.Raise(aimUV);
        // A further viewport shift of 0.006 per unit of interference is added after the clamp.
        aimUV += PlayerHealth.AimInterference * .006f;
        Ray ray = AimRay(); aimedTarget = null; aimedDistance = 0;
        // WorldMask skips layer 8, so the 160-unit ray passes through the player's own mech to
        // find what is beyond it.
        if (Physics.Raycast(ray, out RaycastHit hit, 160, WorldMask))
        {
            aimedTarget = hit.collider.GetComponentInParent<PracticeTarget>(); aimedDistance = hit.distance;
        }
        // Targets the radar says are hidden from the player's team are not reported as aimed.
        if (aimedTarget != null && !StarterMechAbility.RadarVisible(PlayerHealth.Team, aimedTarget))
            aimedTarget = null;
        // A fresh mark replaces the current one; an Arco weapon keeps a visible selection alive;
        // otherwise the mark is dropped once unmarkable, hidden, drifted from the ray or unseen
        // for over 1.2 s.
        PracticeTarget lockedTarget = CombatAim.Mark(ray, PlayerHealth.Team, markedTarget, PlayerHealth);
        if (lockedTarget != null)
        {
            markedTarget = lockedTarget; markLastSeen = Time.time;
        }
        else if (Loadout != null && Loadout.UsesSides && Loadout.Sides.HasArco &&
            ArcoAimAssist.CanKeepSelection(PlayerHealth, markedTarget, ray.direction) &&
            TargetVisibility.HasVisiblePoint(cameraRig.transform.position, markedTarget, PlayerHealth))
        {
            markLastSeen = Time.time;
        }
        else if (!CombatAim.CanMark(markedTarget, PlayerHealth.Team) ||
            !TargetVisibility.HasVisiblePoint(cameraRig.transform.position, markedTarget,
            PlayerHealth) ||
            Time.time - markLastSeen > 1.2f || !CombatAim.NearMark(ray, markedTarget, PlayerHealth.Team))
            markedTarget = null;
    }
    /// <summary>
    /// Called before the ammo decrement, so index = 8 − ammo: with 8 rounds it hides sphere 0 and
    /// with 1 left sphere 7.
    /// </summary>
    void Launch(bool left)
    {
        int index = 8 - (left ? leftAmmo : rightAmmo); Transform source = (left ? leftRounds : rightRounds)[index];
        Vector3 origin = source.position + turret.forward * .38f;
        source.gameObject.SetActive(false);
        Vector3 direction = (CombatAim.Point(AimRay(), PlayerHealth.Team) - origin).normalized;
        // If the aim point coincides with the origin, normalising gives a zero vector, so the
        // missile flies along the turret's forward.
        if (direction.sqrMagnitude < .001f) direction = turret.forward;
        StormMissile.Launch(origin, direction, turret.forward, glow, trim, dark, tracer, OnMissileHit, 0, robot);
        shots++;
        Debug.Log("Star Breaker: misil " + shots + " lanzador " + (left ? "izquierdo" : "derecho"));
    }
    /// <summary>
    /// Counts hits and tints the reticle for 0.35 s whenever a missile reports at least one.
    /// </summary>
    void OnMissileHit(int count) { hits += count; if (count > 0) hitUntil = Time.time + .35f; }
    /// <summary>
    /// WorldMask is every layer except 8, the player's own mech.
    /// </summary>
    float leftReload, rightReload; Material armor, trim, dark, glow, foliage, bark, stone, ground, tracer; const int WorldMask = ~(1 << 8);
    /// <summary>
    /// Draws the sprint meter, then exactly one ability panel: the first loadout check that matches
    /// draws and returns, and the barrier panel is the fallback.
    /// </summary>
    public void DrawBarrierHUD(float w,float h)
    {
        if(!PlayerHealth.IsAlive)return;
        // En batalla de invitado la barra de sprint refleja el estado autoritativo.
        var hudSnap=AuthoritativeHudState();
        bool sprintState=hudSnap!=null&&hudSnap.hasSprintState;
        // The sprint meter uses the server snapshot when it carries sprint state, and local turbo
        // otherwise.
        CombatHUD.Ability(new Rect(38,h-112,76,76),sprintState?hudSnap.turboFraction:turbo.Fraction,
            CombatHUD.Cyan,5,"","SHIFT",sprintState?hudSnap.sprintBoosting:turbo.Boosting);
        Rect r=CombatHUD.AbilityRect(w,h);var angel=PlayerHealth.GetComponent<DeathAngelAbility>();
        OctopusAbility rock=Loadout!=null&&Loadout.IsOctopus?Loadout.Ability:null;
        if(Loadout!=null&&Loadout.IsRelevo)
        {
            var relevo=Loadout.RepairDrones;
            var hudState=AuthoritativeHudState();
            bool relevoReady=hudState!=null?hudState.relevoReady:relevo.Ready;
            float relevoCooldown=hudState!=null?hudState.relevoCooldown:relevo.CooldownRemaining;
            MechAbilityArtworkHUD.DrawRelevo(r,hudState!=null?hudState.relevoCharges:relevo.Charges,
                relevoReady,relevoCooldown);
            return;
        }
        if(Loadout!=null&&Loadout.IsAracnido){Loadout.Web.DrawHUD(r);return;}
        if(Loadout!=null&&Loadout.IsVolador)
        {
            var volador=Loadout.Volador;var flightState=AuthoritativeHudState()?.flight;
            CombatHUD.FlightAbility(r,flightState!=null?flightState.fill:volador.Fill,
                (flightState!=null?flightState.status:null)??volador.Status,
                flightState!=null?flightState.airborne:volador.Airborne);return;
        }
        if(Loadout!=null&&Loadout.IsVertice)
        {
            var state=AuthoritativeHudState();var v=Loadout.Vertice;
            CombatHUD.VerticeFlight(r,state!=null?state.verticeFlying:v.FlightCommanded,
                state!=null?state.verticeLanding:v.Landing,
                state!=null?Mathf.Max(0f,state.verticeRecharge-(mode.GetComponent<HangarGeneralChat>()?.LocalStateAge??0f)):v.RechargeRemaining,
                state!=null?state.verticeShield:v.ShieldActive,state!=null?state.verticeShieldCharge:v.ShieldCharge);return;
        }
        if(Loadout!=null&&CometaFlight.Supports(Loadout.SelectedSlot))
        {
            var flight=PlayerHealth.GetComponent<CometaFlight>();float remaining=flight!=null?flight.Remaining:0f;
            bool isCaptain=Loadout.SelectedSlot==5;int cometaHotkey=isCaptain?10:6;
            bool flying=flight!=null&&(isCaptain?flight.Thrusting:flight.Airborne);
            if(isCaptain)
            {
                MechAbilityArtworkHUD.DrawPionero(r,flying,flight!=null?flight.Fill:1f,remaining);
                return;
            }
            string cometaStatus=isCaptain&&!flying&&flight!=null?flight.Airborne?"ATERRIZAJE":
                remaining>0?"RECARGA":null:null;
            CombatHUD.Ability(r,flight!=null?flight.Fill:1f,CombatHUD.Cyan,cometaHotkey,remaining>0?Mathf.CeilToInt(remaining).ToString():"","ESPACIO",
                flying,stateOverride:cometaStatus);return;
        }
        if(Loadout!=null&&Loadout.IsStarter)
        {
            var starter=Loadout.StarterAbility;
            var state=AuthoritativeHudState();
            bool active=state!=null?state.starterAbilityActive:starter.Active;
            bool ready=state!=null?state.starterAbilityReady:starter.Ready;
            float activeRemaining=state!=null?state.starterActiveRemaining:starter.ActiveRemaining;
            float cooldownRemaining=state!=null?state.starterCooldownRemaining:starter.CooldownRemaining;
            // Slot 7 gets its own artwork, with both timers aged like the other snapshot values.
            if(Loadout.SelectedSlot==7)
            {
                float age=state!=null?mode.GetComponent<HangarGeneralChat>()?.LocalStateAge??0f:0f;
                MechAbilityArtworkHUD.DrawDepredador(r,active,Mathf.Max(0f,activeRemaining-age),Mathf.Max(0f,cooldownRemaining-age));
                return;
            }
            float value=activeRemaining>0?activeRemaining:cooldownRemaining;
            // The ring is full when active or ready, else 1 − remaining/recharge: 6 s of a 20 s
            // recharge fills 0.7; the divisor is never below 0.01.
            CombatHUD.Ability(r,active||ready?1f:1f-Mathf.Clamp01(value/Mathf.Max(.01f,starter.Recharge)),
                Loadout.SelectedSlot==6?VigiaSpecter.Violet:CombatHUD.Cyan,
                Loadout.SelectedSlot==6?8:6,ready?"":Mathf.CeilToInt(value).ToString(),"ESPACIO",active);return;
            }

        if(Loadout!=null&&Loadout.IsTesla)
        {
            var heal=Loadout.Healing;
            CombatHUD.TeslaAbility(r,heal.ActiveRemaining,heal.CooldownRemaining,heal.Ready);
            return;
        }

        if(Loadout!=null&&Loadout.IsGuardian)
        {
            var shield=Loadout.GuardianAbility;
            CombatHUD.GuardianAbility(r,shield.ActiveRemaining,shield.CooldownRemaining,shield.Ready);
            return;
        }

        if(rock!=null)
        {
            bool guestPresentation=mode.GetComponent<HangarGeneralChat>() is HangarGeneralChat chat && chat.IsGuestBattle;
            var state=guestPresentation?AuthoritativeHudState():null;
            // In a guest battle the rock panel waits for a snapshot and draws nothing until one
            // arrives.
            if(guestPresentation&&state==null)return;
            float age=state!=null?mode.GetComponent<HangarGeneralChat>()?.LocalStateAge??0f:0f;
            MechAbilityArtworkHUD.DrawRock(r,state!=null?state.rockDashing:rock.Dashing,state!=null?state.rockTravelled:rock.Travelled,Mathf.Max(0f,(state!=null?state.rockRain:rock.RainRemaining)-age),Mathf.Max(0f,(state!=null?state.rockCooldown:rock.CooldownRemaining)-age));return;
        }
        if(angel != null && angel.enabled)
        {
            var state=AuthoritativeHudState();
            // El último estado autoritativo envejece localmente con la edad del snapshot.
            bool active=state!=null?state.angelAbilityActive:angel.Active;
            float age=state!=null?mode.GetComponent<HangarGeneralChat>()?.LocalStateAge??0f:0f;
            float activeRemaining=Mathf.Max(0f,(state!=null?state.angelActiveRemaining:angel.ActiveRemaining)-age);
            float cooldownRemaining=Mathf.Max(0f,(state!=null?state.angelCooldownRemaining:angel.CooldownRemaining)-age);
            SpecterAbilityHUD.Draw(r,active,activeRemaining,cooldownRemaining);
            return;
        }
        bool abilityReady=rock!=null?rock.Ready:angel != null ? angel.Ready : Time.time>=shieldReady;
        float rem=rock!=null?rock.CooldownRemaining:angel!=null?angel.CooldownRemaining:Mathf.Max(0,shieldReady-Time.time);
        // Fallback barrier panel: 4 s left on the 16 s cooldown gives a fill of 0.75 and the label
        // "4".
        float fill=abilityReady?1:Mathf.Clamp01(1-rem/(rock!=null?12 : angel!=null?15 : 16));
        string letter=abilityReady?"":Mathf.CeilToInt(rem).ToString(); bool action=false;
        if(rock!=null&&rock.Dashing){letter=Mathf.RoundToInt(30-rock.Travelled)+"m";fill=1-rock.Travelled/30;action=true;}
        else if(angel!=null&&angel.enabled&&angel.Returning){letter=angel.ReturnRemaining.ToString("0.0");fill=angel.ReturnRemaining/2;action=true;}
        else if(angel!=null&&angel.enabled&&angel.Active){letter=Mathf.CeilToInt(angel.ActiveRemaining).ToString();fill=angel.ActiveRemaining/15;action=true;}
        CombatHUD.Ability(r,fill,CombatHUD.Cyan,rock!=null?7:6,letter,"ESPACIO",action);
        if(rock!=null&&rock.ParalysisRemaining>0)CombatHUD.Text(new Rect(w-215,h-240,210,19),
            "PARÁLISIS · "+rock.ParalysisRemaining.ToString("0.0")+" s",10,CombatHUD.Cyan,UnityEngine.TextAnchor.MiddleCenter);
    }

    /// <summary>
    /// Draws the HUD on a virtual 1100×650 canvas scaled to fit, covering the minimap, both weapon
    /// panels, the fire-mode label, the reticles and distance readouts.
    /// </summary>
    void OnGUI()
    {
        if (mode == null || !mode.IsBattleActive || !PlayerHealth.IsAlive) return;
        // Styles are built lazily because GUI.skin can only be read inside OnGUI.
        if (titleStyle == null)
        {
            titleStyle = new GUIStyle(GUI.skin.label) { fontSize = 21, fontStyle = FontStyle.Bold };
            titleStyle.normal.textColor = Color.white;
            labelStyle = new GUIStyle(GUI.skin.label) { fontSize = 15 };
            labelStyle.normal.textColor = Color.white;
            smallStyle = new GUIStyle(labelStyle) { fontSize = 13 };
        }
        // Una sola escala del GUI virtual para todas las resoluciones.
        float unit = Mathf.Min(Screen.width / 1100f, Screen.height / 650f);
        GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, Vector3.one * unit);
        float w = Screen.width / unit, h = Screen.height / unit;
        const float miniSize = 190f, miniGap = 20f, miniY = 20f;
        mode.DrawBattleMiniMap(new Rect(miniGap, miniY, miniSize, 180f));
        string loadoutName = Loadout != null && Loadout.IsStarter ? MechRoster.Name(Loadout.SelectedSlot)
            : Loadout != null && Loadout.IsTesla ? "HEILER TESLA"
            : Loadout != null && Loadout.IsGuardian ? "GUARDIÁN" : Loadout != null && Loadout.IsOctopus ? "ROCK" : "ÁNGEL DE LA MUERTE";
        CombatHUD.Text(new Rect(w / 2 - 140, h - 80, 280, 15), loadoutName, 10, CombatHUD.Cyan);
        // En batalla de invitado la munición, la recarga y el disparo se presentan desde el
        // estado del servidor; sin él, se usa el estado local.
        var armasHud=AuthoritativeHudState();
        // Server weapon values are used only when the snapshot says it carries a weapon HUD;
        // reload timers are then aged by the snapshot's local age.
        if(armasHud?.hasWeaponHud!=true)armasHud=null;
        float armasAge=mode.GetComponent<HangarGeneralChat>()?.LocalStateAge??0f;
        int HudAmmo(int side,int localAmmo) => armasHud!=null?(side==0?armasHud.leftAmmo:armasHud.rightAmmo):localAmmo;
        float HudReload(int side,float localReload) => armasHud!=null?Mathf.Max(0f,(side==0?armasHud.leftReload:armasHud.rightReload)-armasAge):localReload;
        bool HudFiring(int side,bool localFiring) => armasHud!=null?(side==0?armasHud.leftFiring:armasHud.rightFiring):localFiring;
        for (int side = 0; side < 2; side++)
        {
            // The overheat flag is set per side before that side's panel is drawn, so each panel
            // sees its own state.
            CombatHUD.WeaponsOverheated = PlayerHealth.GetComponent<PrismaOverheat>()?.Blocks(side) ?? false;
            Rect r = CombatHUD.WeaponRect(w, h, side);
            string input = Loadout != null && Loadout.UsesRocket ? side == 0 ? "CLIC IZQ. · Q RECARGA" : "CLIC DER. · E RECARGA" :
                side == 0 ? "CLIC IZQUIERDO" : "CLIC DERECHO";
            WeaponRangeHUD.DrawSide(r, robot.position, SelectedEnemy, Loadout, side);
            if (Loadout != null && Loadout.IsAracnido)
            {
                Loadout.SpiderArms.DrawHUD(r, side);
            }
            else if (Loadout != null && Loadout.UsesSides)
            {
                var sides = Loadout.Sides; var entry = sides.Entry(side); var spec = sides.Spec(side);
                if (entry == null || spec == null) CombatHUD.Text(r, "SIN ARMA", 11, CombatHUD.Cyan);
                else
                {
                    input = sides.SupportsManualReload(side) ? side == 0 ? "IZQUIERDA · Q RECARGA" : "DERECHA · E RECARGA" :
                        side == 0 ? "CLIC IZQUIERDO" : "CLIC DERECHO";
                    var sidesState = armasHud;
                    // The numeric id is chosen by weapon family in the order tested, with 0 when
                    // none matches.
                    CombatHUD.Weapon(r, entry.Name.ToUpperInvariant(), entry.Family == ArmoryFamily.Gemelas ? 9 :
                        entry.Family == ArmoryFamily.Legion ? 10 : entry.Family == ArmoryFamily.StarBreaker ? 11 :
                        entry.Family == ArmoryFamily.Shotgun ? 12 : entry.Family == ArmoryFamily.RocketLuncher ? 13 :
                        entry.IsNemesis ? 14 : entry.IsForja ? 15 : entry.IsPrisma ? 16 : entry.IsBastion ? 17 :
                        entry.IsArco ? 18 : 0, Mathf.Max(0, HudAmmo(side,sides.Ammo(side))),
                        spec.MagazineSize, HudReload(side,sides.ReloadRemaining(side)), spec.ReloadSeconds,
                        HudFiring(side,sides.Firing(side)), input, sides.PulseReady(side),
                        sidesState?.hasWeaponHud==true ? (side==0?sidesState.leftPrisma:sidesState.rightPrisma) : sides.PrismaCharge(side),
                        (entry.IsForja || entry.IsNemesis) && sidesState!=null ?
                            sidesState.forjaState==2 ? "CARGADO · FIJADO" : sidesState.forjaState==1 ? "FIJANDO" :
                            sidesState.forjaState==3 ? "FUERA DE ALCANCE" : sidesState.forjaState==4 ? "INHABILITADO" :
                            sidesState.forjaState==5 ? "OBJETIVO OCULTO" : "FIJA OBJETIVO" : null,
                        entry.PreviewResource);
                }
            }
            else if (Loadout != null && Loadout.UsesRocket)
            {
                var rocket = Loadout.Rocket;
                // Sides beyond the number of copies show "SIN ARMA": with one copy, the right
                // panel is empty.
                if (side >= rocket.Copies) CombatHUD.Text(r, "SIN ARMA", 11, CombatHUD.Cyan);
                else CombatHUD.Weapon(r, "ROCKET LUNCHER " + rocket.SeriesEnergy.ToString(), 13,
                    HudAmmo(side,rocket.Ammo(side)), 12,
                    HudReload(side,rocket.ReloadRemaining(side)), 8f, HudFiring(side,rocket.Firing(side)),
                    input);
            }
            else if (Loadout != null && Loadout.UsesStorm)
            {
                var storm = Loadout.Storm;
                if (side >= storm.Copies) CombatHUD.Text(r, "SIN ARMA", 11, CombatHUD.Cyan);
                else CombatHUD.Weapon(r, "STAR BREAKER " + storm.Spec.Energy.ToString(), 11,
                    HudAmmo(side,storm.Ammo(side)), storm.Spec.MagazineSize, HudReload(side,storm.ReloadRemaining(side)),
                    storm.Spec.ReloadSeconds, HudFiring(side,storm.Firing(side)), input);
            }
            else
            {
                // Guardian or Tesla with their weapons turned off show an empty panel and move on
                // to the next side.
                if (Loadout != null && ((Loadout.IsGuardian && !Loadout.Gemelas.enabled) || (Loadout.IsTesla && !Loadout.Gemelas.enabled && !Loadout.Disruptor.enabled)))
                {
                    CombatHUD.Text(r, "SIN ARMA", 11, CombatHUD.Cyan); continue;
                }
                if (Loadout != null && Loadout.IsTesla && !Loadout.TeslaGemelas)
                {
                    var disruptor = Loadout.Disruptor; bool firing = HudFiring(side,disruptor.IsFiringSide(side));
                    float disruptorReload=HudReload(side,firing?0:disruptor.Remaining(side));
                    // The disruptor shows one charge only when it is neither firing nor reloading,
                    // and its reload reads 0 while it fires.
                    CombatHUD.Weapon(r, "RADIOACTIVA 16", 1, HudAmmo(side,disruptorReload>0||firing?0:1), 1, disruptorReload,
                        5.5f, firing, input);
                }
                else if ((Loadout != null && (Loadout.IsGuardian || Loadout.TeslaGemelas)))
                {
                    var twin = Loadout.Gemelas;
                    if (!twin.SideEnabled(side)) CombatHUD.Text(r, "SIN ARMA", 11, CombatHUD.Cyan);
                    else CombatHUD.Weapon(r, "GEMELAS " + twin.EquippedEnergy.ToString(), 9, HudAmmo(side,twin.AmmoRemaining(side)),
                        2, HudReload(side,twin.ReloadRemaining(side)), twin.ReloadDuration,
                        HudFiring(side,twin.IsFiringSide(side)), input);
                }
                else if(Loadout!=null&&Loadout.IsOctopus)
                {
                    var weapon=side==0?Loadout.Weapons.Left:Loadout.Weapons.Right;
                    CombatHUD.Weapon(r,"NÉMESIS 12",14,HudAmmo(side,weapon.Ammo),6,
                        HudReload(side,weapon.ReloadRemaining(Time.time)),Loadout.Weapons.Spec.ReloadSeconds,HudFiring(side,weapon.Bursting),
                        side==0?"IZQUIERDA · Q RECARGA":"DERECHA · E RECARGA");
                }
                else CombatHUD.Weapon(r, "STAR BREAKER", 11, side == 0 ? leftAmmo : rightAmmo, 8, Mathf.Max(0, (side == 0 ? leftReload : rightReload) - Time.time),
                    11, side == 0 ? leftBurst : rightBurst, input);
            }
        }
        CombatHUD.Text(new Rect(w / 2 - 125, h - 102, 250, 15), linked ? "V · ARMAS VINCULADAS" : "V · ARMAS INDEPENDIENTES",
            9, new Color(.55f, .8f, .9f, .8f));
        if (!controlsActive) GUI.Label(new Rect(w / 2 - 195, h / 2 + 90, 410, 30), "Haz clic en la arena para tomar el control", labelStyle);
        var vigia=PlayerHealth.GetComponent<VigiaSpecter>();
        bool specterCondemnation=vigia!=null&&vigia.Ready&&vigia.Progress>0f&&vigia.Target!=null;
        // Reticle colour priority: green for a repair or heal target, red for a guided marker,
        // gold just after a hit, orange over a target, and white otherwise.
        bool guidedEquipped=GuidedEquipped;GUI.color=Loadout!=null&&!GuidedLocked&&((Loadout.IsRelevo&&Loadout.RepairDrones.MarkerTarget!=null)||(Loadout.IsTesla&&Loadout.Healing.Ally!=null))?Color.green:
            guidedEquipped&&guidedLock.MarkerTarget!=null?GuidedReticle.Red:Time.time<hitUntil?new Color(1,.8f,.2f)
            : aimedTarget != null ? new Color(1, .3f, .15f) : Color.white;
        // Viewport Y runs upward and GUI Y downward, so the Y coordinate is flipped.
        Vector2 center = new Vector2(aimUV.x * w, (1 - aimUV.y) * h);
        PracticeTarget selectedOrderAlly = SelectedOrderAlly;
        if (selectedOrderAlly != null)
        {
            Rect groupRect = CombatHUD.AbilityRect(w, h);
            CombatHUD.NeonText(new Rect(w - 246, groupRect.y - 30, 230, 20), "Orden para: " + selectedOrderAlly.Pilot.Name, 11, 9, UnityEngine.TextAnchor.MiddleRight);
        }
        bool nemesisTargetSight=NemesisTargetSightActive &&
            TargetOutline.PlayerSelected==SelectedEnemy;
        Vector2 reticleCenter = center;
        // Counts only once acquisition has started and the marker projects onto the screen;
        // TryCentre then moves reticleCenter onto it.
        bool guidedFixed = guidedEquipped && guidedLock.AcquisitionProgress > 0f &&
            GuidedReticle.TryCentre(cameraRig, guidedLock.MarkerTarget, w, h, out reticleCenter);
        // The standard sight is hidden while the exit menu is open, while a guided lock shows on
        // screen, during a condemnation, or when the Nemesis sight takes over.
        if (!BattleExitMenu.Open && !(GuidedLocked & guidedFixed) && !specterCondemnation &&
            !nemesisTargetSight)
        {
            if(AudioSettingsMenu.SightStyle==4)ModernSight.DrawReadiness(center,WeaponSightState.Side(Loadout,0,leftAmmo>0&&Time.time>=leftReload),WeaponSightState.Side(Loadout,1,rightAmmo>0&&Time.time>=rightReload));
            else ModernSight.Draw(center,AudioSettingsMenu.SightStyle,GUI.color);
        }
        if (!BattleExitMenu.Open && guidedFixed && !specterCondemnation)
            GuidedReticle.Draw(reticleCenter, GuidedLocked, guidedLock.AcquisitionProgress);
        if(!BattleExitMenu.Open && specterCondemnation && GuidedReticle.TryCentre(cameraRig,vigia.Target,w,h,out var condemned))
        {
            GuidedReticle.Draw(condemned,vigia.Locked,vigia.Progress);
            EnergyHUD.Text(new Rect(condemned.x-110,condemned.y-50,220,25),"CONDENA · ESPACIO",10,VigiaSpecter.Violet);
        }
        if(!BattleExitMenu.Open && Loadout!=null && Loadout.IsRelevo && Loadout.RepairDrones.MarkerTarget!=null &&
            GuidedReticle.TryCentre(cameraRig,Loadout.RepairDrones.MarkerTarget,w,h,out var repairMark))
        {
            var previous=GUI.color;GUI.color=Color.green;
            GuidedReticle.Draw(repairMark,Loadout.RepairDrones.Locked,Loadout.RepairDrones.LockProgress,Color.green);
            EnergyHUD.Text(new Rect(repairMark.x-130,repairMark.y-50,260,25),Loadout.RepairDrones.Locked?"ALIADO FIJADO · ESPACIO":"FIJANDO ALIADO",10,Color.green);
            GUI.color=previous;
        }
        // When a guided lock is on screen the readouts follow the marker; when a lock is off
        // screen they are hidden.
        Vector2 distanceCenter = GuidedLocked & guidedFixed ? reticleCenter : center;
        bool showDistance = !GuidedLocked | guidedFixed;
        GUI.color = Color.white;
        PracticeTarget selectedEnemy = SelectedEnemy;
        if (GuidedLocked & guidedFixed)
            EnergyHUD.Text(new Rect(distanceCenter.x - 120, distanceCenter.y - 44, 240, 24), "FIJADO",
                10, GuidedReticle.Red);
        // The labels stack below the centre: range within 34, distance at 58, HP at 86 and the
        // order hint at 110.
        float distanceCeiling = 34f;
        if (showDistance)
            WeaponRangeHUD.Draw(distanceCenter, w, h, robot.position, selectedEnemy,
                Loadout, distanceCeiling);
        if (showDistance && selectedEnemy != null && selectedEnemy.IsTargetable)
            AimDistanceHUD.Draw(distanceCenter, w, h, robot.position,
                selectedEnemy.transform.position, distanceCeiling + 24f);
        // Label rectangles are clamped so the text stays on the canvas near its edges.
        if (showDistance && aimedTarget != null)
            GUI.Label(new Rect(Mathf.Clamp(distanceCenter.x - 90, 0, w - 260), Mathf.Clamp(distanceCenter.y + distanceCeiling + 52, 0, h - 25), 260, 25), "OBJETIVO  " + aimedTarget.HP + " HP", labelStyle);
        if (showDistance && CombatAim.CanMark(markedTarget, PlayerHealth.Team))
            GUI.Label(new Rect(Mathf.Clamp(distanceCenter.x - 120, 0, w - 320), Mathf.Clamp(distanceCenter.y + distanceCeiling + 76, 0, h - 25), 320, 25), "5: ATACAR " + markedTarget.Pilot.Name, smallStyle);
        // The GUI matrix is reset, so GUI code that runs later is not scaled.
        GUI.color = Color.white; GUI.matrix = Matrix4x4.identity;
    }
    /// <summary>
    /// Violet text shows that a pulse is ready; the status line prefers the ready pulse, then an
    /// empty magazine, then a full charge, then the hit count out of six.
    /// </summary>
    void DrawNemesisHUD(Rect r,string name,NemesisCharge weapon)
    {
        Color accent=weapon.PulseReady?new Color(.85f,.35f,1f):EnergyHUD.RechargeBlue;
        EnergyHUD.Text(new Rect(r.x,r.y,220,23),name+" · "+1+" ESTRELLAS",13,accent);
        float reload=weapon.ReloadRemaining(Time.time);
        EnergyHUD.Text(new Rect(r.x,r.y+24,220,32),weapon.PulseReady?"PEM":weapon.Ammo==0?reload.ToString("0.0")+" s":"RAYOS",25,accent);
        EnergyHUD.Text(new Rect(r.x,r.y+58,220,23),weapon.PulseReady?"PEM LISTO · NUEVO CLIC":weapon.Ammo==0?weapon.ReloadRemaining(Time.time)>0?"RECARGANDO":"LISTA":weapon.Charged?"SUELTA PARA PREPARAR PEM":
            "CARGA DEL PEM "+weapon.Hits+" / 6",12,accent);
    }
    /// <summary>
    /// Builds fresh styles from smallStyle and labelStyle on each call, so OnGUI must have created
    /// them first; it shows eight pips 28 px apart, lit below the ammo count.
    /// </summary>
    void DrawWeaponHUD(Rect r, string name, int ammo, float until, bool burst, string button)
    {
        GUI.color = Color.white; GUIStyle small = new GUIStyle(smallStyle);
        small.normal.textColor = EnergyHUD.RechargeBlue;
        GUI.Label(new Rect(r.x + 12, r.y + 7, 240, 24), name, small);
        GUIStyle big = new GUIStyle(labelStyle) { fontSize = 27, fontStyle = FontStyle.Bold }; big.normal.textColor = EnergyHUD.RechargeBlue;
        GUI.Label(new Rect(r.x + 12, r.y + 28, 240, 36), ammo == 0 ? Mathf.Max(0, until - Time.time).ToString("0.0") + " s" : ammo + " / 8", big);
        for (int i = 0; i < 8; i++)
        {
            GUI.color = i < ammo ? new Color(.15f, .75f, 1) : new Color(.2f, .27f, .3f);
            GUI.DrawTexture(new Rect(r.x + 12 + i * 28, r.y + 65, 22, 5), Texture2D.whiteTexture);
        }
        GUI.color = Color.white; GUI.Label(new Rect(r.x + 12, r.y + 73, 240, 20), ammo == 0 ? "RECARGANDO" : burst ? "RAFAGA EN CURSO" : button + "  |  LISTO", small);
    }
    /// <summary>
    /// Draws a 96×96 reticle: a ring from radius 27 to 30, four arms from 8 to 43 px out that leave
    /// a central gap, and a centre dot of radius 2.
    /// </summary>
    void CreateReticle()
    {
        reticle = new Texture2D(96, 96, TextureFormat.RGBA32, false);
        Color[] colors = new Color[96 * 96];
        for (int y = 0; y < 96; y++) for (int x = 0; x < 96; x++)
        {
            // Anillo, cuatro marcas y un punto central.
            float dx = x - 47.5f, dy = y - 47.5f, distance = Mathf.Sqrt(dx * dx + dy * dy);
            bool ring = distance > 27 && distance < 30;
            bool lines = (Mathf.Abs(dx) < 1.7f && Mathf.Abs(dy) > 8 && Mathf.Abs(dy) < 43) ||
                         (Mathf.Abs(dy) < 1.7f && Mathf.Abs(dx) > 8 && Mathf.Abs(dx) < 43);
            bool dot = distance < 2;
            colors[y * 96 + x] = ring || lines || dot ? Color.white : Color.clear;
        }
        reticle.SetPixels(colors); reticle.Apply();
    }
    /// <summary>
    /// The count is rounded up, so 3.2 s left reads "REC 4s"; with rounds left it reads like "5 /
    /// 8".
    /// </summary>
    string Ammo(int count, float until) { return count <= 0 ? "REC " + Mathf.CeilToInt(Mathf.Max(0, until - Time.time)) + "s" : count + " / 8"; }
}
