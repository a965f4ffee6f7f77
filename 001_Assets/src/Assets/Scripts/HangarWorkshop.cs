/*
 * Draws the hangar and Gemelas arsenal screens with Unity's immediate-mode GUI, so every visual
 * and button is rebuilt on each Draw call. Draw scales a 1200×720 virtual canvas to the screen and
 * then either hands the frame to a companion menu component on the same GameObject, chosen by
 * Page, or lays out its own home, arsenal and attribute views. The public selection fields are the
 * state shared with those companions, which receive this component. Reads come from Mode.Hangar,
 * and purchases, equips, upgrades and battles go through Mode methods whose boolean results decide
 * whether the selection and the notice change.
 */
using System.Collections.Generic;
using UnityEngine;

public class HangarWorkshop : MonoBehaviour
{
    public BeaconMode Mode;
    public int Page;
    public bool SelectedMaxed;
    public bool AttributesOpen;
    public int EditingHangarPlace = -1;
    /// <summary>
    /// Defaults for the current selection: mech slot, Gemelas energy, star rank and copy count.
    /// Home replaces SelectedMech with the first equipped slot when it is not equipped, and Arsenal
    /// clamps SelectedCopies to the weapon's limit.
    /// </summary>
    public int SelectedMech = 7, SelectedEnergy = 12, SelectedStars = 5, SelectedCopies = 1;
    /// <summary>
    /// Energy filter for the arsenal list: 0 shows every energy, and any other value shows only the
    /// row with that energy.
    /// </summary>
    private int filter;
    private bool descending, choosingMech;
    /// <summary>
    /// Status line drawn at the bottom of the screen; an empty string hides it.
    /// </summary>
    string notice = "";
    static readonly Color Blue = new Color(.65f, .84f, 1), Gold = new Color(1, .75f, .35f);
    /// <summary>
    /// backdrop is a gradient texture built once on first use and destroyed in OnDestroy.
    /// weaponPreview is reloaded on every Arsenal call.
    /// </summary>
    Texture2D backdrop, weaponPreview;

    /// <summary>
    /// Uses the roster name once MechRoster reports the slot as added. Otherwise it falls back to a
    /// fixed name by slot: slots 1 and 4 share one name, 0 and 2 have their own, and every other
    /// slot gets the last name.
    /// </summary>
    public static string MechName(int slot)
    {
        if (MechRoster.Added(slot)) return MechRoster.Name(slot);
        return slot == 1 || slot == 4 ? "HEILER TESLA" : slot == 0 ? "ÁNGEL DE LA MUERTE" : slot == 2 ? "ROCK" : "GUARDIÁN";
    }
    /// <summary>
    /// Uses the same slot grouping as the MechName fallback: 1 and 4 together, then 0, then 2, and
    /// every other slot.
    /// </summary>
    static string Ability(int slot) { return slot == 1 || slot == 4 ? "Campo de curación" : slot == 0 ? "Regreso temporal" : slot == 2 ? "Lluvia de piedras" : "Barrera protectora"; }
    /// <summary>
    /// Tints the white texture and restores the previous GUI.color, so callers don't inherit the
    /// tint.
    /// </summary>
    static void Fill(Rect r, Color c) { Color p = GUI.color; GUI.color = c; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = p; }
    static void Text(Rect r, string text, int size, Color c) { CombatHUD.Text(r, text, size, c, TextAnchor.MiddleCenter); }

