/*
 * A single audio object, created on first use, mixes all battle sound through three channels. One
 * non-spatial radio channel carries orders, the countdown and alerts. A pool of 24 positional
 * voices plays one-shot effects, and looping motor sources hang on missiles, mechs and barriers.
 * Music comes from a looping per-map theme, a gapless playlist, a hangar loop and entry music.
 * Static entry points call Initialize, which creates the object; its Awake sets instance, restores
 * saved levels and loads every clip. Each frame, Update polls the battle state, fades the music,
 * reapplies stored per-source gains times Effects and Master, and plays the queued two-minute
 * warning. The radio timestamps decide who may speak next.
 */
using System.Collections.Generic;
using UnityEngine;

public class CombatAudio : MonoBehaviour
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy. Static methods call Initialize first, and adding the
    /// component runs Awake at once, so instance is assigned before they read it.
    /// </summary>
    private static CombatAudio instance;
    /// <summary>
    /// These defaults match the PlayerPrefs fallbacks in Awake, which overwrites them as soon as
    /// the object exists.
    /// </summary>
    public static float Master = 1;
    public static float Effects = 1;
    public static float Music = 0.22f;
    public static float Voice = 0.8f;
    // Opcional: escuchar también las órdenes vocales generadas de los robots.
    public static bool BotVoices;
    AudioSource radio;
    /// <summary>
    /// Indexed by command minus one, so it holds commands 1 to 5; a clip that fails to load stays
    /// null and that command stays silent.
    /// </summary>
    AudioClip[] orders = new AudioClip[5];
    AudioClip[] countdown = new AudioClip[5];
    AudioClip go, critical, twoMinutes;
    /// <summary>
    /// Set by TwoMinutesRemaining and consumed by Update once the radio is idle; cleared whenever
    /// no battle is active, so a stale warning never plays later.
    /// </summary>
    bool pendingTwoMinutes;
    BeaconMode mode;
    /// <summary>
    /// Per-speaker cooldown keyed by pilot name. Two pilots with the same name share one 5-second
    /// cooldown.
    /// </summary>
    readonly Dictionary<string, float> speakerReady = new Dictionary<string, float>();
    /// <summary>
    /// Base gain given by Play to each pool voice. Update multiplies it by Effects, Master and the
    /// thunder factor every frame, so slider changes reach sounds that are already playing.
    /// </summary>
    readonly Dictionary<AudioSource, float> effectGain = new Dictionary<AudioSource, float>();
    readonly List<AudioSource> voices = new List<AudioSource>();
    readonly List<AudioSource> motors = new List<AudioSource>();
    /// <summary>
    /// Sources with no entry here fall back to 0.12 in Update; the flight loops added by Shot are
    /// handled this way.
    /// </summary>
    readonly Dictionary<AudioSource, float> motorGain = new Dictionary<AudioSource, float>();
    // One global radio channel: a new human order or countdown can interrupt a
    // bot order. Automatic voices must never interrupt one another.
    float radioReady, botReady;
    /// <summary>
    /// Unscaled time until the critical-health alert, plus 0.4 s, is over. Until then, orders, a
    /// repeat alert and the two-minute warning are all held back.
    /// </summary>
    float criticalUntil;
    /// <summary>
    /// True only while the clip on the radio is a bot order, which is the one case a human order
    /// may cut off.
    /// </summary>
    bool radioIsBot;
    AudioClip guidedLaunch, guidedMotor, cryoImpact, barrierHum;
    AudioClip starBreakerLaunch;
    AudioClip launch, impact, destruction, flight, nemesisRay, nemesisPulse;
    AudioClip octopusStart, octopusFlight, octopusBoom;
    AudioSource hangarMusic;
    AudioClip marsBattleMusic, concordiaBattleMusic, canteraBattleMusic, minaBattleMusic, astilleroBattleMusic, esteroBattleMusic, foundryBattleMusic, mesasBattleMusic, terminalBattleMusic, puebloBattleMusic, eclipseBattleMusic, jardinBattleMusic;
    BattleEntryMusic entryMusic;
    float hangarGain;
    AudioSource music, musicNext;
    readonly List<AudioClip> battleTracks = new List<AudioClip>();
    /// <summary>
    /// playingTrack is the index now audible, nextTrack the index to queue after the one already
    /// scheduled, and nextBattleTrack the index the next battle starts from.
    /// </summary>
    int nextTrack, playingTrack, nextBattleTrack;
    bool wasBattle;
    /// <summary>
    /// DSP time at which the audible track ends and the already scheduled one takes over.
    /// </summary>
    double musicBoundary;
    bool playlistRunning;
    /// <summary>
    /// True while `music` loops a single map theme, for any map and not only Mars. It makes
    /// UpdatePlaylist skip restarting the same theme and tear it down when the map has no theme.
    /// </summary>
    bool marsOnly;
    DesertSurvey mars;
    /// <summary>
    /// Scaled-time deadline set after the player's own shots; before it, battle music is held at
    /// 0.8.
    /// </summary>
    float combatUntil;
    float musicGain;

    public static void BeginEntryMusic() { Initialize(); instance.entryMusic.Begin(); }

    public static void Initialize()
    {
        // AddComponent runs Awake synchronously, so instance is non-null when this returns.
        if (instance == null) new GameObject("Audio de batalla").AddComponent<CombatAudio>();
    }

    // Locución de cuenta atrás: interrumpe lo que suene en el canal de radio.
    public static void CountdownNumber(int number)
    {
        Initialize();
        // Numbers outside 1 to 5 map to null and are ignored. Unlike StartSignal, this leaves
        // radioReady alone, so only the still-playing clip holds off orders.
        var clip = number >= 1 && number <= 5 ? instance.countdown[number - 1] : null;
        if (clip == null) return;
        instance.radio.Stop();
        instance.radio.clip = clip;
        instance.radio.volume = Master * Voice * 0.85f;
        instance.radio.Play();
        instance.radioIsBot = false;
    }

    public static void StartSignal()
    {
        Initialize();
        var clip = instance.go;
        if (clip == null) return;
        instance.radio.Stop();
        instance.radio.clip = clip;
        instance.radio.volume = Master * Voice;
        instance.radio.Play();
        instance.radioIsBot = false;
        // Leaves a 0.4 s gap after the clip: a 1.2 s clip started at t = 10 keeps orders off the
        // idle radio until t = 11.6.
        instance.radioReady = Time.unscaledTime + clip.length + 0.4f;
    }

    // El aviso de los dos últimos minutos suena tras acabar el mensaje en
    // curso: se encola y Update lo reproduce.
    public static void TwoMinutesRemaining()
    {
        Initialize();
        instance.pendingTwoMinutes = true;
    }

    public static void CriticalHealth()
    {
        Initialize();
        var clip = instance.critical;
        // The same deadline acts as a repeat guard: calls while the alert plays, or within 0.4 s
        // after it, are dropped.
        if (clip == null || Time.unscaledTime < instance.criticalUntil) return;
        instance.radio.Stop();
        instance.radio.clip = clip;
        instance.radio.volume = Master * Voice * 0.85f;
        instance.radio.Play();
        instance.radioIsBot = false;
        instance.criticalUntil = Time.unscaledTime + clip.length + 0.4f;
        // Idle-radio orders also wait out the full alert plus gap.
        instance.radioReady = instance.criticalUntil;
    }

    void Awake()
    {
        instance = this;
        WeaponReadyAudio.Prepare(gameObject);
        Master = PlayerPrefs.GetFloat("Lanratix.Audio.Master", 1);
        Effects = PlayerPrefs.GetFloat("Lanratix.Audio.Effects", 1);
        Music = PlayerPrefs.GetFloat("Lanratix.Audio.Music", 0.22f);
        Voice = PlayerPrefs.GetFloat("Lanratix.Audio.Voice", 0.8f);
        BotVoices = PlayerPrefs.GetInt("Lanratix.Audio.BotVoices", 0) == 1;
        gameObject.AddComponent<AudioSettingsMenu>();
        radio = gameObject.AddComponent<AudioSource>();
        radio.playOnAwake = false;
        radio.spatialBlend = 0;
        // In Unity a lower priority number is more important, so the radio is among the last
        // sources to be culled.
        radio.priority = 5;
        for (int i = 0; i < 5; i++)
            orders[i] = Resources.Load<AudioClip>("Audio/Orders/Order" + (i + 1));
        for (int i = 0; i < 5; i++)
            countdown[i] = Resources.Load<AudioClip>("Audio/Orders/Count" + (i + 1));
        go = Resources.Load<AudioClip>("Audio/Orders/Go");
        critical = Resources.Load<AudioClip>("Audio/Orders/CriticalHealth");
        twoMinutes = Resources.Load<AudioClip>("Audio/Orders/TwoMinutes");
        // Loading the data up front keeps the first playback of each spoken clip from waiting on a
        // load.
        if (twoMinutes != null) twoMinutes.LoadAudioData();
        foreach (var clip in orders) if (clip != null) clip.LoadAudioData();
        foreach (var clip in countdown) if (clip != null) clip.LoadAudioData();
        if (go != null) go.LoadAudioData();
        if (critical != null) critical.LoadAudioData();
        guidedLaunch = Resources.Load<AudioClip>("Audio/GemelasLaunch");
        guidedMotor = Resources.Load<AudioClip>("Audio/GemelasMotor");
        cryoImpact = Resources.Load<AudioClip>("Audio/GemelasCryoImpact");
        barrierHum = Resources.Load<AudioClip>("Audio/GuardianBarrier");
        octopusStart = Resources.Load<AudioClip>("Audio/OctopusActivate");
        octopusFlight = Resources.Load<AudioClip>("Audio/OctopusDash");
        octopusBoom = Resources.Load<AudioClip>("Audio/OctopusSonicBoom");
        nemesisRay = Resources.Load<AudioClip>("Audio/NemesisRay");
        nemesisPulse = Resources.Load<AudioClip>("Audio/NemesisPulse");
        starBreakerLaunch = Resources.Load<AudioClip>("Audio/StarBreakerLaunch");
        launch = Resources.Load<AudioClip>("Audio/StormLaunch");
        impact = Resources.Load<AudioClip>("Audio/StormImpact");
        destruction = Resources.Load<AudioClip>("Audio/MechDestruction");
        flight = Resources.Load<AudioClip>("Audio/StormFlight");
        // Paths that fail to load are skipped, so battleTracks can hold anywhere from zero to five
        // clips; the playlist indexes only what is present.
        string[] tracks = { "Audio/BattleMusic", "Audio/BattleMusic2", "Audio/BattleMusic3", "Audio/BattleMusic4", "Audio/BattleMusic5" };
        foreach (var path in tracks)
        {
            var clip = Resources.Load<AudioClip>(path);
            if (clip != null)
            {
                clip.LoadAudioData();
                battleTracks.Add(clip);
            }
        }
        // music and musicNext swap roles as tracks chain gaplessly. hangarMusic is separate and
        // loops on its own.
        music = CreateMusicSource();
        musicNext = CreateMusicSource();
        hangarMusic = CreateMusicSource();
        hangarMusic.loop = true;
        // Cada mapa usa un solo tema continuo.
        marsBattleMusic = Resources.Load<AudioClip>("Audio/Goliath");
        concordiaBattleMusic = Resources.Load<AudioClip>("Audio/Titan");
        canteraBattleMusic = Resources.Load<AudioClip>("Audio/Emergent");
        minaBattleMusic = Resources.Load<AudioClip>("Audio/Decoherence");
        astilleroBattleMusic = Resources.Load<AudioClip>("Audio/Juggernaut");
        jardinBattleMusic = Resources.Load<AudioClip>("Audio/SongOfTheForge");
        eclipseBattleMusic = Resources.Load<AudioClip>("Audio/EyesInTheVoid");
        puebloBattleMusic = Resources.Load<AudioClip>("Audio/RideTheWind");
        terminalBattleMusic = Resources.Load<AudioClip>("Audio/Simulacra");
        mesasBattleMusic = Resources.Load<AudioClip>("Audio/Legionnaire");
        foundryBattleMusic = Resources.Load<AudioClip>("Audio/Wayfarer");
        esteroBattleMusic = Resources.Load<AudioClip>("Audio/RaceTheSun");
        hangarMusic.clip = Resources.Load<AudioClip>("Audio/TheFury");
        if (hangarMusic.clip != null) hangarMusic.clip.LoadAudioData();
        entryMusic = gameObject.AddComponent<BattleEntryMusic>();
        entryMusic.Initialize();
        // Effect voices are child objects that Play moves to each sound's position, with
        // logarithmic rolloff from 7 to 125 units and no Doppler.
        for (int i = 0; i < 24; i++)
        {
            var sourceObject = new GameObject("Voz efectos " + i);
            sourceObject.transform.SetParent(transform);
            var source = sourceObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 1;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            source.minDistance = 7;
            source.maxDistance = 125;
            source.dopplerLevel = 0;
            voices.Add(source);
        }
    }

    public static void SaveLevels(float master, float effects, float background, float voice, bool bots)
    {
        // Values are clamped to 0 to 1 and take effect on running sources at the next Update,
        // before they are written to PlayerPrefs.
        Master = Mathf.Clamp01(master);
        Effects = Mathf.Clamp01(effects);
        Music = Mathf.Clamp01(background);
        Voice = Mathf.Clamp01(voice);
        BotVoices = bots;
        PlayerPrefs.SetFloat("Lanratix.Audio.Voice", Voice);
        PlayerPrefs.SetInt("Lanratix.Audio.BotVoices", bots ? 1 : 0);
        PlayerPrefs.SetFloat("Lanratix.Audio.Master", Master);
        PlayerPrefs.SetFloat("Lanratix.Audio.Effects", Effects);
        PlayerPrefs.SetFloat("Lanratix.Audio.Music", Music);
        PlayerPrefs.Save();
    }

    void Update()
    {
        // Each lookup is retried every frame until the object exists; while BeaconMode is missing,
        // battle stays false and all music fades out.
        if (mode == null) mode = FindAnyObjectByType<BeaconMode>();
        if (mars == null) mars = FindAnyObjectByType<DesertSurvey>();
        bool battle = mode != null && mode.IsBattleActive && !mode.Finished;
        entryMusic.Tick(mode, radio != null && radio.isPlaying && Voice > 0);
        UpdatePlaylist(battle);
        UpdateHangarMusic(mode != null && mode.WorkshopOpen);
        // Example with Master 1, Music 0.22, Fade 0 and no thunder: 0.22 × 0.55 = 0.121 while the
        // radio or an announcement speaks, 0.176 just after one's own shot, otherwise 0.22.
        // Outside battle the target is 0.
        float targetMusic = battle ? Master * Music * (1 - entryMusic.Fade)
            * (ArenaTitanThunder.Playing ? .25f : 1)
            * ((radio.isPlaying || KillStreakAnnouncement.Speaking) && Voice > 0 ? .55f : Time.time < combatUntil ? .8f : 1) : 0;
        // Falls at 2 per second but rises at only 0.2, so ducking from 0.22 to 0.121 takes about
        // 0.05 s, while a fade in from 0 to 0.22 takes 1.1 s.
        musicGain = Mathf.MoveTowards(musicGain, targetMusic, Time.unscaledDeltaTime * (targetMusic < musicGain ? 2 : .2f));
        music.volume = musicGain;
        musicNext.volume = musicGain;
        // Stops the playlist only after the fade reaches zero. Clearing playlistRunning makes the
        // next battle schedule from scratch.
        if (!battle && musicGain == 0 && playlistRunning) { music.Stop(); musicNext.Stop(); playlistRunning = false; }
        // Sources on missiles destroyed since the last frame compare equal to null and are dropped
        // before the loop touches them.
        motors.RemoveAll(source => source == null);
        foreach (var source in motors)
            source.volume = (motorGain.TryGetValue(source, out float gain) ? gain : .12f) * Effects * Master * (ArenaTitanThunder.Playing ? .4f : 1);
        foreach (var voice in voices)
            if (effectGain.TryGetValue(voice, out float gain)) voice.volume = gain * Effects * Master * (ArenaTitanThunder.Playing ? .35f : 1);
        if (!battle) pendingTwoMinutes = false;
        // Waits for the radio to be idle and for the critical alert lockout, but not for
        // radioReady, so it can follow a finished clip at once.
        if (pendingTwoMinutes && !radio.isPlaying && Time.unscaledTime >= criticalUntil && twoMinutes != null)
        {
            radio.clip = twoMinutes;
            radio.Play();
            radioIsBot = false;
            pendingTwoMinutes = false;
            radioReady = Time.unscaledTime + twoMinutes.length + 0.4f;
        }
        // Overwrites each frame whatever volume a caller gave the radio: 0.85 of Master × Voice
        // normally, and 0.25 while a kill-streak announcement speaks.
        radio.volume = Master * Voice * (KillStreakAnnouncement.Speaking ? .25f : .85f);
        // The countdown runs before the battle is active, so the radio is silenced only when
        // neither a battle nor a countdown is under way.
        if (!battle && (mode == null || !mode.IsCountingDown))
        {
            if (radio.isPlaying) radio.Stop();
        }
    }

    void UpdateHangarMusic(bool inHangar)
    {
        if (hangarMusic == null || hangarMusic.clip == null) return;
        // Fades in at 0.25 per second and out at 0.7, so a 0.22 target takes about 0.9 s to reach
        // and 0.3 s to clear.
        float target = inHangar ? Master * Music : 0;
        hangarGain = Mathf.MoveTowards(hangarGain, target, Time.unscaledDeltaTime * (target < hangarGain ? .7f : .25f));
        hangarMusic.volume = hangarGain;
        // Requiring target above zero keeps a muted music level from starting the hangar loop.
        if (inHangar && target > 0 && !hangarMusic.isPlaying) hangarMusic.Play();
        // Fuera del taller, el audio del hangar se detiene en cuanto termina de
        // apagarse.
        if (hangarGain == 0 && hangarMusic.isPlaying && !inHangar) hangarMusic.Stop();
    }

    /// <summary>
    /// Music sources start silent and non-looping at priority 10; Update's fade sets their real
    /// volume.
    /// </summary>
    AudioSource CreateMusicSource()
    {
        var source = gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = false;
        source.spatialBlend = 0;
        source.priority = 10;
        source.volume = 0;
        return source;
    }

    void UpdatePlaylist(bool battle)
    {
        var runtime = BattleMapRuntime.Current;
        bool concordia = battle && runtime != null && runtime.ActiveMap == BattleMapId.Concordia;
        bool astillero = battle && runtime != null && runtime.ActiveMap == BattleMapId.AstilleroOrbital;
        bool mina = battle && runtime != null && runtime.ActiveMap == BattleMapId.MinaEspacial;
        bool cantera = battle && runtime != null && runtime.ActiveMap == BattleMapId.CanteraBrasa;
        // Concordia is excluded by name. The `runtime ?` test falls back to DesertSurvey's
        // BattleOnly flag when no map runtime is present.
        bool mars = battle && !concordia && (runtime ? runtime.ActiveMap == BattleMapId.Marte : this.mars != null && this.mars.BattleOnly);
        bool estero = battle && runtime != null && runtime.ActiveMap == BattleMapId.EsteroDelSol;
        // The first match in this chain wins; a map with no match yields null and falls through to
        // the shuffled-free ordered playlist below.
        AudioClip currentMapMusic = battle && runtime != null && runtime.ActiveMap == BattleMapId.Jardin ? jardinBattleMusic
            : battle && runtime != null && runtime.ActiveMap == BattleMapId.Eclipse ? eclipseBattleMusic
            : battle && runtime != null && runtime.ActiveMap == BattleMapId.Pueblo ? puebloBattleMusic
            : battle && runtime != null && runtime.ActiveMap == BattleMapId.Terminal ? terminalBattleMusic
            : battle && runtime != null && runtime.ActiveMap == BattleMapId.Mesas ? mesasBattleMusic
            : battle && runtime != null && runtime.ActiveMap == BattleMapId.Fundicion ? foundryBattleMusic
            : estero ? esteroBattleMusic
            : astillero ? astilleroBattleMusic
            : mina ? minaBattleMusic
            : concordia ? concordiaBattleMusic
            : cantera ? canteraBattleMusic
            : mars ? marsBattleMusic
            : null;
        if (currentMapMusic != null)
        {
            // Restarts only on first entry or when the theme changes, so the same map's loop keeps
            // playing without a restart.
            if (!marsOnly || music.clip != currentMapMusic)
            {
                music.Stop();
                musicNext.Stop();
                playlistRunning = false;
                music.clip = currentMapMusic;
                music.loop = true;
                music.Play();
                marsOnly = true;
            }
            wasBattle = battle;
            // Returns before the playlist logic, so a themed map never schedules playlist tracks.
            return;
        }
        // Leaving a themed map resets loop, because the playlist reuses `music` as a one-shot
        // track. Clearing wasBattle keeps the track-advance rule below from firing for a themed
        // battle.
        if (marsOnly)
        {
            music.Stop();
            musicNext.Stop();
            music.loop = false;
            playlistRunning = false;
            marsOnly = false;
            wasBattle = false;
        }
        // Al terminar la batalla, la siguiente partida arranca con la pista que
        // sigue a la última que sonó.
        if (wasBattle && !battle && battleTracks.Count > 0)
            nextBattleTrack = (playingTrack + 1) % battleTracks.Count;
        wasBattle = battle;
        if (!battle || battleTracks.Count == 0) return;
        // La guerra no repite una canción sin recorrer las demás: las pistas se
        // encadenan en orden mientras dure la batalla.
        if (!playlistRunning)
        {
            // Scheduling 0.15 s ahead on the DSP clock lets both starts land sample-accurately.
            // The boundary is the clip length: 7,938,000 samples at 44,100 Hz gives 180 s.
            double now = AudioSettings.dspTime, start = now + 0.15;
            playingTrack = nextBattleTrack;
            music.clip = battleTracks[playingTrack];
            music.PlayScheduled(start);
            musicBoundary = start + (double)music.clip.samples / music.clip.frequency;
            // With five tracks, starting at 0 puts track 1 on musicNext and leaves nextTrack at 2.
            // With a single track, every index is 0 and the same clip repeats.
            nextTrack = (playingTrack + 1) % battleTracks.Count;
            musicNext.clip = battleTracks[nextTrack];
            musicNext.PlayScheduled(musicBoundary);
            nextTrack = (nextTrack + 1) % battleTracks.Count;
            playlistRunning = true;
        }
        // Past the boundary, the scheduled source is the one playing. The swap keeps `music`
        // naming the audible source before the following track is queued on the idle one.
        if (AudioSettings.dspTime >= musicBoundary)
        {
            playingTrack = (playingTrack + 1) % battleTracks.Count;
            (music, musicNext) = (musicNext, music);
            // The boundary advances by the length of the track that just started, which `music`
            // now holds after the swap.
            musicBoundary += (double)music.clip.samples / music.clip.frequency;
            musicNext.clip = battleTracks[nextTrack];
            musicNext.PlayScheduled(musicBoundary);
            nextTrack = (nextTrack + 1) % battleTracks.Count;
        }
    }

    public static void TeamOrder(PilotState speaker, int command, int listenerTeam)
    {
        Initialize();
        // Only listeners on the speaker's team hear the order; Speak drops it otherwise.
        instance.Speak(speaker, command, listenerTeam);
    }

    void Speak(PilotState speaker, int command, int listenerTeam)
    {
        // While the critical alert or its gap lasts, no order of any kind is spoken.
        if (Time.unscaledTime < criticalUntil) return;
        if (speaker == null || speaker.Team != listenerTeam || command < 1 || command > 5 || Voice <= 0 || Master <= 0) return;
        // Los bots sólo hablan con BotVoices activo, con pausa entre órdenes y
        // nunca con la orden 1.
        bool bot = !speaker.IsHuman;
        if (bot)
        {
            // Besides BotVoices and command 1, bots share one global 20-second cooldown.
            if (!BotVoices || Time.unscaledTime < botReady || command == 1) return;
        }
        float now = Time.unscaledTime;
        if (speakerReady.TryGetValue(speaker.Name, out float ready) && now < ready) return;
        // While the radio plays, a human order may cut off only a bot order. Nothing cuts off a
        // human order, and a bot never interrupts anything.
        if (radio.isPlaying && (!radioIsBot || bot)) return;
        // On an idle radio, orders still wait for the 0.4 s gap after the last timed clip.
        if (!radio.isPlaying && now < radioReady) return;
        var clip = orders[command - 1];
        if (clip == null) return;
        radio.Stop();
        radio.clip = clip;
        radio.volume = Master * Voice * .85f;
        radio.Play();
        radioIsBot = bot;
        speakerReady[speaker.Name] = now + 5;
        radioReady = now + clip.length + 0.4f;
        // Example: a bot's 2 s order at t = 0 sets radioReady to 2.4 and its speaker cooldown to
        // 5, and it blocks all bots until t = 20. A human order at t = 1 may still cut it off.
        if (bot) botReady = now + 20;
    }

    public static void Shot(Vector3 position, GameObject missile, bool own)
    {
        Initialize();
        // Uses the StarBreaker launch clip if it loaded, else the generic one. The player's own
        // shots are louder and far more important (25) than others' (85).
        instance.Play(instance.starBreakerLaunch != null ? instance.starBreakerLaunch : instance.launch, position, own ? .85f : .56f, own ? 25 : 85);
        if (own && Effects > 0 && Master > 0) instance.combatUntil = Time.time + .45f;
        instance.motors.RemoveAll(source => source == null);
        AudioSource enemyMissileSource = missile.GetComponent<AudioSource>();
        int activeMotors = 0;
        // Only active, enabled sources count toward the cap of 16 flight loops; past the cap the
        // missile flies silently.
        foreach (var engine in instance.motors) if (engine.isActiveAndEnabled) activeMotors++;
        if (instance.flight != null && activeMotors < 16)
        {
            // A source already on the missile is reused and reconfigured. Because it is not added
            // to motors, Update never rescales its volume.
            var source = enemyMissileSource != null ? enemyMissileSource : missile.AddComponent<AudioSource>();
            source.clip = instance.flight;
            source.loop = true;
            source.playOnAwake = false;
            source.spatialBlend = 1;
            source.minDistance = 3;
            source.maxDistance = 65;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            source.dopplerLevel = 0.4f;
            source.priority = 160;
            source.volume = .12f * Effects * Master;
            source.Play();
            // Si el misil ya traía su emisor, no se añade a la lista de motores.
            if (enemyMissileSource == null) instance.motors.Add(source);
        }
    }

    /// <summary>
    /// Returns the looping thrust source, parented to the mech, for the caller to pass back to
    /// EndOctopus. It returns null when the flight clip failed to load, though the activation sound
    /// still plays.
    /// </summary>
    public static AudioSource BeginOctopus(Transform mech)
    {
        Initialize();
        instance.Play(instance.octopusStart, mech.position, .55f, 20);
        if (instance.octopusFlight == null) return null;
        var motor = new GameObject("Propulsion sonora Octopus");
        motor.transform.SetParent(mech, false);
        var source = motor.AddComponent<AudioSource>();
        source.clip = instance.octopusFlight;
        source.loop = true;
        source.playOnAwake = false;
        source.spatialBlend = 1;
        source.dopplerLevel = 0;
        source.minDistance = 7f;
        source.maxDistance = 100;
        source.rolloffMode = AudioRolloffMode.Logarithmic;
        source.priority = 25;
        source.volume = 0.22f * Effects * Master;
        instance.motors.Add(source);
        instance.motorGain[source] = 0.22f;
        source.Play();
        return source;
    }

    public static void EndOctopus(AudioSource source, Vector3 position, bool detonate)
    {
        Initialize();
        if (source != null)
        {
            source.Stop();
            instance.motors.Remove(source);
            instance.motorGain.Remove(source);
            // Destroys the child object that BeginOctopus created for the source.
            Destroy(source.gameObject);
        }
        if (detonate)
        {
            instance.Play(instance.octopusBoom, position, .7f, 20);
            // The sonic boom ducks the music even when effects are muted, unlike Shot and
            // GuidedShot.
            instance.combatUntil = Time.time + 0.5f;
        }
    }

    /// <summary>
    /// Adds a looping source on a new child of parent, tracked in motors with its base gain so
    /// Update keeps it scaled by the volume sliders. It returns null if the clip is missing.
    /// </summary>
    static AudioSource Loop(Transform parent, AudioClip clip, float gain, int priority, float range)
    {
        Initialize();
        if (clip == null) return null;
        var sourceObject = new GameObject("Emisor energía o motor");
        sourceObject.transform.SetParent(parent, false);
        var source = sourceObject.AddComponent<AudioSource>();
        source.clip = clip;
        source.loop = true;
        source.playOnAwake = false;
        source.spatialBlend = 1;
        source.minDistance = 6;
        source.maxDistance = range;
        source.rolloffMode = AudioRolloffMode.Logarithmic;
        source.dopplerLevel = .2f;
        source.priority = priority;
        source.volume = gain * Effects * Master;
        instance.motors.Add(source);
        instance.motorGain[source] = gain;
        source.Play();
        return source;
    }

    // El campo del Guardián suena de forma continua. La fuente sigue a la barrera.
    public static AudioSource BeginBarrier(Transform wall) { Initialize(); return Loop(wall, instance.barrierHum, .55f, 60, 80); }

    public static void GuidedShot(Vector3 point, GameObject missile, bool own)
    {
        Initialize();
        instance.Play(instance.guidedLaunch, point, own ? .8f : .55f, own ? 30 : 90);
        if (own && Effects > 0 && Master > 0) instance.combatUntil = Time.time + .45f;
        instance.motors.RemoveAll(source => source == null);
        int activeMotors = 0;
        foreach (var engine in instance.motors) if (engine.isActiveAndEnabled) activeMotors++;
        // The cap here is 24 active motors, not the 16 used by Shot.
        if (instance.guidedMotor != null && activeMotors < 24)
        {
            var source = missile.GetComponent<AudioSource>();
            if (source == null)
            {
                source = missile.AddComponent<AudioSource>();
                // Only newly added sources join motors, but motorGain is set either way.
                instance.motors.Add(source);
            }
            source.clip = instance.guidedMotor;
            source.loop = true;
            source.playOnAwake = false;
            source.spatialBlend = 1;
            source.minDistance = 3;
            source.maxDistance = 65;
            source.rolloffMode = AudioRolloffMode.Logarithmic;
            source.dopplerLevel = .4f;
            source.priority = 150;
            source.volume = .2f * Effects * Master;
            instance.motorGain[source] = .2f;
            source.Play();
        }
    }

    public static void CryoImpact(Vector3 point)
    {
        Initialize();
        instance.Play(instance.cryoImpact, point, .9f, 35);
    }

    public static void Nemesis(Vector3 position, bool pulse, bool own = true)
    {
        Initialize();
        // The pulse is louder than the ray (0.5 vs 0.35). Own shots get priority 30 and always
        // duck the music, whatever the Effects level.
        instance.Play(pulse ? instance.nemesisPulse : instance.nemesisRay, position, pulse ? .5f : .35f, own ? 30 : 90);
        if (own) instance.combatUntil = Time.time + .45f;
    }

    public static void Explosion(Vector3 position, bool large = false)
    {
        Initialize();
        // Prioridad 20: el estallido del mech defiende su lugar entre las voces.
        instance.Play(large ? instance.destruction : instance.impact, position, .88f, large ? 20 : 40);
    }

    // El clip lo aporta cada arma.
    public static void NormalShot(AudioClip clip, Vector3 point, bool own)
    {
        Initialize();
        instance.Play(clip, point, own ? .95f : .65f, own ? 15 : 65);
        // Own shots hold the music at 0.8 for 0.3 s.
        if (own) instance.combatUntil = Time.time + .3f;
    }

    // Dardos propios: sin espacialización y por encima del nivel normal.
    public static void NemesisDartShot(AudioClip clip, Vector3 point, bool own)
    {
        if (!own) { NormalShot(clip, point, false); return; }
        Initialize();
        // Gain 1.55 is above the other effects' base levels, priority 8 outranks them all, and
        // spatial blend 0 keeps the dart's level the same wherever it is heard.
        instance.Play(clip, point, 1f * 1.55f, 8, 0f);
        instance.combatUntil = Time.time + .3f;
    }

    void Play(AudioClip clip, Vector3 position, float volume, int priority, float spatialBlend = 1)
    {
        // Takes the first idle voice while counting every playing one; the loop does not stop
        // early, so running covers the whole pool.
        if (clip == null) return;
        AudioSource target = null;
        int running = 0;
        foreach (var source in voices)
        {
            if (source.isPlaying) running++;
            else if (target == null) target = source;
        }
        // Sin hueco libre: se desaloja la voz menos audible y de igual o
        // menor prioridad.
        if (target == null)
        {
            float weakest = float.MaxValue;
            foreach (var source in voices)
            {
                if (source.priority < priority) continue;
                // Audibility is volume over one plus distance to the new sound: a voice at 0.5
                // volume, 9 units away, scores 0.05. If every playing voice is more important, the
                // sound is dropped.
                float audibility = source.volume / (1 + Vector3.Distance(source.transform.position, position));
                if (audibility < weakest) { weakest = audibility; target = source; }
            }
        }
        if (target == null) return;
        target.Stop();
        // Se elige por llamada la mezcla espacial.
        target.spatialBlend = spatialBlend;
        target.transform.position = position;
        target.clip = clip;
        target.priority = priority;
        // A random pitch within ±5% keeps repeated shots from sounding identical.
        target.pitch = Random.Range(.95f, 1.05f);
        // Los salpicones simultáneos se acumulan porque cada disparo es un clip
        // independiente; sin contención, una ráfaga amontona decenas de fuentes
        // a todo volumen y satura el mezclador. La atenuación es por raíz del
        // número de voces vivas al disparar, de modo que un disparo aislado
        // conserva su nivel completo y una andanada se distingue sin avasallar.
        float gain = volume / Mathf.Sqrt(Mathf.Max(1, running / 5f));
        // Stored so Update can reapply the gain when the sliders or thunder state change
        // mid-sound.
        effectGain[target] = gain;
        target.volume = gain * Effects * Master * (ArenaTitanThunder.Playing ? .35f : 1);
        target.Play();
    }

    /// <summary>
    /// Cleared only if this is the current instance, so a later Initialize creates a fresh object.
    /// </summary>
    void OnDestroy() { if (instance == this) instance = null; }
}
// fin de CombatAudio
