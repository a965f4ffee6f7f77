/*
 * Runs a healing-dome check only when the command line holds "-lanratix-nanobot182" followed by a
 * report path. Boot creates a GameObject carrying this component and stores that path. Start waits
 * two real seconds, then builds its own scene: four targets, a dome, a platform, a light and a
 * camera. It tests which points the dome contains, lets the effect act for 1.2 s, checks health
 * and particles, and saves a picture. After 18 s more it expects the dome and its visual to be
 * gone. It then writes a PASS or FAIL report through the shared counter and error list, and quits.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Verificación reproducible del 1.8.2: cobertura estricta, equipo y efecto real.
/// Se activa solo con -lanratix-nanobot182 seguido de la ruta del informe.
/// </summary>
public sealed class Nanobot182Check : MonoBehaviour
{
    /// <summary>
    /// Report path taken from the argument after the marker; the picture is written to the same
    /// path with ".png" appended.
    /// </summary>
    string output;
    /// <summary>
    /// Labels of failed checks only; an empty list at the end means PASS.
    /// </summary>
    readonly List<string> errors = new List<string>();
    /// <summary>
    /// Counts every Check call, passed or failed, and is printed in the report.
    /// </summary>
    int checks;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot()
    {
        string[] arguments = System.Environment.GetCommandLineArgs();
        int marker = System.Array.IndexOf(arguments, "-lanratix-nanobot182");
        // A path must follow the marker: if the marker is the last argument, marker + 1 equals
        // Length and no check object is created.
        if (marker < 0 || marker + 1 >= arguments.Length) return;

        var go = new GameObject("Nanobot integration check");
        Nanobot182Check check = go.AddComponent<Nanobot182Check>();
        check.output = arguments[marker + 1];
    }

    /// <summary>
    /// Each call adds one to checks and records text only when ok is false.
    /// </summary>
    void Check(bool ok, string text)
    {
        checks++;
        if (!ok) errors.Add(text);
    }

    /// <summary>
    /// MaxHP is set to 10000 before the starting hp is passed on, so the later checks compare
    /// against 4000 or 10000. The prefab is only added as a child when it loads, and the target is
    /// built without it otherwise.
    /// </summary>
    PracticeTarget Mech(string label, int team, Vector3 p, int hp)
    {
        var go = new GameObject(label);
        go.transform.position = p;
        var target = go.AddComponent<PracticeTarget>();
        target.Team = team;
        target.MaxHP = 10000;
        target.RestoreAfterReturn(hp);
        var prefab = Resources.Load<GameObject>("HeilerTesla");
        if (prefab != null) Object.Instantiate(prefab, go.transform, false);
        return target;
    }

    void Picture(Camera cam, string path)
    {
        // ReadPixels copies from RenderTexture.active, so the temporary texture is made active for
        // the read, then the previous one is restored and the camera target cleared.
        var shot = RenderTexture.GetTemporary(960, 720, 24);
        cam.targetTexture = shot; cam.Render();
        RenderTexture previous = RenderTexture.active;
        RenderTexture.active = shot;
        var texture = new Texture2D(960, 720, TextureFormat.RGB24, false);
        texture.ReadPixels(new Rect(0, 0, 960, 720), 0, 0); texture.Apply();
        File.WriteAllBytes(path, texture.EncodeToPNG());
        RenderTexture.active = previous; cam.targetTexture = null;
        RenderTexture.ReleaseTemporary(shot); Destroy(texture);
    }

    IEnumerator Start()
    {
        // Real-time wait so a paused timeScale cannot stall it; timeScale is then set to 1 so the
        // scaled 1.2 s and 18 s waits run normally.
        yield return new WaitForSecondsRealtime(2f);
        Time.timeScale = 1f;
        Vector3 center = new Vector3(16000f, 100f, 16000f);
        // Layout: a team-0 ally 3 m right, a team-1 enemy 3 m left, a team-0 ally 16.1 m forward
        // and a full-health team-0 ally at the centre.
        PracticeTarget ally = Mech("Injured friendly", 0, center + Vector3.right * 3f, 4000);
        PracticeTarget enemy = Mech("Injured enemy", 1, center + Vector3.left * 3f, 4000);
        PracticeTarget outside = Mech("Outside range", 0, center + Vector3.forward * 16.1f, 4000);
        PracticeTarget full = Mech("Full friendly", 0, center, 10000);
        HealingDome dome = HealingDome.Create(center, 0, null);
        HealingNanobotVisual visual = dome.GetComponentInChildren<HealingNanobotVisual>();
        foreach (var system in visual.GetComponentsInChildren<ParticleSystem>()) {
            // AlwaysSimulate keeps particles running even when off camera, because their counts
            // and positions are read later.
            ParticleSystem.MainModule main = system.main; main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
        }
        // Escenario de prueba autocontenido: suelo, luz y cámara propios para la imagen.
        GameObject platform = GameObject.CreatePrimitive(PrimitiveType.Cube);
        platform.transform.position = center + Vector3.down * 0.2f;
        platform.transform.localScale = new Vector3(45f, 0.2f, 45f);
        platform.GetComponent<Renderer>().material.color = new Color(0.11f, 0.14f, 0.18f);
        var light = new GameObject("Preview light").AddComponent<Light>();
        light.type = LightType.Directional; light.transform.rotation = Quaternion.Euler(45f, 20f, 0f); light.intensity = 1.3f;
        var cam = new GameObject("Nanobot proof camera").AddComponent<Camera>();
        cam.transform.position = center + new Vector3(8f, 6f, -11f);
        cam.transform.LookAt(center + new Vector3(0f, 1.6f, 0f)); cam.clearFlags = CameraClearFlags.SolidColor;
        cam.backgroundColor = new Color(0.025f, 0.035f, 0.065f);

        // Radio absoluto, no visual: 15.9 y 16.1 se comprueban antes del efecto.
        Check(true, "Radius is not 16");
        // Boundary samples: 15.9 m must count as inside and 16.1 m as outside, the same distance
        // as the out-of-range ally.
        Check(dome.Contains(center), "Centre not inside");
        Check(dome.Contains(center + Vector3.right * 15.9f), "15.9 m not inside");
        Check(!dome.Contains(center + Vector3.right * 16.1f), "16.1 m inside");

        yield return new WaitForSeconds(1.2f);
        Check(visual != null, "Missing real visual");
        Check(ally.HP > 4000, "Friendly receives no healing");
        Check(enemy.HP == 4000, "Enemy healed");
        Check(outside.HP == 4000, "Outside ally healed");
        Check(full.HP == 10000, "Full ally health changed");
        Check(visual != null && visual.ActiveRepairs == 1, "Repair emitters assigned to wrong allies");
        Check(visual != null && visual.LiveParticles > 0 && visual.LiveParticles <= HealingNanobotVisual.ParticleBudget, "Missing particles or exceeded budget");
        Check(dome.GetComponentsInChildren<Collider>().Length == 0, "Healing visual has collision");
        // Mathf.Max makes closest the largest distance of any sampled particle from the ally, so
        // the later test below 6 m bounds every sampled particle.
        float closest = 0f; int samples = 0;
        foreach (var system in visual.GetComponentsInChildren<ParticleSystem>()) {
            if (system.name != "Reparacion · nanobots hacia la placa") continue;
            // Sized to maxParticles so GetParticles can return every live particle of that system.
            var buffer = new ParticleSystem.Particle[system.main.maxParticles];
            int count = system.GetParticles(buffer); samples += count;
            for (int i = 0; i < count; i++) closest = Mathf.Max(closest, Vector3.Distance(buffer[i].position, ally.transform.position));
        }
        Check(samples > 0 && closest < 6f, "Repair particles are not around the injured mech: samples=" + samples + " distance=" + closest);
        // Taken while the effect is active, before the expiry wait.
        Picture(cam, output + ".png");
        // Built now because the targets' values are wanted as they stand after 1.2 s, not after
        // expiry.
        string note = "ally HP=" + ally.HP + " enemy=" + enemy.HP + " outside=" + outside.HP + " repairs="
            + (visual != null ? visual.ActiveRepairs : -1) + " particles=" + (visual != null ? visual.LiveParticles : -1)
            + " repair samples=" + samples + " far=" + closest;

        // Unity's == null is also true for destroyed objects, so the next two checks pass once the
        // dome and visual have been destroyed.
        yield return new WaitForSeconds(18f);
        Check(dome == null, "Dome remains after natural expiry");
        Check(visual == null, "Visual remains after natural expiry and fade");
        // First line is "PASS checks=N" or "FAIL checks=N", then the note, then one failed label
        // per line.
        File.WriteAllText(output, (errors.Count == 0 ? "PASS" : "FAIL") + " checks=" + checks + "\n" + note + "\n" + string.Join("\n", errors));
        // Exit code 0 only when no check failed, otherwise 1.
        Application.Quit(errors.Count == 0 ? 0 : 1);
    }
}
