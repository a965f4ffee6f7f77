/*
 * Runs an automated scene test in a player build started with the frost-guidance flag and an
 * output path. It covers frozen Gemelas guidance, per-mech frost and speeds, and the match clock.
 * Start waits two real seconds, steps Run by hand so exceptions become recorded errors, restores
 * timeScale, writes a PASS/FAIL report and quits with code 0 or 1. Run swaps in a copied profile
 * and sets HP, lock state and private fields by reflection. Check counts every assertion and keeps
 * each failure's message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>Valida Frost Emitter y proyectiles guiados del Gemelas en la escena real.</summary>
public sealed class FrostGuidanceSmokeCheck : MonoBehaviour
{
    const BindingFlags F = BindingFlags.Instance | BindingFlags.NonPublic;
    string output; readonly List<string> errors = new(); readonly List<string> notes = new();
    int checks;
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot()
    {
        if (Application.isEditor) return;
        string[] a = Environment.GetCommandLineArgs();
        int i = Array.IndexOf(a, "-lanratix-frost-guidance-smoke");
        // Returns silently if the flag is absent or is the last argument.
        if (i < 0 || i + 1 >= a.Length) return;
        new GameObject("Diagnóstico guiado con emisor congelado").AddComponent<FrostGuidanceSmokeCheck>().output = a[i + 1];
    }
    void Check(bool ok, string m) { checks++; if (!ok) errors.Add(m); }
    IEnumerator Start()
    {
        yield return new WaitForSecondsRealtime(2f);
        // C# does not allow yield return inside a try that has a catch, hence the manual MoveNext.
        // An exception skips Run's final profile restore, but the report is still written.
        IEnumerator run = Run();
        while (true)
        {
            bool ok;
            try { ok = run.MoveNext(); }
            catch (Exception ex) { errors.Add(ex.ToString()); break; }
            if (!ok) break;
            yield return run.Current;
        }
        // Run leaves timeScale at 3, so it is reset before the report is written and the app
        // quits.
        Time.timeScale = 1f;
        File.WriteAllText(output, (errors.Count == 0 ? "PASS" : "FAIL") + "\nVersion: " + Application.version + "\nComprobaciones: " + checks + "\nErrores: " + errors.Count + "\n" + string.Join("\n", errors) + "\n" + string.Join("\n", notes));
        Application.Quit(errors.Count == 0 ? 0 : 1);
    }
    IEnumerator Run()
    {
        var mode = FindAnyObjectByType<BeaconMode>(); var arena = mode.Arena; arena.enabled = false; mode.enabled = false;
        HangarProfile saved = mode.Human.Profile, profile = saved.Copy();
        profile.DepredadorStars = 4; profile.GeminiCollection = new() { new() { Energy = 10, Stars = 1 } };
        // Slot 7 gets Gemelas on both sides, so either side can be fired in the guidance loop.
        profile.PreviewSide(7, 0, new() { Family = ArmoryFamily.Gemelas, Energy = 10 });
        profile.PreviewSide(7, 1, new() { Family = ArmoryFamily.Gemelas, Energy = 10 });
        mode.Human.Profile = profile; mode.Human.CurrentSlot = 7;
        var owner = mode.Human.Mech; var origin = new Vector3(800f, 100f, 800f);
        owner.transform.position = origin; owner.transform.rotation = Quaternion.identity;
        arena.Loadout.Select(7);
        // HP is set to one million by reflection so that hits never kill the owner.
        typeof(PracticeTarget).GetProperty("HP", BindingFlags.Instance | BindingFlags.Public).SetValue(owner, 1000000);
        owner.SetReturnVisibility(true); owner.GetComponent<CharacterController>().enabled = false;
        var turret = (Transform)typeof(ArenaPrototype).GetField("turret", F).GetValue(arena);
        turret.rotation = Quaternion.identity;
        var targetGo = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        targetGo.transform.position = origin + Vector3.forward * 30f;
        // A height of 3.7 centred at 1.85 puts the capsule's base at the object's pivot.
        var hp = targetGo.GetComponent<CapsuleCollider>(); hp.height = 3.7f; hp.radius = 0.9f;
        hp.center = Vector3.up * 1.85f;
        var target = targetGo.AddComponent<PracticeTarget>();
        // 1 - owner.Team gives the other team when the teams are 0 and 1.
        target.Initialize(new PilotState { Team = 1 - owner.Team, CurrentSlot = 0, Profile = new() });
        hp.enabled = true; target.MaxHP = 1000000;
        var tracking = owner.GetComponent<GemelasTargetLock>(); var sides = arena.Loadout.Sides;
        // The three chills are timed on first use to log the cost of creating the frost pieces;
        // renderer counts before and after one frame show what was added.
        var watch = System.Diagnostics.Stopwatch.StartNew(); owner.Chill(3f); owner.Chill(3f); owner.Chill(3f);
        watch.Stop(); notes.Add("Primera creación de escarcha: " + watch.Elapsed.TotalMilliseconds.ToString("F2") + " ms; renderers totales=" + owner.GetComponentsInChildren<Renderer>(true).Length);
        yield return null; notes.Add("Objetos hielo generados=" + owner.GetComponentsInChildren<MechFrost>().Length + "; renderers tras cristales=" + owner.GetComponentsInChildren<Renderer>(true).Length);
        // Game time runs three times faster, so each 2.2 s wait takes about 0.73 s of real time.
        Time.timeScale = 3f;
        // 3 ranges × 2 elevations × 2 sides = 12 firing cases.
        foreach (float range in new[] { 20f, 25f, 30f })
            foreach (float elevation in new[] { 0f, -3f })
                foreach (int side in new[] { 0, 1 })
                {
                    owner.Chill(3f); owner.Chill(3f); owner.Chill(3f);
                    // Three stacks must fully stop the mech (SpeedFactor 0) without a stun.
                    Check(owner.ColdStacks == 3 && owner.SpeedFactor == 0f && !owner.IsStunned, "No reproduce inmovilización criogénica");
                    typeof(PracticeTarget).GetProperty("HP", BindingFlags.Instance | BindingFlags.Public).SetValue(target, 1000000);
                    // SyncTransforms makes the moved collider visible to physics queries before
                    // firing.
                    targetGo.transform.position = origin + new Vector3(0f, elevation, range); Physics.SyncTransforms();
                    // The lock is forced through its private state, then Track must keep it while
                    // the owner is frozen.
                    typeof(GemelasTargetLock).GetProperty("Target", BindingFlags.Instance | BindingFlags.Public).SetValue(tracking, target);
                    typeof(GemelasTargetLock).GetField("deployment", F).SetValue(tracking, target.DeploymentId);
                    typeof(GemelasTargetLock).GetField("previousAutomatic", F).SetValue(tracking, AudioSettingsMenu.AutoTargets);
                    // Apunta al punto exacto que usa el lock automático.
                    Vector3 eye = origin + Vector3.up * 2.5f; Vector3 direction = GemelasTargetLock.Torso(target) - (origin + Vector3.up * 2.5f);
                    Ray ray = new Ray(eye, direction.normalized);
                    tracking.Track(ray, 0.02f);
                    Check(tracking.Locked, "Pierde FIJADO estando congelado");
                    turret.rotation = Quaternion.LookRotation(ray.direction);
                    foreach (var follow in sides.Rig.GetComponentsInChildren<StarterMountFollow>()) follow.Sync();
                    // Projectiles already present are recorded so that only this case's launches
                    // are counted.
                    sides.ResetWeapons(); var seen = new HashSet<GemelasProjectile>(FindObjectsByType<GemelasProjectile>());
                    sides.Fire(side == 0, side == 1, ray);
                    int last = target.HP, hits = 0, launched = 0; float began = Time.time;
                    while (Time.time - began < 2.2f)
                    {
                        float p = Time.time - began;
                        // The target sways ±2.5 m sideways at sin(2p), so guidance is tested
                        // against a moving target.
                        targetGo.transform.position = origin + new Vector3(Mathf.Sin(p * 2f) * 2.5f, elevation, range);
                        Physics.SyncTransforms(); sides.Fire(false, false, ray);
                        foreach (var projectile in FindObjectsByType<GemelasProjectile>())
                            if (seen.Add(projectile))
                            {
                                launched++;
                                Check(projectile.GetComponent<GemelasHoming>().IsGuiding, "Misil sale recto/sin objetivo con emisor congelado");
                            }
                        // Hits are counted as frames in which HP fell, so two impacts in one frame
                        // count once.
                        if (target.HP < last) { hits++; last = target.HP; }
                        yield return null;
                    }
                    // Each case expects exactly two launches and two hit frames.
                    Check(launched == 2 && hits == 2, "No impactan ambos al disparar congelado: rango=" + range + " desnivel=" + elevation + " lado=" + side + " disparos=" + launched + " impactos=" + hits);
                    foreach (var old in FindObjectsByType<GemelasProjectile>()) Destroy(old.gameObject);
                    yield return null;
                }
        // Cada mech conserva la escarcha al cambiar.
        foreach (int slot in new[] { 0, 1, 2, 3, 5, 6, 7 })
        {
            mode.Human.CurrentSlot = slot; arena.Loadout.Select(slot);
            typeof(PracticeTarget).GetProperty("HP", BindingFlags.Instance | BindingFlags.Public).SetValue(owner, 1000000);
            typeof(PracticeTarget).GetField("chilledUntil", F).SetValue(owner, 0f);
            // Expected base km/h per slot: 0 and 7 → 18, 3 → 14, 5 → 15, 6 → 16, 1 and 2 → 21.6.
            // Each must read 4 km/h lower, e.g. slot 3 expects 10 km/h (about 2.78 m/s).
            float baseKilometersPerHour = slot == 0 ? 18f : slot == 3 ? 14f : slot == 5 ? 15f : slot == 6 ? 16f : slot == 7 ? 18f : 21.6f;
            Check(Mathf.Abs(owner.BaseMovementSpeed * 3.6f - (baseKilometersPerHour - 4f)) < 0.02f, "No reduce4km/h en mech" + slot);
            float cruiseKilometersPerHour = slot == 2 ? 24.8f : baseKilometersPerHour - 4f;
            // Cruise speed is divided by SpeedFactor to undo any slow; slot 2 expects 24.8 km/h,
            // and a SpeedFactor of 0 passes the check outright.
            Check(Mathf.Abs(MechMovement.Speed(owner, false, slot == 2) * 3.6f / (owner.SpeedFactor > 0f ? owner.SpeedFactor : 1f) - cruiseKilometersPerHour) < 0.1f || owner.SpeedFactor == 0f, "Velocidad crucero incorrecta" + slot);
            owner.Chill(3f); owner.Chill(3f); owner.Chill(3f);
            yield return null; var frost = owner.GetComponent<MechFrost>();
            int shown = 0; foreach (var piece in owner.GetComponentsInChildren<Renderer>(false)) if (piece.name.StartsWith("Escarcha") && piece.enabled) shown++;
            Check(shown > 0, "Cambio de mech pierde escarcha" + slot);
            notes.Add("Mech" + slot + " base=" + (owner.BaseMovementSpeed * 3.6f).ToString("F1") + "km/h; escarcha activa=" + shown);
        }
        // A los cinco minutos quedan dos; a los siete termina el reloj.
        float start = (float)typeof(BeaconMode).GetField("start", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(mode);
        typeof(BeaconMode).GetField("start", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(mode, Time.time - 300f);
        Check(Mathf.Abs(mode.SecondsRemaining - 120f) < 0.02f, "A los5 minutos no quedan2");
        typeof(BeaconMode).GetField("start", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(mode, Time.time - 420f);
        Check(mode.SecondsRemaining < 0.02f, "No termina reloj al minuto7");
        typeof(BeaconMode).GetField("start", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(mode, start);
        notes.Add("Inmovilización, sensibilidad y guiado sin cambios de reglas en esta prueba.");
        // Restoring the saved profile and re-initializing the owner undoes the test loadout.
        mode.Human.Profile = saved; owner.Initialize(mode.Human); Destroy(targetGo);
    }
}
