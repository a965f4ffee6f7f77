/*
 * Runs an in-game settings overlay, drawn with IMGUI, for audio levels, aim sensitivity,
 * auto-targeting, crosshair style, damage readout and graphics quality. Values are loaded from
 * PlayerPrefs in Awake and edited live while the menu is open. When the menu closes they are
 * either written out by SaveSettings or rolled back by RestoreSaved to the last saved snapshot.
 * F9, F10 and Escape are read in both Update and OnGUI, and a per-frame guard in Shortcut makes
 * sure one press is handled once. Static properties expose the open state and current values, and
 * BlocksCombatInput also covers the frame on which the menu closed.
 */
using UnityEngine;

/// <summary>
/// An order of -100 runs this component's Awake and Update ahead of scripts at the default order of
/// 0, so the static values below are loaded before those scripts' own Awake.
/// </summary>
[DefaultExecutionOrder(-100)]
public class AudioSettingsMenu : MonoBehaviour
    {
        public static bool Open { get; private set; }
        /// <summary>
        /// Frame on which a shortcut was last handled; -1 never equals a real frame count, so the
        /// first press always gets through.
        /// </summary>
        int shortcutFrame = -1;
        /// <summary>
        /// These two flags pick the tab, and the code sets at most one of them true; when both are
        /// false the audio/control page is shown.
        /// </summary>
        bool sightPage;
        bool graphicsPage;
        public const float DefaultAimSensitivity = 0.65f;
        public static float AimSensitivity { get; private set; } = DefaultAimSensitivity;
        /// <summary>
        /// Loading clamps this to 0–4, but the sight page only offers 0, 1, 2 and 4, so 3 can only
        /// come from a stored value.
        /// </summary>
        public static int SightStyle { get; private set; } = 0;
        /// <summary>
        /// 0 off, 1 on, 2 damage plus ideal range, matching the three cards on the sight page.
        /// </summary>
        public static int DamageMonitor { get; private set; } = 1;
        public static bool AutoTargets { get; private set; } = true;
        /// <summary>
        /// Graphics as they were when the menu opened or was last saved; used both to roll back and
        /// to detect unsaved changes.
        /// </summary>
        GameGraphics.Settings savedGraphics;
        /// <summary>
        /// Uses unscaled time so the "saved" notice still expires if the game's time scale is
        /// paused.
        /// </summary>
        float savedUntil;
        SettingsState lastSaved;
        static readonly Color MenuBlue = MechMenuStyle.TextBlue;
        /// <summary>
        /// Static, so BlocksCombatInput can be read without an instance.
        /// </summary>
        static int closedFrame = -1;

        void Awake()
        {
            SightStyle = Mathf.Clamp(PlayerPrefs.GetInt("Lanratix.Controls.SightStyle", 0), 0, 4);
            DamageMonitor = Mathf.Clamp(PlayerPrefs.GetInt("Lanratix.Controls.DamageMonitor", 1), 0, 2);
            // Booleans are stored as ints: 1 reads as true, and any other stored value reads as
            // false.
            AutoTargets = PlayerPrefs.GetInt("Lanratix.Controls.AutoTargets", 1) == 1;
            AimSensitivity = Mathf.Clamp(PlayerPrefs.GetFloat("Lanratix.Controls.AimSensitivity", DefaultAimSensitivity), 0.1f, 2f);
            // The snapshot is taken after loading, so closing without saving returns to these
            // values; the audio fields are copied from CombatAudio as it stands at this moment.
            lastSaved = CurrentSettings();
            savedGraphics = GameGraphics.Current;
        }

        SettingsState CurrentSettings() => new SettingsState
        {
            sight = SightStyle, damage = DamageMonitor, sensitivity = AimSensitivity,
            master = CombatAudio.Master, music = CombatAudio.Music, effects = CombatAudio.Effects,
            voice = CombatAudio.Voice, targets = AutoTargets, bots = CombatAudio.BotVoices
        };

        void RestoreSaved()
        {
            var saved = lastSaved;
            SightStyle = saved.sight;
            DamageMonitor = saved.damage;
            AimSensitivity = saved.sensitivity;
            AutoTargets = saved.targets;
            CombatAudio.Master = saved.master;
            CombatAudio.Music = saved.music;
            CombatAudio.Effects = saved.effects;
            CombatAudio.Voice = saved.voice;
            CombatAudio.BotVoices = saved.bots;
            GameGraphics.Apply(savedGraphics);
        }

        struct SettingsState
        {
            public int sight, damage;
            public float sensitivity, master, music, effects, voice;
            public bool targets, bots;
            /// <summary>
            /// Every field is compared exactly, so any float difference at all counts as an unsaved
            /// change.
            /// </summary>
            public bool Same(SettingsState b) => sight == b.sight && damage == b.damage
                && sensitivity == b.sensitivity && master == b.master && music == b.music
                && effects == b.effects && voice == b.voice && targets == b.targets && bots == b.bots;
        }

        /// <summary>
        /// Also true on the frame the menu closed, so the key or click that closed it is not read
        /// as combat input in that same frame.
        /// </summary>
        public static bool BlocksCombatInput =>
            Open || Time.frameCount == closedFrame;
        /// <summary>
        /// Closes without saving, so any unsaved edits are rolled back.
        /// </summary>
        public void CloseForBattle() { if (Open) Resume(); }

        /// <summary>
        /// Reuses an existing menu or creates one, then opens it on the sight page. Unlike Toggle,
        /// it does not refresh savedGraphics, so a later discard restores the graphics from the
        /// last save or Awake.
        /// </summary>
        public static void ShowSights()
        {
            var menu = UnityEngine.Object.FindAnyObjectByType<AudioSettingsMenu>();
            if (menu == null) menu = new GameObject("Configuración del juego").AddComponent<AudioSettingsMenu>();
            menu.sightPage = true;
            menu.graphicsPage = false;
            Open = true; Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
        }

        public void Toggle()
        {
            Open = !Open;
            // Opening records the current graphics as the rollback point; closing goes through
            // Resume, which discards unsaved edits.
            if (Open)
            {
                savedGraphics = GameGraphics.Current;
                Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            }
            else Resume();
        }

        void Resume(bool save = false)
        {
            Open = false; closedFrame = Time.frameCount;
            var arena = UnityEngine.Object.FindAnyObjectByType<ArenaPrototype>();
            // The cursor is locked only when an arena exists, the player is alive and a battle is
            // active; otherwise it stays free and visible.
            bool battle = arena != null && arena.PlayerHealth != null
                && arena.PlayerHealth.IsAlive && UnityEngine.Object.FindAnyObjectByType<BeaconMode>()?.IsBattleActive == true;
            Cursor.lockState = battle ? CursorLockMode.Locked : CursorLockMode.None; Cursor.visible = !battle;
            // Saving re-snapshots the current values; otherwise every value, graphics included,
            // goes back to the snapshot.
            if (save) SaveSettings(); else RestoreSaved();
        }

        void SaveSettings()
        {
            PlayerPrefs.SetInt("Lanratix.Controls.DamageMonitor", DamageMonitor);
            PlayerPrefs.SetInt("Lanratix.Controls.SightStyle", SightStyle);
            PlayerPrefs.SetInt("Lanratix.Controls.AutoTargets", AutoTargets ? 1 : 0);
            PlayerPrefs.SetFloat("Lanratix.Controls.AimSensitivity", AimSensitivity);
            PlayerPrefs.Save();
            // Audio levels are persisted through CombatAudio, in the order master, effects, music,
            // voice, bot voices.
            CombatAudio.SaveLevels(CombatAudio.Master, CombatAudio.Effects,
                CombatAudio.Music, CombatAudio.Voice, CombatAudio.BotVoices);
            GameGraphics.Save();
            savedGraphics = GameGraphics.Current;
            // Re-snapshotting here clears the unsaved-changes banner in Draw.
            lastSaved = CurrentSettings();
            // For example, a save at 12.0 s unscaled shows "CAMBIOS GUARDADOS" until 15.0 s.
            savedUntil = Time.unscaledTime + 3f;
        }

        void Update()
        {
            // Other overlays own input while they are up, so no shortcut is handled here.
            if (CortanaLocalChat.BlocksInput || BattleExitMenu.Open || RocketArmoryMenu.Open) return;
            // During the entry intro, shortcuts are ignored unless the menu is already open, so an
            // open menu can still be closed.
            if (!Open && (UnityEngine.Object.FindAnyObjectByType<BeaconMode>()?.IsEntryIntro ?? false))
                return;
            if (UnityEngine.Object.FindAnyObjectByType<BeaconMode>()?.Finished ?? false) return;
            // Each branch returns, so a single Update handles at most one shortcut.
            if (GameInput.GetKeyDown(KeyCode.F9)) { Shortcut(KeyCode.F9); return; }
            if (GameInput.GetKeyDown(KeyCode.F10)) { Shortcut(KeyCode.F10); return; }
            if (Open && GameInput.GetKeyDown(KeyCode.Escape)) Shortcut(KeyCode.Escape);
        }

        /// <summary>
        /// Open is static, so closing here keeps a disabled menu from blocking combat input
        /// indefinitely.
        /// </summary>
        void OnDisable() { if (Open) Resume(); }

        void Shortcut(KeyCode key)
        {
            // Update and OnGUI can both see the same press, and OnGUI may run several times per
            // frame; only the first call in a frame acts.
            if (shortcutFrame == Time.frameCount) return;
            if (CortanaLocalChat.BlocksInput || BattleExitMenu.Open) return;
            var beacon = UnityEngine.Object.FindAnyObjectByType<BeaconMode>();
            if (beacon != null && (beacon.Finished || (!Open && beacon.IsEntryIntro))) return;
            shortcutFrame = Time.frameCount;
            // F9 always opens the sight page, even when the menu is already open; F10 toggles;
            // Escape only closes.
            if (key == KeyCode.F9) ShowSights();
            else if (key == KeyCode.F10 || (key == KeyCode.Escape && Open)) Toggle();
        }
        void OnGUI()
        {
            // Nothing is drawn or handled while these menus are open, including the F10 button.
            if (BattleExitMenu.Open || RocketArmoryMenu.Open) return;
            var beacon = UnityEngine.Object.FindAnyObjectByType<BeaconMode>();
            if (beacon != null && (beacon.Finished || (!Open && beacon.IsEntryIntro))) return;
            // Using the event stops other IMGUI code from also reacting to the key.
            if (Event.current.type == EventType.KeyDown &&
                (Event.current.keyCode == KeyCode.F9 || Event.current.keyCode == KeyCode.F10
                 || (Open && Event.current.keyCode == KeyCode.Escape)))
            { Shortcut(Event.current.keyCode); Event.current.Use(); }
            // While a workshop is open and the menu is closed, the F10 button is hidden, but the
            // keys above are still handled.
            if (!Open && beacon != null && beacon.WorkshopOpen) return;
            // GUI state is saved here and restored at the end so that other OnGUI code is
            // unaffected.
            int oldDepth = GUI.depth;
            var oldMatrix = GUI.matrix;
            var oldColor = GUI.color;
            // A lower depth draws on top, so -3000 places this above GUI with a greater depth.
            GUI.depth = -3000;
            GUI.color = Color.white;
            if (Open)
            {
                // The dimming backdrop is drawn in raw pixels to cover the whole screen; the popup
                // matrix then maps the 1040-unit window layout onto the screen.
                GUI.matrix = Matrix4x4.identity;
                SettingsVisualStyle.Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(.008f,.008f,.015f,.62f));
                GUI.matrix = ApprovedPopupStyle.Matrix(Screen.width, Screen.height);
                // A modal window blocks input to other IMGUI windows, and its id must not clash
                // with them.
                GUI.ModalWindow(47201, new Rect(440, 20, 1040, 1040), Draw, "", GUIStyle.none);
            }
            else
            {
                // At 1920×1080, scale = min(1.92, 1.66) ≈ 1.66, so the 128×20 button becomes about
                // 213×33 pixels.
                float scale = Mathf.Min(Screen.width / 1000f, Screen.height / 650f);
                GUI.matrix = Matrix4x4.Scale(Vector3.one * scale);
                if (EnergyHUD.Button(new Rect(20, 0, 128, 20), "F10 · AJUSTES")) Toggle();
            }
            GUI.matrix = oldMatrix;
            GUI.color = oldColor;
            GUI.depth = oldDepth;
        }

        /// <summary>
        /// Window callback; the coordinates here are local to the 1040×1040 window.
        /// </summary>
        void Draw(int id)
        {
            GUI.color = Color.white;
            SettingsVisualStyle.Frame(new Rect(0, 0, 1040, 1040));
            SettingsVisualStyle.Text(new Rect(65, 22, 910, 60), "CONFIGURACIÓN DEL JUEGO", 38, true);

            if (SettingsVisualStyle.Button(new Rect(75, 90, 300, 70), "AUDIO / CONTROL", sightPage || graphicsPage ? 0 : 1, 27))
                sightPage = graphicsPage = false;
            if (SettingsVisualStyle.Button(new Rect(380, 90, 285, 70), "MIRAS", sightPage ? 1 : 0, 28))
            { sightPage = true; graphicsPage = false; }
            if (SettingsVisualStyle.Button(new Rect(670, 90, 295, 70), "GRÁFICOS", graphicsPage ? 1 : 0, 28))
            { graphicsPage = true; sightPage = false; }
            if (graphicsPage) DrawGraphics(); else if (sightPage) DrawSightPage(); else DrawAudio();

            // On the graphics page this button is "Descartar" and calls Resume, which closes the
            // menu and rolls back all settings, not only graphics.
            if (SettingsVisualStyle.Button(new Rect(65, 925, 300, 80),
                graphicsPage ? "Descartar" : "Restablecer", 0, 27))
            {
                if (graphicsPage) Resume();
                else if (sightPage) { SightStyle = 0; DamageMonitor = 1; }
                else
                {
                    CombatAudio.Master = 1f; CombatAudio.Music = .22f;
                    CombatAudio.Effects = 1f; CombatAudio.Voice = .8f;
                    CombatAudio.BotVoices = false;
                    AimSensitivity = DefaultAimSensitivity;
                    AutoTargets = true; SightStyle = 0; DamageMonitor = 1;
                }
            }
            // "Guardar cambios" saves and keeps the menu open; "Guardar y volver" saves and
            // closes.
            if (SettingsVisualStyle.Button(new Rect(370, 925, 300, 80), "Guardar cambios", 2, 26)) SaveSettings();
            if (SettingsVisualStyle.Button(new Rect(675, 925, 300, 80), "Guardar y volver", 1, 26)) Resume(true);
            var current = GameGraphics.Current;
            // For graphics, only Tier, Fps, VSync and Automatic are compared with the snapshot.
            if (!CurrentSettings().Same(lastSaved) || current.Tier != savedGraphics.Tier
                || current.Fps != savedGraphics.Fps || current.VSync != savedGraphics.VSync
                || current.Automatic != savedGraphics.Automatic)
                SettingsVisualStyle.Text(new Rect(80, 888, 880, 30),
                    "CAMBIOS SIN GUARDAR · F10 para descartar", 19, 
                    color: new Color(.83f, .65f, 1f));
            else if (Time.unscaledTime < savedUntil)
                SettingsVisualStyle.Text(new Rect(80, 888, 880, 30), "CAMBIOS GUARDADOS", 19);
        }

        void DrawAudio()
        {
            // The sliders write straight into CombatAudio, so changes are heard at once, before
            // any save.
            CombatAudio.Master = SettingsVisualStyle.Slider("Volumen general", CombatAudio.Master, 174);
            CombatAudio.Music = SettingsVisualStyle.Slider("Música de fondo", CombatAudio.Music, 270);
            SettingsVisualStyle.Text(new Rect(85, 340, 875, 35),
                "Goliath / The Fury / Titan / Emergent / Decoherence / Juggernaut / Race The Sun - Scott Buckley | CC BY 4.0", 16,
                align: TextAnchor.MiddleLeft);
            CombatAudio.Effects = SettingsVisualStyle.Slider("Disparos y explosiones", CombatAudio.Effects, 380);
            CombatAudio.Voice = SettingsVisualStyle.Slider("Voces del equipo  1–5", CombatAudio.Voice, 475);
            CombatAudio.BotVoices = SettingsVisualStyle.Toggle(
                new Rect(85, 560, 875, 42), CombatAudio.BotVoices,
                "Permitir voces de IA (máximo una cada 20 s)");
            SettingsVisualStyle.Text(new Rect(85, 612, 875, 65),
                "Recarga manual de disparo individual: Q izquierda · E derecha.\nW/S avanzar y retroceder · A/D desplazamiento lateral · Ratón cámara y torso.", 21,
                align: TextAnchor.MiddleLeft);
            // The explicit 0.1–2 range matches the clamp applied on load.
            AimSensitivity = SettingsVisualStyle.Slider("Sensibilidad de la mira", AimSensitivity, 690, .1f, 2f);
            SettingsVisualStyle.Text(new Rect(85, 762, 875, 36), "Menor: más precisión · Mayor: giro más rápido", 21,
                align: TextAnchor.MiddleLeft);
            AutoTargets = SettingsVisualStyle.Toggle(
                new Rect(85, 807, 875, 42), AutoTargets,
                "Fijación automática de objetivos");
            SettingsVisualStyle.Text(new Rect(85, 851, 875, 32),
                "Desactivada: apunta y pulsa T para fijar o liberar al enemigo.", 20,
                align: TextAnchor.MiddleLeft);
        }

        void DrawSightPage()
        {
            SettingsVisualStyle.Text(new Rect(80, 175, 880, 45), "PUNTO DE MIRA", 30, true, align: TextAnchor.MiddleLeft);
            string[] names = { "Punto", "Círculo", "Objetivo", "Punto + arco" };
            // Maps card index to style id: the fourth card sets style 4.
            int[] values = { 0, 1, 2, 4 };
            for (int i = 0; i < 4; i++)
            {
                // Cards sit at x = 75, 300, 525 and 750; at 215 wide, the last one ends at 965.
                Rect card = new Rect(75 + i * 225, 235, 215, 185);
                bool active = SightStyle == values[i];
                SettingsVisualStyle.Card(card, active);
                SettingsVisualStyle.Sight(new Vector2(card.center.x, card.y + 65), values[i]);
                if (SettingsVisualStyle.Button(new Rect(card.x, card.yMax - 60, card.width, 60), names[i], active ? 1 : 0, 23))
                    SightStyle = values[i];
                if (active) SettingsVisualStyle.Text(new Rect(card.xMax - 36, card.y + 5, 30, 30), "✓", 24, true, align: TextAnchor.MiddleLeft);
                // An invisible button over the top 125 px makes the preview clickable, and stops
                // right where the 60 px label button starts (185 − 60).
                if (GUI.Button(new Rect(card.x, card.y, card.width, 125), GUIContent.none, GUIStyle.none)) SightStyle = values[i];
            }

            SettingsVisualStyle.Text(new Rect(80, 460, 880, 45), "MONITOR DE DAÑO", 30, true, align: TextAnchor.MiddleLeft);
            string[] labels = { "Desactivado", "Activado", "Daño + Alcance ideal" };
            for (int i = 0; i < 3; i++)
            {
                // Cards sit at x = 75, 375 and 675; the invisible top area of 115 px meets the
                // label button at 175 − 60.
                Rect card = new Rect(75 + i * 300, 525, 290, 175);
                bool active = DamageMonitor == i;
                SettingsVisualStyle.Card(card, active);
                SettingsVisualStyle.Sight(new Vector2(card.x + 85, card.y + 65), 2);
                if (i > 0)
                    SettingsVisualStyle.Text(new Rect(card.x + 145, card.y + 22, 120, 80), "708\n1,4k", 29, true,
                        color: i == 2 ? new Color(1f, .65f, .04f) : Color.white);
                if (SettingsVisualStyle.Button(new Rect(card.x, card.yMax - 60, card.width, 60), labels[i],
                    active ? 1 : 0, i == 2 ? 20 : 24)) DamageMonitor = i;
                if (GUI.Button(new Rect(card.x, card.y, card.width, 115), GUIContent.none, GUIStyle.none)) DamageMonitor = i;
            }
            SettingsVisualStyle.Text(new Rect(80, 730, 880, 45),
                "Daño real por impacto · naranja dentro del alcance ideal", 22);
            GuidedReticle.Draw(new Vector2(520, 825));
        }

        void DrawGraphics()
        {
            SettingsVisualStyle.Text(new Rect(80, 185, 880, 45), "CALIDAD GRÁFICA", 32, true,
                align: TextAnchor.MiddleLeft);
            SettingsVisualStyle.Text(new Rect(85, 242, 870, 38), GameGraphics.DeviceSummary, 21,
                align: TextAnchor.MiddleLeft);
            SettingsVisualStyle.Text(new Rect(85, 288, 870, 42),
                "Recomendado: " + GameGraphics.Label(GameGraphics.Recommended) + " · estimación según tu equipo", 24,
                align: TextAnchor.MiddleLeft);
            // Edits a copy of the current graphics and applies it at once; it stays unsaved until
            // SaveSettings.
            var settings = GameGraphics.Current;
            for (int i = 0; i < 4; i++)
            {
                // Indices 0 to 3 are cast to GraphicsTier, so these four buttons follow the enum's
                // numeric values.
                var tier = (GraphicsTier)i;
                if (SettingsVisualStyle.Button(new Rect(75 + i * 225, 360, 215, 80),
                    GameGraphics.Label(tier), settings.Tier == tier ? 1 : 0, 29))
                { settings = GameGraphics.ForTier(tier); GameGraphics.Apply(settings); }
            }
            SettingsVisualStyle.Text(new Rect(80, 478, 880, 45), "Límite de fotogramas por segundo", 29, true,
                align: TextAnchor.MiddleLeft);
            int[] limits = { 30, 60, 120 };
            for (int i = 0; i < 3; i++)
                if (SettingsVisualStyle.Button(new Rect(75 + i * 300, 540, 290, 80), limits[i] + " FPS",
                    settings.Fps == limits[i] ? 1 : 0, 29))
                { settings.Fps = limits[i]; settings.Automatic = false; GameGraphics.Apply(settings); }
            // The VSync toggle is offered only on non-mobile platforms.
            if (!Application.isMobilePlatform)
            {
                bool vsync = SettingsVisualStyle.Toggle(new Rect(85, 655, 875, 45), settings.VSync,
                    "Sincronización vertical (VSync)");
                if (vsync != settings.VSync)
                { settings.VSync = vsync; settings.Automatic = false; GameGraphics.Apply(settings); }
            }
            SettingsVisualStyle.Text(new Rect(85, 710, 870, 70),
                settings.VSync && !Application.isMobilePlatform
                ? "Con VSync, la pantalla puede determinar los FPS. Desactívalo para usar el límite elegido."
                : "Bajo prioriza rendimiento. Alto y Ultra aumentan sombras, luces y detalle.", 23,
                align: TextAnchor.MiddleLeft);
            // Applies the recommended tier immediately; like every other choice on this page, it
            // stays unsaved until a save.
            if (SettingsVisualStyle.Button(new Rect(220, 805, 600, 75), "Usar calidad recomendada", 0, 27))
                GameGraphics.Apply(GameGraphics.ForTier(GameGraphics.Recommended, true));
        }
    }
