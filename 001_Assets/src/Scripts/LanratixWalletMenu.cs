/*
 * Header draws the hangar balance strip and, when it is clicked, sets IsOpen; it also ensures the
 * mode's GameObject carries a Panel and a HangarDailyView. The Panel then draws the wallet window
 * in its own OnGUI above the hangar, and closes it when the mode is gone, the workshop is shut or
 * the account menu blocks the hangar. Both views read displayed balances from the same
 * HangarDailyView, and Draw passes it each currency row's position as WalletTargets. IsOpen is
 * static, so one open state is shared by every mode.
 */
using System;
using UnityEngine;

/// <summary>
/// Cartera del hangar: los saldos en la cabecera y, al pulsarlos, la ventana de la cartera con cada moneda, los
/// Núcleos de Forja y la recompensa diaria.
/// </summary>
public static class LanratixWalletMenu
{
    public static bool IsOpen { get; private set; }
    /// <summary>
    /// Parallel arrays: the header pairs index i with HangarDailyView.Currencies[i] for all four,
    /// and the window reads Uses only for the first three.
    /// </summary>
    static readonly string[] Names = { "Ferrones", "Pulsos", "Lanratixes", "Núcleos de Forja" };
    static readonly string[] Uses = { "Mejoras básicas y reparaciones", "Armas y mejoras de rango medio", "Mechs, armas raras y espacios", "Mejoras avanzadas de mechs y armas" };
    static readonly Color[] Colors = { new Color(.84f, .54f, .33f), new Color(.66f, .83f, 1), new Color(1, .78f, .34f), new Color(.83f, .7f, 1) };
    static Font font;

    static void Text(Rect r, string value, int size, Color color, TextAnchor align = TextAnchor.MiddleLeft)
    {
        // Loaded lazily on first draw; while no font is found, the load is retried on each call.
        if (font == null) font = Resources.Load<Font>("UI/MenuFont");
        // Font size is floored at 8, so at scale 0.4 a size 17 label (rounded to 7) still draws at
        // 8.
        var style = new GUIStyle(GUI.skin.label) { font = font, fontSize = Mathf.Max(8, size), fontStyle = FontStyle.Bold, alignment = align, wordWrap = false, clipping = TextClipping.Clip };
        style.normal.textColor = color; GUI.Label(r, value, style);
    }

    /// <summary>
    /// Get-or-add, so the same daily view persists across frames.
    /// </summary>
    static HangarDailyView Daily(BeaconMode mode) { var d = mode.GetComponent<HangarDailyView>(); return d != null ? d : mode.gameObject.AddComponent<HangarDailyView>(); }

    /// <summary>Saldos en la esquina superior derecha del hangar (a la izquierda de la cuenta de Google).</summary>
    public static void Header(BeaconMode mode, float width, float s)
    {
        if (mode?.Hangar == null) return;
        // The Panel is added on the first Header call, so the window cannot appear before Header
        // has run once.
        var panel = mode.GetComponent<Panel>(); if (panel == null) panel = mode.gameObject.AddComponent<Panel>();
        panel.Mode = mode;
        var daily = Daily(mode);
        bool ready = ProgressRewards.DailyReady(mode.Hangar, DateTime.UtcNow);
        Rect strip;
        if (GoogleAccountMenu.PhoneLayout)
        {
            // The phone layout shows only Lanratixes (the "gold" balance); the wide layout shows
            // all four chips.
            strip = new Rect(width - 342 * s, 40 * s, 326 * s, 92 * s);
            HangarActionUI.Round(strip, new Color(.05f, .055f, .08f, .94f), 10 * s);
            Text(new Rect(strip.x + 16 * s, strip.y + 6 * s, strip.width - 32 * s, 36 * s), "Lanratixes", Mathf.RoundToInt(24 * s), Colors[2]);
            Text(new Rect(strip.x + 16 * s, strip.y + 42 * s, strip.width - 32 * s, 44 * s), daily.DisplayBalance(mode.Hangar, "gold").ToString("N0"), Mathf.RoundToInt(34 * s), Color.white);
        }
        else
        {
            strip = new Rect(width - 1100 * s, 14 * s, 760 * s, 62 * s);
            for (int i = 0; i < 4; i++)
            {
                // Chips are 190·s apart and 180·s wide, leaving a 10·s gap, so four chips span
                // 750·s of the 760·s strip.
                var chip = new Rect(strip.x + i * 190 * s, strip.y, 180 * s, strip.height);
                HangarActionUI.Round(chip, new Color(.05f, .055f, .08f, .94f), 9 * s);
                Text(new Rect(chip.x + 12 * s, chip.y + 3 * s, chip.width - 20 * s, 24 * s), Names[i], Mathf.RoundToInt(17 * s), Colors[i]);
                Text(new Rect(chip.x + 12 * s, chip.y + 26 * s, chip.width - 20 * s, 32 * s), daily.DisplayBalance(mode.Hangar, HangarDailyView.Currencies[i]).ToString("N0"), Mathf.RoundToInt(24 * s), Color.white);
            }
        }
        // An orange dot on the strip's top-right corner marks a claimable daily reward.
        if (ready) HangarActionUI.Round(new Rect(strip.xMax - 16 * s, strip.y - 4 * s, 18 * s, 18 * s), new Color(1, .45f, .1f), 9 * s);
        // An invisible button covers the whole strip; its content only carries tooltip text.
        if (GUI.Button(strip, new GUIContent("", "Cartera y recompensa diaria"), GUIStyle.none)) IsOpen = true;
    }