    public void Draw()
    {
        // Nothing is drawn without a mode and hangar profile, because every view below reads
        // Mode.Hangar.
        if (Mode == null || Mode.Hangar == null) return;
        if (GoogleAccountMenu.BlocksHangar) return; // The login screen comes first.
        // A lower GUI.depth draws above OnGUI calls from other scripts. The old depth is saved and
        // restored on every exit path.
        int depth = GUI.depth; GUI.depth = -500;
        // The scale keeps the whole 1200×720 layout visible. For example, 1920×1080 gives s =
        // min(1.6, 1.5) = 1.5, so the virtual canvas is 1280×720, and w and h are given in those
        // virtual units.
        float s = Mathf.Min(Screen.width / 1200f, Screen.height / 720f);
        Matrix4x4 m = GUI.matrix; Color c0 = GUI.color; GUI.matrix = Matrix4x4.Scale(Vector3.one * s); GUI.color = Color.white;
        float w = Screen.width / s, h = Screen.height / s;
        // Each delegated page restores matrix, color and depth before returning. Skipping this
        // would leave later IMGUI drawing scaled and tinted.
        if (Page == 4) { GetComponent<HangarInventory>().Draw(Mode, this, w, h); GUI.matrix = m; GUI.color = c0; GUI.depth = depth; return; }
        // The rocket menu, like the other companions below, is added on first use. HangarInventory
        // on page 4 is only fetched.
        if (Page == 3) { RocketLuncherMenu rl = GetComponent<RocketLuncherMenu>(); if (rl == null) rl = gameObject.AddComponent<RocketLuncherMenu>(); rl.Draw(Mode, this, w, h); GUI.matrix = m; GUI.color = c0; GUI.depth = depth; return; }
        if (Page > 0)
        {
            ReferenceEquipmentMenu reference = GetComponent<ReferenceEquipmentMenu>(); if (reference == null) reference = gameObject.AddComponent<ReferenceEquipmentMenu>();
            // Outside store mode, the equipment menu follows the hangar's selected mech, clamped
            // to 0..12.
            if (!reference.StoreMode) reference.Mech = Mathf.Clamp(SelectedMech, 0, 12);
            reference.Draw(Mode, this, w, h); GUI.matrix = m; GUI.color = c0; GUI.depth = depth; return;
        }
        // Pages 0, 1, 2, 3 and 4 all return above. As a result, the built-in layout from here down
        // runs only when Page holds a negative value.
        if (Page == 0) { ReferenceHangarHome reference = GetComponent<ReferenceHangarHome>(); if (reference == null) reference = gameObject.AddComponent<ReferenceHangarHome>(); reference.Draw(Mode, this, w, h); GUI.matrix = m; GUI.color = c0; GUI.depth = depth; return; }
        Background(w, h);
        MechMenuStyle.Label(new Rect(28, 16, 400, 34), "LANNEFEN", 25, Color.white);
        Text(new Rect(410, 19, 380, 30), Page == 0 ? "HANGAR" : Page == 2 ? "ARSENAL · STAR BREAKER" : "ARSENAL · GEMELAS", 19, Blue);
        Text(new Rect(w - 435, 20, 407, 27), WalletCaption(), 13, Gold);
        // Leaving for another page also closes the mech chooser and the attributes overlay, so
        // they are not still open on return.
        if (MechMenuStyle.Button(new Rect(28, 66, 140, 36), "HANGAR")) { Page = 0; choosingMech = false; AttributesOpen = false; }
        if (MechMenuStyle.Button(new Rect(178, 66, 160, 36), "INVENTARIO")) { Page = 1; choosingMech = false; AttributesOpen = false; }
        if (MechMenuStyle.Button(new Rect(348, 66, 140, 36), "AJUSTES")) {
            AudioSettingsMenu settings = FindAnyObjectByType<AudioSettingsMenu>(); settings?.Toggle();
        }
        // Toggles between pages 2 and 1. Any other page also goes to page 2.
        if (MechMenuStyle.Button(new Rect(510, 66, 170, 36), Page == 2 ? "VER GEMELAS" : "VER STAR BREAKER")) { Page = Page == 2 ? 1 : 2; AttributesOpen = false; }
        if (Page == 2) { StormRackArsenal rack = GetComponent<StormRackArsenal>(); if (rack == null) rack = gameObject.AddComponent<StormRackArsenal>(); rack.Draw(Mode, w, h); }
        else if (AttributesOpen) Attributes(w, h); else if (Page == 0) Home(w, h); else Arsenal(w, h);
        if (notice.Length > 0) Text(new Rect(270, h - 43, w - 550, 24), notice, 12, Gold);
        GUI.matrix = m; GUI.color = c0; GUI.depth = depth;
    }
    string WalletCaption()
    {
        // Builds a caption such as "XP 120   GOLD 50", with one upper-cased entry for each
        // configured currency, separated by three spaces.
        string result = "XP " + Mode.Hangar.Experience;
        foreach (CurrencyReward currency in ProgressRewards.Config.Currencies)
            result += "   " + currency.Name.ToUpperInvariant() + " " + Mode.Hangar.Balance(currency.Id);
        return result;
    }

