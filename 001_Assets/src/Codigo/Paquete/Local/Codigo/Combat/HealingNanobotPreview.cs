/*
 * Runs a capture of the healing dome's nanobot effect when the command line asks for one. Boot
 * reads the output folder, seed and team from the arguments and spawns a holder object. Start
 * waits, finds the first living target of that team, creates a dome at its position, and takes
 * screenshots at fixed moments while logging particle and repair counts. Once the longest particle
 * life has passed, it checks whether the visual's host object or the dome still exists, writes
 * PASS or FAIL to a text report, and quits with exit code 0 or 1.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;

/// <summary>Work-only presentation probe for 015. It never participates in elimination, score,
/// replay, network or balance flow.</summary>
public sealed class HealingNanobotPreview : MonoBehaviour
{
    /// <summary>
    /// Stays 15 only when the seed flag is absent; a present but unparsable value leaves 0, because
    /// TryParse zeroes its out argument.
    /// </summary>
    int seed = 15;
    string folder;
    int team;

    /// <summary>Starts the preview only when the command line asks for it, with an optional
    /// seed and team.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot()
    {
        var args = Environment.GetCommandLineArgs();
        int index = Array.IndexOf(args, "-lanratix-nanobot015");
        // The folder must follow the flag; without it no holder is created and the preview never
        // runs.
        if (index < 0 || index + 1 >= args.Length) return;
        var holder = new GameObject("Muestra nanobots 015");
        var preview = holder.AddComponent<HealingNanobotPreview>();
        preview.folder = args[index + 1];
        int seedIndex = Array.IndexOf(args, "-lanratix-nanobot015-seed");
        if (seedIndex >= 0 && seedIndex + 1 < args.Length) int.TryParse(args[seedIndex + 1], out preview.seed);
        int teamIndex = Array.IndexOf(args, "-lanratix-nanobot015-team");
        if (teamIndex >= 0 && teamIndex + 1 < args.Length) int.TryParse(args[teamIndex + 1], out preview.team);
    }

    IEnumerator Start()
    {
        // Unscaled wait, so a zero time scale does not stall the start.
        yield return new WaitForSecondsRealtime(2f);
        Directory.CreateDirectory(folder);
        // Fixes the global random sequence that the visual's mist jitter draws from.
        UnityEngine.Random.InitState(seed);
        PracticeTarget ally = null;
        foreach (var candidate in FindObjectsByType<PracticeTarget>())
            if (candidate.IsAlive && candidate.Team == team) { ally = candidate; break; }
        if (ally == null)
        {
            File.WriteAllText(Path.Combine(folder, "nanobot015.txt"), "FAIL\nNo hay PracticeTarget vivo del equipo " + team);
            Application.Quit(1);
            yield break;
        }

        var dome = HealingDome.Create(ally.transform.position, team, null);
        // The visual may be missing; the log then records -1 for both counts.
        var visual = dome.GetComponentInChildren<HealingNanobotVisual>();
        float t0 = Time.time;
        string log = "seed " + seed + " unity " + Application.unityVersion +
                     " budget mist/area/ally/sparks/max " +
                     HealingNanobotVisual.MistParticles + "/" +
                     HealingNanobotVisual.AreaMotes + "/" +
                     HealingNanobotVisual.MotesPerAlly + "/" +
                     HealingNanobotVisual.SparksPerAlly + "/" +
                     HealingNanobotVisual.MaxAllies + "\n";
        // Seconds of scaled game time since the dome was created; 14.6 names its file
        // "nanobot015-t14.6.png".
        float[] moments = { 1f, 3f, 6f, 12f, 14.6f };
        foreach (float at in moments)
        {
            while (Time.time - t0 < at) yield return null;
            // Waiting for end of frame lets the screenshot include the fully rendered frame.
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(folder, "nanobot015-t" + at.ToString("0.0") + ".png"));
            log += "t=" + at + " particulas=" +
                   (visual != null ? visual.LiveParticles : -1) + " aliados reparando=" +
                   (visual != null ? visual.ActiveRepairs : -1) + "\n";
        }
        // Scaled wait of MaxLife + 1, which is 4.2 seconds with the current constants.
        yield return new WaitForSeconds(HealingNanobotVisual.MaxLife + 1f);
        // Either the visual's host, found by its exact name, or a dome object that is not yet
        // destroyed counts as leftovers.
        bool leaked = GameObject.Find("Tesla · nanobots y bruma verde (solo visual)") != null || dome != null;
        log += "restos tras expirar: " + leaked + "\n";
        File.WriteAllText(Path.Combine(folder, "nanobot015.txt"), (leaked ? "FAIL" : "PASS (solo limpieza; la calidad visual la decide Ixtetro)") + "\n" + log);
        Application.Quit(leaked ? 1 : 0);
    }
}