    /// <summary>La ventana se pinta por encima del hangar, en su propio OnGUI.</summary>
    public sealed class Panel : MonoBehaviour
    {
        public BeaconMode Mode;

        void OnGUI()
        {
            if (!IsOpen) return;
            // This closes the window instead of only skipping the draw, so it stays shut after the
            // hangar reopens.
            if (Mode == null || !Mode.WorkshopOpen || GoogleAccountMenu.BlocksHangar) { IsOpen = false; return; }
            // GUI depth, matrix and colour are restored at the end, so later hangar drawing is
            // unaffected.
            int depth = GUI.depth; var matrix = GUI.matrix; var color = GUI.color;
            GUI.depth = -250; GUI.color = Color.white;
            // With the identity matrix, the dimming fill covers the screen in pixels; the popup
            // matrix then maps the window's fixed coordinates onto the screen.
            GUI.matrix = Matrix4x4.identity;
            SettingsVisualStyle.Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0, 0, 0, .65f));
            GUI.matrix = ApprovedPopupStyle.Matrix(Screen.width, Screen.height);
            Draw(Mode);
            GUI.matrix = matrix; GUI.depth = depth; GUI.color = color;
        }

        static void Draw(BeaconMode mode)
        {
            var profile = mode.Hangar;
            var daily = Daily(mode);
            var frame = new Rect(460, 150, 1000, 780);
            MechMenuAppearance.Frame(frame);
            Text(new Rect(500, 180, 700, 54), "CARTERA", 36, Color.white);
            // Closing returns before the rows draw for this pass; OnGUI still restores the GUI
            // state.
            if (RocketArmoryButtons.Button(new Rect(1290, 178, 130, 50), "Cerrar", 0, 22, false)) { IsOpen = false; return; }
            var targets = new Vector2[4];
            for (int i = 0; i < 3; i++)
            {
                var row = new Rect(500, 255 + i * 100, 920, 88);
                HangarActionUI.Round(row, new Color(.05f, .06f, .09f, .95f), 10);
                HangarActionUI.Round(new Rect(row.x + 18, row.y + 22, 44, 44), Colors[i], 22);
                Text(new Rect(row.x + 80, row.y + 6, 420, 40), Names[i], 28, Colors[i]);
                Text(new Rect(row.x + 80, row.y + 46, 560, 34), Uses[i], 18, new Color(.72f, .84f, 1));
                Text(new Rect(row.xMax - 320, row.y, 300, row.height), daily.DisplayBalance(profile, HangarDailyView.Currencies[i]).ToString("N0"), 34, Color.white, TextAnchor.MiddleRight);
                // Each target is 120 units left of the row's right edge at its vertical centre, in
                // popup coordinates.
                targets[i] = new Vector2(row.xMax - 120, row.center.y);
            }
            var forge = new Rect(500, 540, 920, 88);
            // ForgeWalletUI draws 32 units above the forge rect, while its target still uses the
            // unshifted rect's centre.
            ForgeWalletUI.Draw(new Rect(forge.x, forge.y - 32, forge.width, forge.height), profile, daily);
            targets[3] = new Vector2(forge.xMax - 120, forge.center.y);
            daily.WalletTargets = targets;
            Text(new Rect(500, 660, 920, 40), "RECOMPENSA DIARIA", 26, new Color(1, .78f, .34f));
            string rewards = "";
            // Lists only currencies with a positive daily amount, joined by " · "; amounts 50 and
            // 5 give "+50 A · +5 B".
            foreach (var reward in ProgressRewards.Config.Currencies) if (reward.Daily > 0) rewards += (rewards.Length > 0 ? " · " : "") + "+" + reward.Daily + " " + reward.Name;
            Text(new Rect(500, 700, 920, 34), rewards.Length > 0 ? "Cada 24 horas: " + rewards : "Sin recompensa diaria configurada.", 20, new Color(.72f, .84f, 1));
            daily.DrawButton(mode, new Rect(660, 750, 600, 72), 26);
            // Coins are drawn last so they appear above the window.
            daily.DrawCoins();
        }
    }
}