    void Background(float w, float h)
    {
        // A 1-pixel-wide, 128-pixel-tall texture goes from dark navy at the bottom row to a
        // lighter blue at the top. DrawTexture stretches it over the whole canvas.
        if (backdrop == null) { backdrop = new Texture2D(1, 128); for (int y = 0; y < 128; y++) backdrop.SetPixel(0, y, Color.Lerp(new Color(.018f, .035f, .085f), new Color(.11f, .18f, .31f), y / 127f)); backdrop.Apply(); }
        GUI.DrawTexture(new Rect(0, 0, w, h), backdrop);
        // Seven faint vertical beams sit at x = i·w/6, so the first is at 0 and the last at w.
        for (int i = 0; i < 7; i++) { float x = i * w / 6; Fill(new Rect(x, 105, 3, h - 205), new Color(.30f, .65f, .9f, .09f)); Fill(new Rect(x + 12, 130, 1, h - 255), new Color(.30f, .65f, .9f, .06f)); }
        float y0 = h * .64f; Fill(new Rect(0, y0, w, h - y0), new Color(.015f, .04f, .08f, .45f));
        // Each floor line starts 35 units apart at the horizon and ends 210 units apart at the
        // bottom edge. The lines fan outward from the centre to suggest perspective.
        for (int i = -6; i <= 6; i++) CombatHUD.Line(new Vector2(w * .5f + i * 35, y0), new Vector2(w * .5f + i * 210, h), new Color(.2f, .55f, .8f, .11f));
        // Squaring f pushes the horizontal floor lines apart toward the viewer. With f = 1/6 the
        // first line sits only 1/36 of the floor height below the horizon.
        for (int i = 0; i < 6; i++) { float f = (i + 1) / 6f, y = Mathf.Lerp(y0, h, f * f); Fill(new Rect(0, y, w, 1), new Color(.2f, .55f, .8f, .14f)); }
    }

    /// <summary>
    /// Returns the indices of equipped slots in ascending order. Home fills the hangar strip in
    /// this order, whatever slot number each mech has.
    /// </summary>
    List<int> Equipped() { List<int> r = new List<int>(); for (int s = 0; s < Mode.Hangar.Equipped.Length; s++) if (Mode.Hangar.Equipped[s]) r.Add(s); return r; }

