/*
 * Keeps one announcer, created on first use, that shows a title banner for 3.2 seconds of unscaled
 * time and queues a matching voice clip for a kill count. Counts past ten reuse the tenth clip and
 * add the count to the title. Show creates the announcer if needed, sets title and timestamp,
 * enqueues the clip and passes the count to ArenaTitanThunder. Update then plays queued clips one
 * at a time, Draw paints the banner while it is visible, and Reset clears banner, queue and
 * current voice. A second component runs only in player builds launched with a flag followed by an
 * output path; it drives these paths through BattleRanking and writes a PASS or FAIL report before
 * quitting.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Lanratix V3.1: local megaphone, one to ten kills.
/// </summary>
public sealed class KillStreakAnnouncement : MonoBehaviour
{
    /// <summary>
    /// The single live announcer, set in Awake and cleared in OnDestroy only while it still points
    /// at the component being destroyed.
    /// </summary>
    static KillStreakAnnouncement instance;

    /// <summary>
    /// Banner texts indexed by kill count minus one; must stay parallel to clips and ten long to
    /// match announcements.
    /// </summary>
    static readonly string[] titles =
    {
        "KILL", "DOUBLE KILL", "TRIPLE KILL", "AWESOME", "GOD LIKE",
        "UNSTOPPABLE", "ANNIHILATOR", "WAR MACHINE", "APOCALYPSE", "ARENA TITAN"
    };

    /// <summary>
    /// Resource names under Audio/Announcements, in the same order as titles.
    /// </summary>
    static readonly string[] clips =
    {
        "KillLaugh", "DoubleKill", "TripleKill", "Awesome", "GodLike",
        "Unstoppable", "Annihilator", "WarMachine", "Apocalypse", "ArenaTitan"
    };
    /// <summary>
    /// One preloaded clip per entry of clips; an entry stays null when its resource is missing.
    /// </summary>
    readonly AudioClip[] announcements = new AudioClip[10];
    /// <summary>
    /// Voice lines waiting for the AudioSource to go idle; Show keeps at most three and drops the
    /// oldest.
    /// </summary>
    readonly Queue<AudioClip> pending = new Queue<AudioClip>();
    AudioSource voice;
    string title;
    /// <summary>
    /// Unscaled time of the last Show; a value far in the past keeps Visible false until the first
    /// kill, and Reset restores it.
    /// </summary>
    float shownAt = -100f;
    Font font;

    /// <summary>
    /// Counts 1 to 10 read the table, and above ten the count is appended, so 11 gives "ARENA TITAN
    /// ×11"; zero or negative gives an empty string.
    /// </summary>
    public static string TitleFor(int kills) =>
        kills > 0 ? (kills <= titles.Length ? titles[kills - 1] : "ARENA TITAN ×" + kills) : "";

    /// <summary>
    /// Clamps to the last name, so 11 and 25 both give "ArenaTitan"; below one returns null.
    /// </summary>
    public static string ClipFor(int kills) =>
        kills >= 1 ? clips[Mathf.Min(kills, clips.Length) - 1] : null;

    /// <summary>
    /// Uses unscaled time, so a paused or slowed timescale neither freezes nor stretches the
    /// banner.
    /// </summary>
    public static bool Visible =>
        instance != null && Time.unscaledTime - instance.shownAt < 3.2f;

    public static bool Speaking => instance != null && instance.voice != null &&
                                   instance.voice.isPlaying;

    static void Ensure()
    {
        // AddComponent runs Awake at once on the new active object, so instance is set before Show
        // reads it.
        if (instance == null) new GameObject("Anuncios de racha").AddComponent<KillStreakAnnouncement>();
    }

    /// <summary>Leaves no stale announcement or old voice line at a match boundary.</summary>
    public static void Reset()
    {
        // Thunder is reset even when no announcer exists yet.
        ArenaTitanThunder.Reset();
        if (instance == null) return;
        instance.shownAt = -100f;
        instance.pending.Clear();
        instance.voice.Stop();
    }

    /// <summary>
    /// Called by a real scene so the first kill pays no decompression|initialization cost.
    /// </summary>
    public static void Preload() => Ensure();

    public static void Show(int kills)
    {
        // A zero or negative count shows nothing and queues nothing.
        if (kills < 1) return;
        Ensure();
        instance.title = TitleFor(kills);
        instance.shownAt = Time.unscaledTime;
        // Counts above ten reuse the tenth clip, matching ClipFor.
        AudioClip clip = instance.announcements[Mathf.Min(kills, 10) - 1];
        // A missing clip only logs a warning; the banner still shows.
        if (clip != null)
        {
            // When three lines are already waiting, a burst of kills drops the oldest so the voice
            // does not fall far behind; eight rapid calls leave three queued.
            if (instance.pending.Count >= 3) instance.pending.Dequeue();
            instance.pending.Enqueue(clip);
        }
        else Debug.LogWarning("[RACHA] Falta el audio " + ClipFor(kills) + ".");
        // Thunder receives every count; the test expects it to fire only from twelve kills on.
        ArenaTitanThunder.Trigger(kills);
    }

    void Awake()
    {
        instance = this;
        voice = gameObject.AddComponent<AudioSource>();
        voice.playOnAwake = false;
        // Non-spatial, so the line sounds the same wherever the listener is, and priority 1 puts
        // it near the top of Unity's voice priority.
        voice.spatialBlend = 0f;
        voice.priority = 1;
        for (int i = 0; i < clips.Length; i++)
        {
            announcements[i] = Resources.Load<AudioClip>("Audio/Announcements/" + clips[i]);
            // Loading the data here keeps the first playback from paying the load cost.
            if (announcements[i] != null) announcements[i].LoadAudioData();
        }
    }

    void Update()
    {
        // Volume follows the master and effects settings every frame and drops to a fifth while
        // the end-of-battle screen is speaking.
        voice.volume = CombatAudio.Master * CombatAudio.Effects * 0.90f *
                       (BattleEndScreen.Speaking ? 0.20f : 1f);
        // A queued clip starts only when the voice is idle, so lines play back to back instead of
        // cutting each other off.
        if (voice.isPlaying || pending.Count == 0) return;
        voice.clip = pending.Dequeue();
        voice.Play();
        Debug.Log($"[RACHA] Audio={voice.clip.name} | activo={voice.isActiveAndEnabled} | " +
                  $"volumen={voice.volume:F2} | listener={AudioListener.volume:F2} | pausa={AudioListener.pause}");
    }
    public static void Draw(float width)
    {
        if (!Visible) return;
        instance.DrawBanner(width);
    }
    void DrawBanner(float width)
    {
        if (font == null) font = Resources.Load<Font>("UI/MenuFont");
        float age = Time.unscaledTime - shownAt;
        // Alpha ramps in over the first 1/9 s and out over the last 1/3 s: at age 0.05 it is 0.45,
        // at age 3.0 it is 0.6, and it is 1 from about 0.11 to 2.87.
        float visible = Mathf.Min(1f, age * 9f) * Mathf.Clamp01((3.2f - age) * 3f);
        GUIStyle style = new GUIStyle(GUI.skin.label)
        {
            font = font, fontSize = 34, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter
        };
        // A 370 by 58 box centred on width, 106 pixels from the top.
        Rect bounds = new Rect(width / 2f - 185f, 106f, 370f, 58f);
        // Glow layer: offsets of 7, 5 and 3 pixels in eight directions draw 24 faint copies whose
        // alphas stack around the text.
        for (int layer = 7; layer >= 2; layer -= 2)
        {
            style.normal.textColor = new Color(.02f, .30f, 1f, visible * .10f);
            foreach (Vector2 side in new[]
                {Vector2.up, Vector2.down, Vector2.left, Vector2.right,
                 new Vector2(1, 1), new Vector2(-1, 1), new Vector2(1, -1), new Vector2(-1, -1)})
                GUI.Label(new Rect(bounds.position + side * layer, bounds.size),
                          title, style);
        }
        // A dark shadow offset by (2, 4) comes first, then the main blue text, then a pale copy
        // one pixel higher as a highlight.
        style.normal.textColor = new Color(.015f, .06f, .23f, visible);
        GUI.Label(new Rect(bounds.x + 2f, bounds.y + 4f, bounds.width, bounds.height), title, style);
        style.normal.textColor = new Color(.15f, .65f, 1f, visible);
        GUI.Label(bounds, title, style);
        style.normal.textColor = new Color(.65f, .93f, 1f, visible);
        GUI.Label(new Rect(bounds.x, bounds.y - 1f, bounds.width, bounds.height), title, style);
    }
    void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>Launch automation for all ten titles and restart semantics.</summary>
public sealed class KillStreakSmokeCheck : MonoBehaviour
{
    /// <summary>
    /// Flags for reading the announcer's private queue by reflection.
    /// </summary>
    const System.Reflection.BindingFlags Fields = System.Reflection.BindingFlags.Instance |
                                                  System.Reflection.BindingFlags.NonPublic;
    string output;
    readonly List<string> errors = new List<string>();
    int checks;
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot()
    {
        // Runs only in player builds, and only when the flag is followed by an output path.
        if (Application.isEditor) return;
        var args = System.Environment.GetCommandLineArgs();
        int i = System.Array.IndexOf(args, "-lanratix-streak-smoke");
        if (i < 0 || i + 1 >= args.Length) return;
        new GameObject("Prueba de anuncios de racha")
            .AddComponent<KillStreakSmokeCheck>().output = args[i + 1];
    }

    /// <summary>
    /// Counts every check and keeps the label of each failure for the report.
    /// </summary>
    void Check(bool ok, string label) { checks++; if (!ok) errors.Add(label); }

    System.Collections.IEnumerator Start()
    {
        yield return new WaitForSecondsRealtime(2f);
        // Expected titles are kept apart from the announcer's own table, so a change there is
        // caught.
        string[] titles =
        {
            "KILL", "DOUBLE KILL", "TRIPLE KILL", "AWESOME", "GOD LIKE",
            "UNSTOPPABLE", "ANNIHILATOR", "WAR MACHINE", "APOCALYPSE", "ARENA TITAN"
        };
        var attacker = new PilotState { Name = "Prueba", IsHuman = true, Team = 0,
                                        ScoringActive = true, Profile = new HangarProfile() };
        var enemy = new PilotState { Name = "Enemigo", Team = 1, ScoringActive = true };
        var ally = new PilotState { Name = "Aliado", Team = 0, ScoringActive = true };
        // Opens run 0 for the test pilot; the kills below are credited to it.
        attacker.BeginMechRun(0);
        for (int kill = 1; kill <= 10; kill++)
        {
            Check(KillStreakAnnouncement.TitleFor(kill) == titles[kill - 1],
                  "Titulo incorrecto " + kill);
            var clip = Resources.Load<AudioClip>(
                "Audio/Announcements/" + KillStreakAnnouncement.ClipFor(kill));
            Check(clip != null, "Voz ausente " + kill);
            if (clip != null)
            {
                clip.LoadAudioData();
                yield return null;
                // Each clip must be loaded one frame later and last between 0.2 and 5 seconds.
                Check(clip.loadState == AudioDataLoadState.Loaded && clip.length > .2f &&
                      clip.length < 5f, "Audio no cargado/duracion incorrecta " + kill);
                var samples = new float[clip.samples * clip.channels];
                bool read = clip.GetData(samples, 0);
                float peak = 0f;
                foreach (float sample in samples)
                {
                    // A NaN or infinite sample sets peak to -1, which fails the next check.
                    if (float.IsNaN(sample) || float.IsInfinity(sample)) { peak = -1f; break; }
                    peak = Mathf.Max(peak, Mathf.Abs(sample));
                }
                // A peak above 0.02 rejects near-silent clips, and a peak of at most 1 rejects
                // out-of-range samples.
                Check(read && peak > .02f && peak <= 1f, "Audio silencioso/invalido " + kill);
            }
            BattleRanking.RecordKill(attacker, enemy);
            Check(attacker.CurrentRun.Kills == kill, "No avanza racha " + kill);
            Check(KillStreakAnnouncement.Visible, "No muestra anuncio " + kill);
            Check(ArenaTitanThunder.TriggerCount == 0, "Trueno antes de baja doce " + kill);
            var active = FindAnyObjectByType<KillStreakAnnouncement>();
            var pending = (Queue<AudioClip>)typeof(KillStreakAnnouncement)
                .GetField("pending", Fields).GetValue(active);
            // FindLast with an always-true predicate returns the newest entry, which must be this
            // kill's clip.
            Check(pending.Count > 0 && System.Array.FindLast(pending.ToArray(), v => true) == clip,
                  "Encola voz incorrecta " + kill);
            // Resetting after every kill empties the queue so each check sees only its own clip,
            // while the streak keeps counting.
            KillStreakAnnouncement.Reset();
            Check(!KillStreakAnnouncement.Visible && pending.Count == 0 &&
                  !KillStreakAnnouncement.Speaking,
                  "Reset no limpia voz y texto " + kill);
        }
        BattleRanking.RecordKill(attacker, enemy);
        Check(attacker.CurrentRun.Kills == 11 &&
              KillStreakAnnouncement.TitleFor(11) == "ARENA TITAN ×11", "No continua contador 11");
        var announcer = FindAnyObjectByType<KillStreakAnnouncement>();
        var queue = (Queue<AudioClip>)typeof(KillStreakAnnouncement)
            .GetField("pending", Fields).GetValue(announcer);
        // Kill eleven must queue the tenth clip exactly once, since the last Reset emptied the
        // queue.
        Check(queue.Count == 1 && queue.Peek().name == "ArenaTitan" &&
              KillStreakAnnouncement.ClipFor(11) == "ArenaTitan", "No anuncia la baja once");
        for (int kills = 12; kills <= 25; kills++)
        {
            // Each Reset also clears the thunder count, so exactly one trigger is expected for
            // each kill from 12 to 25.
            KillStreakAnnouncement.Reset();
            BattleRanking.RecordKill(attacker, enemy);
            Check(attacker.CurrentRun.Kills == kills &&
                  KillStreakAnnouncement.TitleFor(kills) == "ARENA TITAN ×" + kills,
                  "No sigue contador " + kills);
            Check(queue.Count == 1 && queue.Peek().name == "ArenaTitan",
                  "No repite voz Titan " + kills);
            Check(ArenaTitanThunder.TriggerCount == 1,
                  "No agrega trueno a la baja " + kills);
        }
        KillStreakAnnouncement.Reset();
        // Eight announcements with no Update in between test the three-entry cap.
        for (int k = 0; k < 8; k++) KillStreakAnnouncement.Show(26 + k);
        Check(queue.Count == 3, "Cola de voces no queda acotada ante bajas simultaneas");
        int count = attacker.CurrentRun.Kills;
        // A same-team kill must not advance the streak.
        BattleRanking.RecordKill(attacker, ally);
        Check(attacker.CurrentRun.Kills == count, "Puntua aliado");
        var previous = attacker.CurrentRun;
        attacker.BeginMechRun(1);
        Check(attacker.CurrentRun.Kills == 0 && !KillStreakAnnouncement.Visible,
              "Nuevo mech hereda racha");
        // A kill credited to the previous run must leave the new run and the banner untouched.
        BattleRanking.RecordKill(attacker, enemy, previous);
        Check(attacker.CurrentRun.Kills == 0 && !KillStreakAnnouncement.Visible,
              "Proyectil de mech anterior anuncia racha nueva");
        BattleRanking.RecordKill(attacker, enemy);
        Check(attacker.CurrentRun.Kills == 1 && KillStreakAnnouncement.Visible,
              "No reinicia en Kill");
        // Starting a new battle must clear both banner and queue.
        attacker.ResetBattleRuns();
        Check(!KillStreakAnnouncement.Visible && queue.Count == 0, "Nueva partida no limpia anuncios");
        var thunder = Resources.Load<AudioClip>("Audio/Announcements/ArenaTitanThunder");
        Check(thunder != null, "Falta audio de trueno");
        if (thunder != null)
        {
            thunder.LoadAudioData();
            yield return null;
            // The thunder must be stereo, 4 to 7 seconds long, and peak between 0.1 and 0.9.
            Check(thunder.channels == 2 && thunder.length > 4f && thunder.length < 7f,
                  "Trueno no conserva cola estéreo");
            var data = new float[thunder.samples * thunder.channels];
            Check(thunder.GetData(data, 0), "No lee audio de trueno");
            float peak = 0f;
            foreach (float sample in data) peak = Mathf.Max(peak, Mathf.Abs(sample));
            Check(peak > .1f && peak < .9f, "Trueno satura o es silencioso");
        }
        Check(ArenaTitanThunder.TriggerCount == 0 && !ArenaTitanThunder.Playing,
              "Reset no detiene trueno");
        Check(KillStreakAnnouncement.TitleFor(0) == "" &&
              KillStreakAnnouncement.ClipFor(0) == null, "Racha cero produce anuncio");
        // The report gives verdict, version, check count and each failure label; the exit code is
        // 0 on pass and 1 on failure.
        System.IO.File.WriteAllText(output, (errors.Count == 0 ? "PASS" : "FAIL") +
            "\nVersion: " + Application.version + "\nComprobaciones: " + checks +
            "\nErrores: " + errors.Count + "\n" + string.Join("\n", errors));
        Application.Quit(errors.Count == 0 ? 0 : 1);
    }
}
