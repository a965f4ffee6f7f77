/*
 * Shows a full-screen modal armory popup for the rocket weapon. In it the player picks an energy
 * tier, previews any star level in a rotatable 3D view, and buys or upgrades that tier. Show must
 * run first: it attaches this component and a RocketLuncherStudio to the BeaconMode's object,
 * wires them together and sets the static Open flag, which OnGUI, Update and OnDisable all check.
 * The selected energy, stars and maxed flag are only a preview. Ownership is read from mode.Hangar
 * on each draw and changes only through BuyHangarRocket or UpgradeHangarRocket.
 */
using UnityEngine;

/// <summary>Menú completo de Rocket Luncher.</summary>
[DefaultExecutionOrder(-120)]
public sealed class RocketArmoryMenu : MonoBehaviour
{
    private BeaconMode mode;
    private RocketLuncherStudio studio;
    /// <summary>
    /// Previewed tier and level. They start at tier 6 with one star and need not match what the
    /// hangar owns.
    /// </summary>
    private int energy = 6;
    private int stars = 1;
    private bool maxed;
    /// <summary>
    /// Status line under the action button. Empty hides it, and Select clears it.
    /// </summary>
    private string message = "";
    /// <summary>
    /// Static, so every instance shares it. Show sets it and Close clears it.
    /// </summary>
    public static bool Open { get; private set; }

    public static void Show(BeaconMode mode)
    {
        // Reuses components already on the mode's object, so repeated Show calls keep one menu and
        // one studio and keep the last previewed tier.
        RocketArmoryMenu menu = mode.GetComponent<RocketArmoryMenu>(); if (menu == null) menu = mode.gameObject.AddComponent<RocketArmoryMenu>();
        menu.mode = mode;
        menu.studio = mode.GetComponent<RocketLuncherStudio>(); if (menu.studio == null) menu.studio = mode.gameObject.AddComponent<RocketLuncherStudio>();
        // Each time the menu opens, the studio is enabled, unmounted and has its demo reset.
        menu.studio.enabled = true; menu.studio.Mounted = false; menu.studio.ResetDemo(); Open = true;
        Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
    }

    /// <summary>
    /// Reached from Escape in Update, OnGUI and Draw, from the back button and from OnDisable. It
    /// leaves the cursor unlocked and visible.
    /// </summary>
    private void Close()
    {
        Open = false;
        studio?.ResetDemo();
        if (studio != null) studio.enabled = false;
        Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
    }

    private void Update() { if (Open && GameInput.GetKeyDown(KeyCode.Escape)) Close(); }
    private void OnDisable() { if (Open) Close(); }

    private void Select(int value)
    {
        energy = value;
        // An unowned tier reports 0 stars and is previewed as 1 star.
        stars = Mathf.Max(1, mode.Hangar.RocketStars(energy));
        maxed = mode.Hangar.RocketMaxed(energy);
        message = "";
        studio.ResetDemo();
    }