    void Home(float w, float h)
    {
        // With no mech equipped, the home view draws nothing, including the slot strip.
        List<int> active = Equipped(); if (active.Count == 0) return;
        // Keeps SelectedMech pointing at an equipped slot by falling back to the lowest equipped
        // index.
        if (!Mode.Hangar.Equipped[SelectedMech]) SelectedMech = active[0];
        Text(new Rect(28, 116, 270, 25), "NIVEL DE COMBATE " + Mode.Hangar.CombatLevel, 14, Gold);
        Text(new Rect(28, 147, 270, 30), Mode.Hangar.EquippedCount + " MECH · ESPACIOS " + Mode.Hangar.UnlockedSlots + "/5", 12, Blue);
        if (Mode.DailyRewardMessage.Length > 0)
        {
            MechMenuStyle.Panel(new Rect(28, 195, 270, 100), "");
            Text(new Rect(42, 207, 242, 72), Mode.DailyRewardMessage.Replace(" · ", "\n"), 13, Gold);
        }
        Texture2D art = Mode.HangarPortrait(SelectedMech);
        if (art != null) GUI.DrawTexture(new Rect(w * .5f - 215, 104, 430, h - 292), art, ScaleMode.ScaleToFit);
        MechMenuStyle.Panel(new Rect(w - 300, 123, 272, 255), ""); Text(new Rect(w - 288, 137, 248, 45), MechName(SelectedMech), 17, Color.white);
        MechOffer mech = EquipmentEconomy.Mech(SelectedMech); Text(new Rect(w - 288, 184, 248, 22), mech != null ? EquipmentEconomy.CategoryName(mech.Rarity).ToUpperInvariant() : "", 12, mech != null ? EquipmentEconomy.RarityColor(mech.Rarity) : Blue);
        Text(new Rect(w - 288, 209, 248, 24), Ability(SelectedMech), 14, Blue);
        // Picks the weapon label in priority order: rocket, then Star Breaker with its energy,
        // then a fixed weapon for slots 0, 2 and 4, and otherwise Gemelas with its energy.
        string equipped = Mode.Hangar.UsesRocket(SelectedMech) ? "ROCKET LUNCHER 6" : (Mode.Hangar.UsesStorm(SelectedMech) ? "STAR BREAKER " + Mode.Hangar.StormEnergy(SelectedMech) : (SelectedMech == 0 ? "STAR BREAKER" : SelectedMech == 2 ? "NÉMESIS 12" : SelectedMech == 4 ? "RADIOACTIVAS 16" :"GEMELAS " + Mode.Hangar.GemelasEnergy(SelectedMech)));
        // The label is shown only when the mech can fight; otherwise the text points the player to
        // the arsenal.
        Text(new Rect(w - 288, 239, 248, 25), Mode.Hangar.CombatReady(SelectedMech) ? equipped : "SIN ARMA · ELIGE EN ARSENAL", 14, Gold);
        if (MechMenuStyle.Button(new Rect(w - 276, 298, 224, 36), "VER ARMAS")) Page = 1;
        Text(new Rect(300, h - 253, w - 600, 26), MechName(SelectedMech), 21, Color.white);
        // Every one of the five hangar spaces remains visible. Unfilled spaces open the
        // mech chooser, while a locked space remains disabled.
        float slotWidth = Mathf.Min(170, (w - 90) / 5 - 16), stripWidth = 5 * slotWidth + 48, stripX = (w - stripWidth) * .5f;
        for (int s = 0; s < 5; s++)
        {
            Rect r = new Rect(stripX + s * (slotWidth + 12), h - 214, slotWidth, 135);
            bool unlocked = s < Mode.Hangar.UnlockedSlots;
            // Card s shows the s-th equipped mech from Equipped. Because filled is tested before
            // unlocked, a filled card is drawn even when s is at or past UnlockedSlots.
            bool filled = s < active.Count;
            MechMenuStyle.Card(r, filled && SelectedMech == active[s], true);
            if (filled)
            {
                int slot = active[s];
                Texture2D portrait = Mode.HangarPortrait(slot);
                if (portrait != null)
                    GUI.DrawTexture(new Rect(r.x + 2, r.y + 1, r.width - 4, 107), portrait, ScaleMode.ScaleToFit);
                Text(new Rect(r.x + 5, r.yMax - 26, r.width - 10, 23), MechName(slot), 10, Blue);
                // An invisible button covering the card makes the whole card clickable. Choosing a
                // mech also closes the chooser and clears the notice.
                if (GUI.Button(r, GUIContent.none, GUIStyle.none)) { SelectedMech = slot; choosingMech = false; notice = ""; }
            }
            else if (unlocked)
            {
                Text(new Rect(r.x, r.y + 20, r.width, 36), "+", 30, Blue);
                Text(new Rect(r.x, r.y + 65, r.width, 25), "ESPACIO VACÍO", 12, Blue);
                if (GUI.Button(r, GUIContent.none, GUIStyle.none)) choosingMech = true;
            }
            else
            {
                Text(new Rect(r.x, r.y + 19, r.width, 30), "BLOQUEADO", 13, new Color(.5f, .6f, .72f));
                // Locked card s is labelled as level s + 1, together with the profile's
                // requirement text for that index.
                Text(new Rect(r.x, r.y + 56, r.width, 25), "NIVEL " + (s + 1), 14, Gold);
                Text(new Rect(r.x, r.y + 84, r.width, 23), HangarProfile.SlotRequirement(s), 13, Blue);
            }
        }
        if (Mode.Hangar.UnlockedSlots < 5)
        {
            _ = HangarProfile.RequiredXP[Mode.Hangar.UnlockedSlots];
            // The unlock button is greyed out until the profile reports that an unlock is
            // possible. GUI.enabled is reset right after so later controls stay active.
            GUI.enabled = Mode.Hangar.CanUnlock;
            if (MechMenuStyle.Button(new Rect(28, h - 59, 235, 34), "ABRIR · " + HangarProfile.SlotRequirement(Mode.Hangar.UnlockedSlots)))
            { Mode.UnlockHangar(); notice = "Espacio abierto. Elige un mech para ocuparlo."; }
            GUI.enabled = true;
        }
        // A fight can start only for a mech that CombatReady accepts.
        GUI.enabled = Mode.Hangar.CombatReady(SelectedMech);
        if (MechMenuStyle.Button(new Rect(w - 242, h - 61, 214, 40), "LUCHAR")) { Mode.BeginHangarBattle(SelectedMech); notice = ""; }
        GUI.enabled = true;
        // The chooser is drawn last, so its panel paints over the slot strip.
        if (choosingMech) ChooseMech(w, h);
    }

