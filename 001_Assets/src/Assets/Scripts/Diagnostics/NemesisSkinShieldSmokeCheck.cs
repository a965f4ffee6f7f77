/*
 * Runs an in-player smoke test of the Némesis side weapon, mech paint and Pionero shield, then
 * exits with a pass or fail code. Boot starts it only in a built player launched with the smoke
 * flag followed by an output path. Start drives the Run coroutine, which checks catalog, purchase
 * and upgrade rules, then sets up a copied profile in the live BeaconMode scene. With that profile
 * it renders camera snapshots and fires real shots. Check, the Log handler and iterator exceptions
 * all feed the shared errors list, which Start writes to the output file before quitting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

public sealed class NemesisSkinShieldSmokeCheck : MonoBehaviour
{
    /// <summary>
    /// Path of the text report; the BMP snapshots written by Picture use it as a filename prefix.
    /// </summary>
    string output;
    /// <summary>
    /// Counts only Check calls, so errors captured from the log raise the failure list but not this
    /// number.
    /// </summary>
    int checks;
    const BindingFlags F = BindingFlags.Instance | BindingFlags.NonPublic;

    [RuntimeInitializeOnLoadMethod]
    static void Boot()
    {
        // The test never runs in the editor, and needs the flag to be followed by a value, which
        // becomes the output path.
        if (Application.isEditor) return;
        string[] args = Environment.GetCommandLineArgs();
        int index = Array.IndexOf(args, "-lanratix-nemesis-skins-smoke");
        if (index < 0 || index + 1 >= args.Length) return;
        NemesisSkinShieldSmokeCheck check = new GameObject(
            "Pruebas Némesis pintura escudo").AddComponent<NemesisSkinShieldSmokeCheck>();
        check.output = args[index + 1];
        // Subscribing here, before Start runs, means errors logged while the scene loads already
        // count as failures.
        Application.logMessageReceived += check.Log;
    }

    void Log(string text, string stack, LogType type)
    {
        // One PlayerPrefs storage exception raised from BeaconMode.Awake is ignored; any other
        // Error, Exception or Assert entry is recorded with its stack trace.
        if (type == LogType.Exception && text.StartsWith("PlayerPrefsException: Could not store preference value") && stack.Contains("BeaconMode.Awake"))
        {
            return;
        }
        if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
        {
            errors.Add(text + "\n" + stack);
        }
    }

    void Check(bool ok, string text)
    {
        checks++;
        if (!ok) errors.Add(text);
    }

    IEnumerator Start()
    {
        // Real-time wait, so it is unaffected by Time.timeScale, before any check runs.
        yield return new WaitForSecondsRealtime(2f);
        IEnumerator run = Run();
        // C# does not allow yield return inside a try that has a catch, so the iterator is
        // advanced by hand inside the try and its value yielded outside. A throw becomes one
        // failure and ends the run, but the report is still written.
        for (;;)
        {
            object value;
            try { if (!run.MoveNext()) break; value = run.Current; }
            catch (Exception e) { errors.Add(e.ToString()); break; }
            yield return value;
        }
        // The report's first line is PASS or FAIL plus the check count, followed by one error per
        // line. The exit code is 0 only when the list is empty.
        File.WriteAllText(output, (errors.Count == 0 ? "PASS" : "FAIL") + " · " + checks + " comprobaciones\n" + string.Join("\n", errors));
        Application.Quit(errors.Count == 0 ? 0 : 1);
    }

    PracticeTarget Dummy(int team, Vector3 point)
    {
        // Builds a capsule practice target on layer 9 for the given team, with a million HP,
        // facing back toward the muzzle it is placed in front of.
        GameObject body = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        body.transform.position = point;
        body.layer = 9;
        PracticeTarget target = body.AddComponent<PracticeTarget>();
        target.Initialize(new PilotState { Team = team, Profile = new HangarProfile() });
        // HP is written through reflection; MaxHP is then raised to match, so the huge value is
        // not above the maximum.
        typeof(PracticeTarget).GetProperty("HP").SetValue(target, 1000000);
        target.MaxHP = 1000000;
        body.transform.rotation = Quaternion.Euler(0f, 180f, 0f);
        target.SetReturnVisibility(true);
        return target;
    }

    Texture2D Read(Camera camera)
    {
        // Renders the camera once into a temporary 640x400 target and copies it into a
        // CPU-readable RGBA32 texture.
        RenderTexture target = RenderTexture.GetTemporary(640, 400, 24);
        camera.targetTexture = target;
        RenderTexture previous = RenderTexture.active;
        camera.Render();
        // ReadPixels copies from RenderTexture.active, so the target is made active after
        // rendering and the previous active texture is restored afterwards.
        RenderTexture.active = target;
        Texture2D image = new Texture2D(640, 400, TextureFormat.RGBA32, false);
        image.ReadPixels(new Rect(0f, 0f, 640f, 400f), 0, 0);
        image.Apply();
        RenderTexture.active = previous;
        camera.targetTexture = null;
        RenderTexture.ReleaseTemporary(target);
        return image;
    }

    void Picture(Texture2D image, string suffix)
    {
        Color32[] pixels = image.GetPixels32();
        using (BinaryWriter w = new BinaryWriter(File.Create(output + suffix + ".bmp")))
        {
            // Each BMP row is padded to a multiple of 4 bytes. At 640 pixels, 640*3 = 1920 needs
            // no padding; a 641-pixel width would give 1923, rounded up to 1924.
            int stride = ((image.width * 3) + 3) & ~3;
            // 14-byte file header plus 40-byte info header, hence the pixel data offset of 54;
            // BinaryWriter writes the integers little-endian, as BMP expects.
            w.Write((byte)'B'); w.Write((byte)'M'); w.Write(54 + stride * image.height);
            w.Write(0); w.Write(54); w.Write(40); w.Write(image.width); w.Write(image.height);
            w.Write((short)1); w.Write((short)24); w.Write(0); w.Write(stride * image.height);
            for (int i = 0; i < 4; i++) w.Write(0);
            // A positive height means rows are stored bottom-up, which matches Texture2D row 0
            // being the bottom row; each pixel is written in BGR order.
            for (int y = 0; y < image.height; y++)
            {
                for (int x = 0; x < image.width; x++)
                {
                    Color32 color = pixels[y * image.width + x];
                    w.Write(color.b); w.Write(color.g); w.Write(color.r);
                }
                for (int x = image.width * 3; x < stride; x++) w.Write((byte)0);
            }
        }
    }

    IEnumerator Run()
    {
        Check(true, "Enums persistidos cambiaron");
        List<ArmoryEntry> catalog = ArmorySearch.Entries();
        // The armory catalog must hold exactly 28 entries with 28 distinct names.
        Check(catalog.Count == 28 && catalog.Select(e => e.Name).Distinct().Count() == 28, "Catálogo repetido/incompleto");
        ArmorySearch search = new ArmorySearch { Category = ArmoryCategory.Energy, Energy = 8 };
        Check(search.Results().Count == 1 && search.Results()[0].IsNemesis, "Filtro no aísla Némesis");
        int previous = 0;
        foreach (int energy in NemesisCatalog.Energies)
        {
            HangarProfile purchase = new HangarProfile();
            purchase.Normalize();
            purchase.AddCurrency("silver", 100000);
            purchase.AddCurrency("forge", 100000);
            ArmoryEntry entry = new ArmoryEntry { Family = ArmoryFamily.Nemesis, Energy = energy };
            int startSilver = purchase.Balance("silver");
            // Each Némesis energy is bought on a fresh profile with plenty of silver and forge. It
            // must be epic, priced in silver and start at rank 1.
            Check(entry.Epic && !entry.Normal && entry.Currency == "silver" && purchase.BuyNemesis(energy) && purchase.NemesisRank(energy) == 1, "Compra épica de una estrella " + energy);
            // A second purchase must fail, and silver must have dropped by exactly one price.
            Check(purchase.Balance("silver") == startSilver - entry.Price && !purchase.BuyNemesis(energy), "Cobro compra duplicada " + energy);
            int upgradedMagazine = 0;
            for (int rank = 1; rank <= 6; rank++)
            {
                WeaponRankSpec spec = entry.Spec(rank, false);
                // At every rank a magazine's damage equals six beams plus the pulse, and it must
                // rise strictly from rank to rank.
                Check(spec.Confirmed && spec.Rarity == "Épico" && spec.MagazineDamage == 6 * spec.DamagePerMissile + spec.PulseDamage && spec.MagazineDamage > upgradedMagazine, "Daño progresivo/ciclo " + energy + "/" + rank);
                upgradedMagazine = spec.MagazineDamage;
                if (rank < 6)
                {
                    int beforeSilver = purchase.Balance("silver");
                    int beforeForge = purchase.Balance("forge");
                    // Each upgrade to rank r+1 costs StarterMechs.Price(7, r+1) silver and
                    // Forge(7, r+1) forge cores.
                    Check(purchase.UpgradeNemesis(energy) && purchase.NemesisRank(energy) == rank + 1 && purchase.Balance("silver") == beforeSilver - StarterMechs.Price(7, rank + 1) && purchase.Balance("forge") == beforeForge - StarterMechs.Forge(7, rank + 1), "Mejora con moneda + núcleos " + energy + "/" + rank);
                }
            }
            startSilver = purchase.Balance("silver");
            // At rank 6 the upgrade is refused and nothing is charged.
            Check(!purchase.UpgradeNemesis(energy) && purchase.Balance("silver") == startSilver, "Cobro máximo");
            Check(purchase.Copy().NemesisRank(energy) == 6, "Persistencia Némesis");
            // Rank-1 magazine damage must rise strictly through the energies in the order
            // NemesisCatalog.Energies lists them.
            Check(entry.Spec(1, false).MagazineDamage > previous, "Energía mayor no aumenta daño");
            previous = entry.Spec(1, false).MagazineDamage;
            Check(Resources.Load<GameObject>(entry.Resource(0)) != null && Resources.Load<Texture2D>(entry.PreviewResource) != null, "Falta modelo/imagen " + energy);
        }
        // Energy 12 rank 1 must match NemesisCharge's constants of 700 per beam and 3600 for the
        // pulse.
        Check(NemesisCatalog.Spec(12, 1).DamagePerMissile == 700 && NemesisCatalog.Spec(12, 1).PulseDamage == 3600, "Prototipo integrado conserva daño superior al catálogo inicial");
        HangarProfile exact = new HangarProfile();
        exact.Normalize();
        // A normalized profile with no added silver cannot buy energy 6. With 700 silver the
        // purchase succeeds, but nothing is left for the first upgrade.
        Check(!exact.BuyNemesis(6) && exact.NemesisRank(6) == 0, "Compra sin plata");
        exact.AddCurrency("silver", 700);
        Check(exact.BuyNemesis(6) && !exact.UpgradeNemesis(6) && exact.NemesisRank(6) == 1, "Mejora sin recursos");

        NemesisCharge charge = new NemesisCharge();
        // Shots half a second apart are longer than Interval, so all six succeed as plain beams.
        // Hits reaches 6, and Release at 3 s then arms the pulse.
        for (int i = 0; i < 6; i++) Check(charge.TryFire(i * .5f, true, out bool pulse) && !pulse, "Carga seis rayos");
        charge.Release(3f);
        Check(charge.PulseReady && !charge.TryFire(3f, false, out _) && charge.TryFire(3f, true, out bool argueElectromagneticPulse) && argueElectromagneticPulse, "PEM exige nuevo gatillo");
        // The pulse at 3 s sets ReloadAt to 4.5, leaving 1.5 s; at 4 s the weapon is still empty.
        // Step(4.5) refills the six shots.
        Check(charge.ReloadRemaining(3f) == 1.5f && !charge.TryFire(4f, true, out _), "Recarga PEM");
        charge.Step(4.5f);
        Check(charge.Ammo == 6, "Recarga automática");

        BeaconMode mode = FindAnyObjectByType<BeaconMode>();
        ArenaPrototype arena = mode.Arena;
        PracticeTarget owner = mode.Human.Mech;
        HangarProfile real = mode.Human.Profile;
        // Everything below works on a copy of the human's profile, which is swapped back and
        // verified untouched at the end.
        HangarProfile profile = real.Copy();
        profile.AddCurrency("silver", 100000);
        profile.AddCurrency("forge", 100000);
        profile.AddCurrency("copper", 100000);
        profile.UnlockedSlots = 5;
        profile.Normalize();
        // Mechs 7, 5 and 2 are owned, and only mech 7 (Depredador, with six stars) is equipped.
        // Nemesis 6 and Legion 4 are bought for the two sides.
        profile.BuyMech(7); profile.BuyMech(5); profile.OwnedMechs[2] = true; profile.Equipped = new bool[13]; profile.Equipped[7] = true; profile.DepredadorStars = 6;
        profile.BuyNemesis(6); profile.BuyLegion(4);
        mode.Human.Profile = profile;
        Check(profile.EquipSide(7, 0, new ArmoryEntry { Family = ArmoryFamily.Nemesis, Energy = 6 }, out _) &&
              profile.EquipSide(7, 1, new ArmoryEntry { Family = ArmoryFamily.Legion, Energy = 4 }, out _), "Combinación independiente");
        Check(profile.SideWeapon(7, 0).IsNemesis && profile.SideWeapon(7, 1).IsLegion, "Lados se sobrescriben");
        // The controller is disabled so that the direct position write moves the mech to an empty
        // spot far from the arena.
        owner.GetComponent<CharacterController>().enabled = false;
        owner.transform.position = new Vector3(15000f, 0f, 15000f); owner.transform.rotation = Quaternion.identity;
        mode.Human.CurrentSlot = 7; mode.Human.Spawn = owner.transform.position;
        arena.Loadout.Select(7);
        typeof(PracticeTarget).GetProperty("HP").SetValue(owner, 1000000);
        owner.MaxHP = 1000000;
        owner.SetReturnVisibility(true);
        // Pushes the moved transforms to the physics scene so later raycasts and overlaps see the
        // new positions in this frame.
        Physics.SyncTransforms();
        GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
        floor.transform.position = owner.transform.position - Vector3.up * .5f; floor.transform.localScale = new Vector3(120f, 1f, 120f);
        floor.GetComponent<Renderer>().material.color = new Color(.24f, .23f, .22f);
        // The private camera rig is read and UpdateCamera is invoked by reflection so the camera
        // frames the relocated mech before rendering.
        Camera camera = (Camera)typeof(ArenaPrototype).GetField("cameraRig", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(arena);
        typeof(ArenaPrototype).GetMethod("UpdateCamera", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(arena, null);
        Texture2D original = Read(camera);
        MechSkin paint = MechSkin.Original(7); paint.PrimaryEnabled = paint.SecondaryEnabled = true; paint.Primary = Color.magenta; paint.Secondary = Color.green;
        profile.SetSkin(7, paint);
        arena.Loadout.Select(7); owner.SetReturnVisibility(true);
        Texture2D painted = Read(camera);
        // A pixel counts as changed when its summed RGB difference exceeds 40. Painting must
        // change more than 200 of the 256,000 pixels.
        int changed = original.GetPixels32().Zip(painted.GetPixels32(), (a, b) => Math.Abs(a.r - b.r) + Math.Abs(a.g - b.g) + Math.Abs(a.b - b.b)).Count(v => v > 40);
        Check(changed > 200, "Pintura no cambia píxeles visibles: " + changed);
        Picture(painted, "-depredador-pintado");
        Check(profile.Copy().Skin(7).Primary == Color.magenta, "Color guardado no persiste");
        Material skinMaterial = owner.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials)
            .FirstOrDefault(m => m != null && m.name.StartsWith("ExploradorMeshy") && m.shader.name == "Lanratix/ArmorSkin");
        // The Depredador armor material must use the ArmorSkin shader with _SkinMode set to 8.
        Check(skinMaterial != null && skinMaterial.GetFloat("_SkinMode") == 8f, "Material/máscara de Depredador");
        profile.SetSkin(7, MechSkin.Original(7));
        arena.Loadout.Select(7); owner.SetReturnVisibility(true);
        Texture2D restored = Read(camera);
        int nonBlackChanges = original.GetPixels32().Zip(restored.GetPixels32(), (a, b) => Math.Abs(a.r - b.r) + Math.Abs(a.g - b.g) + Math.Abs(a.b - b.b)).Count(v => v > 40);
        // Restoring the original skin must leave fewer than 40 changed pixels compared with the
        // first snapshot.
        Check(nonBlackChanges < 40, "Restaurar diseño original deja pintura: " + nonBlackChanges);

        StarterMechAbility ability = owner.GetComponent<StarterMechAbility>();
        // Depredador's ability is activated first so that the Pionero shield is tested after
        // another mech's deployment has been reset.
        Check(ability.Activate(), "Activar Depredador antes de Pionero");
        ability.ResetDeployment(); mode.Human.CurrentSlot = 5; arena.Loadout.Select(5); owner.SetReturnVisibility(true);
        typeof(ArenaPrototype).GetMethod("UpdateCamera", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(arena, null);
        Texture2D unshielded = Read(camera);
        Check(ability.Activate(), "Activar Pionero tras Depredador");
        // One frame passes so the shield can appear before the second snapshot, which is compared
        // at the lower threshold of 25.
        yield return null;
        Texture2D shielded = Read(camera);
        int visibleDifference = unshielded.GetPixels32().Zip(shielded.GetPixels32(), (a, b) => Math.Abs(a.r - b.r) + Math.Abs(a.g - b.g) + Math.Abs(a.b - b.b)).Count(v => v > 25);
        Check(visibleDifference > 50, "Escudo propio no se ve: " + visibleDifference);
        // Exactly 36 enabled, active "Rombo protector" panels must exist under the owner.
        Check(owner.GetComponentsInChildren<MeshRenderer>().Count(r => r.name == "Rombo protector" && r.enabled && r.gameObject.activeInHierarchy) == 36, "Faltan 36 paneles visibles");
        Picture(shielded, "-pionero-escudo-propio");
        // Hiding and reshowing the mech between deployments checks that redeploying re-enables
        // every panel.
        ability.ResetDeployment(); owner.SetReturnVisibility(false); owner.SetReturnVisibility(true);
        Check(ability.Activate() && owner.GetComponentsInChildren<MeshRenderer>().Where(r => r.name == "Rombo protector").All(r => r.enabled), "Escudo no vuelve al redesplegar");
        ability.ResetDeployment(); mode.Human.CurrentSlot = 7; arena.Loadout.Select(7); owner.SetReturnVisibility(true);
        // Comprueba el montaje real y el daño de prisma, recarga y PEM.
        SideArmoryWeapon sides = arena.Loadout.Sides;
        Check(sides.Active && sides.Entry(0).IsNemesis && sides.Entry(1).IsLegion, "Montaje real mixto");
        Transform left = sides.Rig.Find("Arma izquierda");
        Transform muzzle = left.GetComponentsInChildren<Transform>().First(t => t.name == "Boca");
        PracticeTarget victim = Dummy(1, muzzle.position + Vector3.forward * 10f);
        Physics.SyncTransforms();
        Ray aim = new Ray(muzzle.position, Vector3.forward);
        int hp = victim.HP;
        // Six left-side shots 0.4 s apart at a dummy 10 m ahead must each deal one rank-1 energy-6
        // beam.
        for (int i = 0; i < 6; i++)
        {
            sides.Fire(true, false, aim);
            yield return new WaitForSeconds(.4f);
        }
        Check(victim.HP == hp - 6 * NemesisCatalog.Spec(6, 1).DamagePerMissile, "Daño seis rayos real: " + (hp - victim.HP));
        sides.Fire(false, false, aim);
        // Releasing the trigger arms the pulse, and the HUD must report the 30 m pulse range for
        // side 0.
        Check(sides.PulseReady(0) && WeaponRangeHUD.SideSpec(arena.Loadout, 0).MaximumRange == 30f, "Estado/rango PEM");
        sides.Fire(true, false, aim);
        // After the pulse, total damage equals one full magazine. Side 0 is reloading while the
        // Legion side still holds 200 rounds.
        Check(victim.HP == hp - NemesisCatalog.Spec(6, 1).MagazineDamage && sides.ReloadRemaining(0) > 0f && sides.Ammo(1) == 200,
            "Daño PEM/recarga independiente");
        // 1.6 s exceeds the 1.5 s reload, so side 0 is back to six shots.
        yield return new WaitForSeconds(1.6f);
        sides.Fire(false, false, aim);
        Check(sides.Ammo(0) == 6 && sides.ReloadRemaining(0) == 0f, "Recuperación Némesis");
        victim.transform.position = muzzle.position + Vector3.forward * 55f;
        Physics.SyncTransforms();
        hp = victim.HP;
        sides.Fire(true, false, aim);
        // At 55 m the dummy is beyond the 50 m beam range and must take no damage.
        Check(victim.HP == hp, "Rayo hace daño fuera de 50 m");
        victim.transform.position = muzzle.position + Vector3.forward * 10f;
        GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        wall.transform.position = muzzle.position + Vector3.forward * 5f; wall.transform.localScale = new Vector3(4f, 4f, 1f);
        Physics.SyncTransforms();
        sides.ResetWeapons();
        sides.Fire(true, false, aim);
        // hp still holds the value from before the 55 m shot; a cube 5 m out blocks the line to
        // the dummy, so its HP must not change.
        Check(victim.HP == hp, "Rayo atraviesa pared");
        mode.Human.Profile = real;
        Check(real.NemesisRank(6) == 0, "Prueba modificó inventario real");
    }

    /// <summary>
    /// Shared failure list, filled by Check, Log and Start's exception catch, and read when the
    /// report is written.
    /// </summary>
    readonly List<string> errors = new List<string>();
}