    private void OnGUI()
    {
        if (!Open || mode == null) return;
        // Escape is handled here and again inside the window callback, so either pass closes the
        // popup.
        if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape)
        { Close(); Event.current.Use(); return; }
        // Depth, matrix and colour are saved and restored at the end so the popup's settings don't
        // carry into other OnGUI code.
        int oldDepth = GUI.depth; Matrix4x4 old = GUI.matrix; Color oldColor = GUI.color;
        GUI.depth = -2000; GUI.color = Color.white; GUI.matrix = Matrix4x4.identity;
        // The dim overlay is drawn with the identity matrix, so it covers the whole screen in real
        // pixels before popup scaling applies.
        SettingsVisualStyle.Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(0.008f, 0.008f, 0.015f, 0.84f));
        GUI.matrix = ApprovedPopupStyle.Matrix(Screen.width, Screen.height);
        // Draw lays out inside a 1840 by 1040 area in the space set by ApprovedPopupStyle.Matrix.
        GUI.ModalWindow(47207, new Rect(40, 20, 1840, 1040), Draw, "", GUIStyle.none);
        GUI.matrix = old; GUI.color = oldColor; GUI.depth = oldDepth;
    }

    private void Draw(int id)
    {
        if (Event.current.type == EventType.KeyDown && Event.current.keyCode == KeyCode.Escape) { Close(); Event.current.Use(); return; }
        SettingsVisualStyle.Frame(new Rect(0, 0, 1840, 1040));
        SettingsVisualStyle.Text(new Rect(60, 28, 1720, 65), "ARMAS · ROCKET LUNCHER", 42, true);
        SettingsVisualStyle.Text(new Rect(70, 105, 1700, 38), "SERIE COMPLETA · ÉPICA · MISILES DE HIELO Y FUEGO", 25, false, UnityEngine.TextAnchor.MiddleCenter, new Color(.86f,.73f,1));
        for (int i = 0; i < WeaponCatalog.Energies.Length; i++)
        {
            int value = WeaponCatalog.Energies[i];
            // Tier buttons are 330 units apart. The third tier (i = 2) starts at x = 760.
            Rect r = new Rect(100 + i * 330, 160, 320, 85);
            if (RocketArmoryButtons.Button(r, "ROCKET LUNCHER " + value, energy == value ? 1 : 0, 23)) Select(value);
        }
        // Stats follow the previewed stars and maxed flag, not the owned level.
        WeaponRankSpec spec = WeaponCatalog.FindRocket(energy, stars, maxed);
        Rect modelRect = new Rect(90, 280, 1030, 520);
        SettingsVisualStyle.Frame(new Rect(75, 265, 1060, 555));
        // Inspect receives the same rect the rendered texture is drawn into, and is called before
        // View.
        studio.Inspect(modelRect);
        Texture model = studio.View(mode, 0);
        if (model != null) GUI.DrawTexture(modelRect, model, ScaleMode.ScaleToFit, true);
        SettingsVisualStyle.Text(new Rect(90, 820, 1030, 36), "Arrastra para girar 360° · Inclina hasta ±50°", 23, false, UnityEngine.TextAnchor.MiddleCenter);
        SettingsVisualStyle.Text(new Rect(1165, 270, 600, 52), "ROCKET LUNCHER " + energy, 34, true, UnityEngine.TextAnchor.MiddleLeft);
        SettingsVisualStyle.Text(new Rect(1165, 323, 600, 38), new string('★', stars) + (maxed ? " · MAX" : ""), 28, true, UnityEngine.TextAnchor.MiddleLeft, new Color(1, .77f, .28f));
        string[] names = { "Energía por arma", "Misiles por cargador", "Daño por cargador", "Daño por misil", "Alcance máximo", "Recarga", "Radio de explosión", "Máximo de armas" };
        string[] values = { energy.ToString(), spec.MagazineSize.ToString(), spec.MagazineDamage.ToString("N0"), spec.DamagePerMissile.ToString("N0"), spec.MaximumRange + " m", spec.ReloadSeconds + " s", spec.BlastRadius.ToString("0.##") + " m", spec.EquipmentLimit.ToString() };
        for (int i = 0; i < names.Length; i++)
        {
            // Rows are 47 units apart from y 377: the eighth row starts at 706 and ends at 749,
            // above the note at 769. names and values pair by index.
            float y = 377 + i * 47;
            SettingsVisualStyle.Fill(new Rect(1160, y, 610, 43), new Color(.02f, .02f, .025f, .60f));
            SettingsVisualStyle.Text(new Rect(1173, y, 375, 43), names[i], 24, false, UnityEngine.TextAnchor.MiddleLeft);
            SettingsVisualStyle.Text(new Rect(1548, y, 205, 43), values[i], 25, true, UnityEngine.TextAnchor.MiddleRight);
        }
        SettingsVisualStyle.Text(new Rect(1165, 769, 600, 65), "Azules: hielo y ralentización.\nRojos: explosión de fuego.", 23, false, UnityEngine.TextAnchor.MiddleLeft);

        SettingsVisualStyle.Text(new Rect(90, 866, 175, 40), "VER NIVEL", 23, true, UnityEngine.TextAnchor.MiddleLeft);
        for (int level = 1; level <= 7; level++)
        {
            // Levels 1–6 map to 1–6 stars. Level 7 is six stars with maxed set, shown as MAX and
            // placed at x = 1002. Clicking a level only changes the preview.
            int star = Mathf.Min(level, 6); bool isMax = level == 7;
            Rect r = new Rect(270 + (level - 1) * 122, 860, 118, 65);
            string label = isMax ? "MAX" : level + " ★";
            if (RocketArmoryButtons.Button(r, label, stars == star && maxed == isMax ? 1 : 0, 24)) { stars = star; maxed = isMax; }
        }
        // A value of 0 means the tier is not owned, and the price is shown instead of the owned
        // level.
        int owned = mode.Hangar.RocketStars(energy);
        // Built only to read the price and currency for this family and tier.
        ArmoryEntry stock = new ArmoryEntry { Family = ArmoryFamily.RocketLuncher, Energy = energy };
        SettingsVisualStyle.Text(new Rect(1165, 845, 600, 42), owned > 0 ? "EN INVENTARIO · " + owned + " ★" + (mode.Hangar.RocketMaxed(energy) ? " · MAX" : "") : "Compra: " + stock.Price.ToString("N0") + " " + EquipmentEconomy.CurrencyName(stock.Currency), 24, false, UnityEngine.TextAnchor.MiddleLeft);
        if (RocketArmoryButtons.Button(new Rect(65, 945, 260, 70), "‹  Volver", 0, 28)) Close();
        if (RocketArmoryButtons.Button(new Rect(340, 945, 300, 70), studio.Closed ? "Abrir tapaderas" : "Cerrar tapaderas", 0, 25)) studio.ToggleCovers();
        // old is kept so an outer disabled state still applies. The test button is off while a
        // demo runs.
        bool old = GUI.enabled; GUI.enabled = old && !studio.Demo;
        if (RocketArmoryButtons.Button(new Rect(660, 945, 300, 70), "Probar descarga", 2, 27)) studio.StartDemo();
        GUI.enabled = old;
        // A running reload is shown in preference to the demo's remaining missile count.
        SettingsVisualStyle.Text(new Rect(970, 942, 195, 70), studio.ReloadRemaining > 0 ? "RECARGA\n" + studio.ReloadRemaining.ToString("0.0") + " s" : (studio.Demo ? studio.Remaining + " / 12" : "LISTA"), 23, true);
        bool canMax = mode.Hangar.RocketMaxed(energy);
        // canMax holds whether the hangar already reports this tier as maxed. In that case the
        // label becomes a final state.
        string actionLabel = owned == 0 ? "Comprar · " + stock.Price + " " + EquipmentEconomy.CurrencyName(stock.Currency) : canMax ? "Nivel máximo" : "Mejorar · " + EquipmentEconomy.WeaponUpgradeLabel(owned + 1, energy);
        // Buying needs a balance of at least the price. Upgrading needs the tier not maxed and
        // CanUpgradeWeapon allowing owned + 1 stars.
        GUI.enabled = old && (owned == 0 ? mode.Hangar.Balance(stock.Currency) >= stock.Price : !canMax && EquipmentEconomy.CanUpgradeWeapon(mode.Hangar, owned + 1, energy));
        if (RocketArmoryButtons.Button(new Rect(1180, 945, 590, 70), actionLabel, 1, 23))
        {
            bool done = owned == 0 ? mode.BuyHangarRocket(energy) : mode.UpgradeHangarRocket(energy);
            // After a purchase or upgrade, the preview jumps to the level now owned.
            if (done) { stars = mode.Hangar.RocketStars(energy); maxed = mode.Hangar.RocketMaxed(energy); message = "Inventario actualizado."; }
            else message = "No se pudo completar la operación.";
        }
        GUI.enabled = old;
        if (message.Length > 0) SettingsVisualStyle.Text(new Rect(1160, 897, 610, 35), message, 21, false, UnityEngine.TextAnchor.MiddleLeft);
    }
}