    void ChooseMech(float w, float h)
    {
        Rect panel = new Rect(w / 2 - 355, h / 2 - 155, 710, 310); Fill(panel, new Color(.025f, .055f, .12f)); MechMenuStyle.Panel(panel, "ELEGIR MECH");
        // Offers mech identities 0 to 3. A card counts as already added when any of the first five
        // equipped slots maps to that identity through MechIdentity.
        for (int s = 0; s < 4; s++)
        {
            Rect card = new Rect(panel.x + 18 + s * 172, panel.y + 62, 158, 194); bool added = false;
            for (int i = 0; i < 5; i++) if (Mode.Hangar.Equipped[i] && HangarProfile.MechIdentity(i) == s) added = true;
            MechMenuStyle.Card(card, false, true);
            Texture2D image = Mode.HangarPortrait(s); if (image != null) GUI.DrawTexture(new Rect(card.x, card.y, card.width, 154), image, ScaleMode.ScaleToFit);
            // The caption is "already equipped", "available" when owned, or otherwise the mech's
            // price with the currency that EquipmentEconomy ties to its rarity.
            Text(new Rect(card.x, card.yMax - 34, card.width, 27), added ? "YA EQUIPADO" : (Mode.Hangar.OwnsMech(s) ? "DISPONIBLE" : EquipmentEconomy.Mech(s).Price + " " + EquipmentEconomy.CurrencyName(EquipmentEconomy.CurrencyForRarity(EquipmentEconomy.Mech(s).Rarity))), 10, EquipmentEconomy.RarityColor(EquipmentEconomy.Mech(s).Rarity));
            GUI.enabled = !added;
            // Selection and chooser close happen only when EquipHangarMech returns true. A failed
            // equip leaves the chooser open.
            if (GUI.Button(card, GUIContent.none, GUIStyle.none) && Mode.EquipHangarMech(s, -1)) { SelectedMech = s; choosingMech = false; notice = "Mech añadido al hangar."; }
            GUI.enabled = true;
        }
        if (MechMenuStyle.Button(new Rect(panel.xMax - 130, panel.yMax - 40, 110, 28), "VOLVER")) choosingMech = false;
    }

    void Arsenal(float w, float h)
    {
        // The preview is loaded by energy-suffixed name. Every list row below reuses this one
        // texture for the selected energy.
        weaponPreview = Resources.Load<Texture2D>("UI/GeminisPreview" + SelectedEnergy);
        int mechCount = 0;
        // Only slots 1, 3 and 4 get Gemelas buttons, laid out from x = 710 in steps of 155. Each
        // label shows that mech's energy capacity.
        foreach (int slot in Equipped()) if (slot == 1 || slot == 3 || slot == 4)
            {
                if (MechMenuStyle.Button(new Rect(710 + mechCount++ * 155, 66, 145, 36), (slot == 3 ? "GUARDIÁN · " : "TESLA · ") + EquipmentEconomy.MechCapacity(slot, Mode.Hangar))) SelectedMech = slot;
            }
        if (mechCount == 0) Text(new Rect(710, 69, w - 730, 29), "Añade Tesla o Guardián al hangar para equipar", 12, Blue);
        WeaponRankSpec spec = WeaponCatalog.Find(SelectedEnergy, SelectedStars, SelectedMaxed);
        // Copies are clamped to 1..EquipmentLimit. A limit of 0 or less still allows one copy.
        float rightPanelX = w - 310; SelectedCopies = Mathf.Clamp(SelectedCopies, 1, Mathf.Max(1, spec.EquipmentLimit));
        float displayScale = WeaponVisualScale.ForEnergy(SelectedEnergy); Rect weaponArea = new Rect(190, 128, rightPanelX - 212, 255);
        // The preview rectangle is the weapon area scaled about its centre. With a scale of 0.8, a
        // 600×255 area becomes 480×204 on the same centre.
        Rect displayed = new Rect(weaponArea.center.x - weaponArea.width * displayScale / 2, weaponArea.center.y - weaponArea.height * displayScale / 2, weaponArea.width * displayScale, weaponArea.height * displayScale);
        if (weaponPreview != null) GUI.DrawTexture(displayed, weaponPreview, ScaleMode.ScaleToFit);
        MechMenuStyle.Panel(new Rect(24, 124, 145, 338), ""); Text(new Rect(32, 137, 129, 28), "GEMELAS", 18, Gold); Text(new Rect(32, 175, 129, 25), "ENERGÍA", 12, Blue);
        if (MechMenuStyle.Button(new Rect(38, 212, 117, 32), "TODAS")) filter = 0;
        for (int i = 0; i < 5; i++) if (MechMenuStyle.Button(new Rect(38, 254 + i * 35, 117, 29), WeaponCatalog.Energies[i] + " ENERGÍA")) filter = WeaponCatalog.Energies[i];
        if (MechMenuStyle.Button(new Rect(38, 430, 117, 28), "ATRIBUTOS")) AttributesOpen = true;
        Color purple = new Color(.95f, .35f, 1); Color rank = SelectedMaxed ? purple : Gold; Text(new Rect(205, 401, rightPanelX - 230, 33), "GEMELAS " + SelectedEnergy + " · LEGENDARIA / GUIADA", 20, rank);
        // Seven rank buttons: indices 0 to 5 are 1 to 6 stars, and index 6 is 6 stars with the
        // maxed flag. Only the button matching both values gets the border.
        for (int i = 0; i < 7; i++)
        {
            int star = Mathf.Min(6, i + 1); bool max = i == 6;
            Rect rankButton = new Rect(205 + i * 75, 436, 68, 30);
            if (MechMenuStyle.Button(rankButton, max ? "6★ MAX" : star + " ★")) { SelectedStars = star; SelectedMaxed = max; }
            if (SelectedStars == star && SelectedMaxed == max) MechMenuStyle.Border(rankButton, max ? purple : Gold, 2);
        }
        Text(new Rect(205, 468, rightPanelX - 230, 20), "ATRIBUTOS", 12, Blue); Rect table = new Rect(205, 489, rightPanelX - 230, 151); MechMenuStyle.Panel(table, "");
        // An unconfirmed spec shows a placeholder instead of numbers in these rows.
        Stat(table, 0, "Poder", spec.Confirmed ? "" + spec.Power : "Por confirmar"); Stat(table, 1, "Daño por disparo", spec.Confirmed ? spec.DamagePerMissile.ToString("N0") : "Por confirmar"); Stat(table, 2, "Alcance óptimo", spec.Confirmed ? ("0–" + spec.OptimalRange + " m") : "Por confirmar");
        // Energy use is copies × energy against the mech's capacity. For example, 2 copies at 12
        // energy with capacity 30 reads "24 / 30", and a capacity of 0 or less shows a dash.
        Stat(table, 3, "Recarga", spec.Confirmed ? spec.ReloadSeconds + " s" : "Por confirmar"); int capacity = EquipmentEconomy.MechCapacity(SelectedMech, Mode.Hangar); Stat(table, 4, "Consumo de energía", (SelectedCopies * SelectedEnergy) + " / " + (capacity > 0 ? "" + capacity : "—"));
        Text(new Rect(rightPanelX + 4, 111, 278, 26), "SERIE COMPLETA · 5 VARIANTES", 13, Blue);
        if (MechMenuStyle.Button(new Rect(rightPanelX + 12, 145, 270, 29), descending ? "ENERGÍA ↓" : "ENERGÍA ↑")) descending = !descending;
        int shownData = 0;
        for (int s = 0; s < 5; s++)
        {
            // Descending order reads the energy table from its last entry back, using index 4 − s.
            int e = WeaponCatalog.Energies[descending ? 4 - s : s];
            // Rows that don't match the filter are skipped without advancing shownData, so the
            // visible rows stay packed at the top.
            if (filter != 0 && filter != e) continue;
            // Fixed equipment height: five visible candidates and no clipped local scroll list.
            Rect row = new Rect(rightPanelX + 12, 184 + shownData++ * 84, 270, 76); MechMenuStyle.Card(row, SelectedEnergy == e, true); MechMenuStyle.Border(row, rank, SelectedEnergy == e ? 2.5f : 1);
            if (weaponPreview != null) GUI.DrawTexture(new Rect(row.x + 4, row.y + 6, 88, 52), weaponPreview, ScaleMode.ScaleToFit);
            Text(new Rect(row.x + 96, row.y + 6, 162, 25), e + " ENERGÍA", 17, rank); Text(new Rect(row.x + 96, row.y + 30, 162, 20), SelectedMaxed ? "MÁXIMO MORADO" : SelectedStars + " ESTRELLAS", 11, Blue);
            // Each row looks up its own energy at the currently selected star rank and maxed flag.
            WeaponRankSpec candidate = WeaponCatalog.Find(e, SelectedStars, SelectedMaxed);
            Text(new Rect(row.x + 9, row.y + 54, 252, 18), candidate.Confirmed ? "PODER " + candidate.Power + " · GUIADA" : "DATOS POR CONFIRMAR", 10, Blue);
            if (GUI.Button(row, GUIContent.none, GUIStyle.none)) SelectedEnergy = e;
        }
        // Copy count c can be chosen only while it is within the weapon's equipment limit and c ×
        // energy fits the mech's capacity.
        for (int c = 1; c <= 2; c++) { GUI.enabled = c <= spec.EquipmentLimit && c * SelectedEnergy <= capacity; if (MechMenuStyle.Button(new Rect(490 + (c - 1) * 90, h - 64, 82, 35), c + " ARMA" + (c == 2 ? "S" : ""))) SelectedCopies = c; }
        int owned = Mode.Hangar.GeminiRank(SelectedEnergy); bool maxed = Mode.Hangar.GeminiMaxed(SelectedEnergy);
        if (owned == 0)
        {
            int price = EquipmentEconomy.GeminiPrice(SelectedEnergy);
            // Buying needs a confirmed 1-star spec and a gold balance of at least the price. A
            // successful buy moves the selection to 1 star, not maxed.
            GUI.enabled = WeaponCatalog.Find(SelectedEnergy, 1, false).Confirmed && Mode.Hangar.Balance("gold") >= price;
            if (MechMenuStyle.Button(new Rect(rightPanelX + 12, h - 64, 270, 39), "COMPRAR 1★ · " + price + " Lanratixes") && Mode.BuyHangarGemini(SelectedEnergy)) { SelectedStars = 1; SelectedMaxed = false; notice = "Gemelas añadidas al arsenal."; }
        }
        else
        {
            // Equipping is allowed only when the selected rank exactly matches the owned rank and
            // maxed state, the spec is confirmed, and the copies fit the mech's capacity.
            GUI.enabled = WeaponCatalog.Find(SelectedEnergy, SelectedStars, SelectedMaxed).Confirmed && SelectedStars == owned && SelectedMaxed == maxed && SelectedCopies * SelectedEnergy <= EquipmentEconomy.MechCapacity(SelectedMech, Mode.Hangar);
            // A false result from SetHangarGemini is reported as that weapon and energy already
            // being equipped on another mech.
            if (MechMenuStyle.Button(new Rect(rightPanelX + 12, h - 64, 270, 39), "EQUIPAR EN " + (SelectedMech == 3 ? "GUARDIÁN" : "TESLA"))) notice = Mode.SetHangarGemini(SelectedMech, SelectedEnergy, SelectedStars, SelectedMaxed, SelectedCopies) ? "Armas equipadas." : "Arma y energía ya equipadas en otro mech.";
            // The upgrade targets rank owned + 1. At 6 stars the next step is the maxed state,
            // which the button labels as "MÁXIMO".
            GUI.enabled = !maxed && EquipmentEconomy.CanUpgradeWeapon(Mode.Hangar, owned + 1, SelectedEnergy);
            // After a successful upgrade, the selection is synced to the new owned rank, so the
            // equip button's exact-match test passes.
            if (MechMenuStyle.Button(new Rect(205, h - 64, 270, 35), maxed ? "ARMA AL MÁXIMO" : (owned == 6 ? "MÁXIMO" : "SIGUIENTE ESTRELLA") + " · " + EquipmentEconomy.WeaponUpgradeLabel(owned + 1, SelectedEnergy)) && Mode.UpgradeHangarGemini(SelectedEnergy)) { SelectedStars = Mode.Hangar.GeminiRank(SelectedEnergy); SelectedMaxed = Mode.Hangar.GeminiMaxed(SelectedEnergy); notice = "Atributos mejorados."; }
        }
        GUI.enabled = true;
    }

    public void Attributes(float w, float h)
    {
        Rect overlay = new Rect(24, 112, w - 48, h - 137); Fill(overlay, new Color(.025f, .055f, .12f)); MechMenuStyle.Panel(overlay, "ATRIBUTOS · GEMELAS " + SelectedEnergy);
        if (MechMenuStyle.Button(new Rect(overlay.xMax - 125, overlay.y + 7, 107, 28), "VOLVER")) AttributesOpen = false;
        string[] rows = { "Coste de energía", "Límite equipamiento", "Poder", "Daño por cargador", "Daño por disparo", "Cadencia de fuego", "Cargador", "Recarga", "Alcance óptimo", "Alcance máximo", "Velocidad proyectil", "Prob. daño doble", "Radio de daño" };
        // Uses a 211-unit label column, seven equal value columns and rows sharing the remaining
        // height. At h = 720 the overlay is 583 high, so each row is (583 − 97) / 13 ≈ 37.4.
        float label = 211, width = (overlay.width - label - 12) / 7, rowH = (overlay.height - 97) / rows.Length;
        // Every even row gets a background stripe to make the table easier to read.
        for (int r = 0; r < rows.Length; r++) { float y = overlay.y + 88 + r * rowH; if (r % 2 == 0) MechMenuStyle.Row(new Rect(overlay.x + 3, y, overlay.width - 6, rowH)); MechMenuStyle.Label(new Rect(overlay.x + 14, y, label - 12, rowH), rows[r], 12, Gold); }
        for (int c = 0; c < 7; c++)
        {
            // The columns follow the rank buttons: 1 to 6 stars, then 6 stars maxed.
            int star = Mathf.Min(6, c + 1); bool max = c == 6; WeaponRankSpec spec = WeaponCatalog.Find(SelectedEnergy, star, max);
            float x = overlay.x + label + c * width; Color color = max ? new Color(.95f, .35f, 1) : Gold;
            // Values must stay in the same order as the row labels, because both arrays are
            // indexed by r. The double-damage probability is a fraction, so 0.15 is shown as
            // "15%".
            string[] values = { "" + spec.Energy, "" + spec.EquipmentLimit, "" + spec.Power, "" + spec.MagazineDamage, "" + spec.DamagePerMissile, spec.CadenceRPM + " rpm", "" + spec.MagazineSize, spec.ReloadSeconds + " s", spec.OptimalMinimumRange + "–" + spec.OptimalRange + " m", spec.MaximumRange + " m", "" + spec.ProjectileSpeed, Mathf.RoundToInt(spec.DoubleDamageProbability * 100) + "%", spec.BlastRadius + " m" };
            if (SelectedStars == star && SelectedMaxed == max) MechMenuStyle.Border(new Rect(x, overlay.y + 48, width, overlay.height - 57), Blue, 1.5f);
            // An invisible button over the column header selects that rank.
            if (GUI.Button(new Rect(x + 3, overlay.y + 51, width - 6, 30), GUIContent.none, GUIStyle.none)) { SelectedStars = star; SelectedMaxed = max; }
            Text(new Rect(x, overlay.y + 52, width, 28), max ? "6★ MAX" : new string('★', star), 12, color);
            // Rows 2 to 4 (power, magazine damage and damage per shot) are highlighted green.
            // Unconfirmed specs show dashes.
            for (int r = 0; r < rows.Length; r++) Text(new Rect(x, overlay.y + 88 + r * rowH, width, rowH), spec.Confirmed ? values[r] : "—", 12, r == 2 || r == 3 || r == 4 ? new Color(.65f, 1, .3f) : Blue);
        }
    }
    /// <summary>
    /// Rows are 26 units apart, starting 10 below the panel top. The label takes the left 55% and
    /// the value starts at 56%.
    /// </summary>
    static void Stat(Rect r, int row, string label, string value) { float y = r.y + 10 + row * 26; MechMenuStyle.Label(new Rect(r.x + 14, y, r.width * .55f, 24), label, 13, Blue); Text(new Rect(r.x + r.width * .56f, y, r.width * .4f - 12, 24), value, 14, Color.white); }

    /// <summary>
    /// Only the backdrop is created at runtime here, so it is the only texture this component
    /// destroys.
    /// </summary>
    void OnDestroy() { if (backdrop != null) Destroy(backdrop); }
}
