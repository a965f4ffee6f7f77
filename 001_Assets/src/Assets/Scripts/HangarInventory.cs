/*
 * Draws a full-screen hangar inventory page with Unity's immediate-mode GUI. It lists either the
 * owned mechs or weapon entries as a horizontal carousel of at most three cards. Open reuses or
 * attaches the component on the workshop host, resets its view state and switches the host to this
 * page. Draw then runs on each GUI pass and keeps paging, selection and tab in fields between
 * passes. Selecting a card opens a detail panel beside it, drawn by DrawMech or DrawWeapon, and
 * every description in that panel shares one scroll position.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
public sealed class HangarInventory : MonoBehaviour
{
    /// <summary>
    /// Page number that Open writes to the host; the back button returns the host to page 0.
    /// </summary>
    public const int Page = 4;
    static readonly Color Cyan = new Color(0.3f, 0.95f, 1f);
    /// <summary>
    /// Mech portraits cached by catalogue slot; this component owns them and destroys them in
    /// OnDestroy.
    /// </summary>
    readonly Dictionary<int, Texture2D> portraits = new Dictionary<int, Texture2D>();
    Texture2D background;
    HangarOrbitView orbit;
    /// <summary>
    /// first is the index of the leftmost visible card, and selected is the index of the card whose
    /// detail panel is open, or -1 when none is open.
    /// </summary>
    int first, selected = -1;
    bool weapons;
    Vector2 storyScroll;

    /// <summary>
    /// Reusing an existing component keeps its portrait cache, and the reset makes each opening
    /// start on the Mechs tab at the first card with nothing selected.
    /// </summary>
    public static void Open(HangarWorkshop host)
    {
        HangarInventory c = host.GetComponent<HangarInventory>();
        if (c == null) c = host.gameObject.AddComponent<HangarInventory>();
        c.first = 0; c.storyScroll = Vector2.zero; c.selected = -1; c.weapons = false;
        host.Page = Page;
    }
    void OnDestroy() { foreach (Texture2D t in portraits.Values) if (t != null) Destroy(t); }

    /// <summary>
    /// A new style is built and the font is loaded on every call; wrapped text anchors top-left and
    /// single lines are vertically centred.
    /// </summary>
    static void Text(Rect area, string value, int size, Color color, bool wrap = false)
    {
        GUIStyle s = new GUIStyle(GUI.skin.label)
        { font = Resources.Load<Font>("UI/MenuFont"), fontSize = size, wordWrap = wrap,
          alignment = wrap ? TextAnchor.UpperLeft : TextAnchor.MiddleLeft };
        s.normal.textColor = color;
        GUI.Label(area, value, s);
    }
    /// <summary>
    /// A selected box gets a translucent purple fill inset 8 px inside its frame.
    /// </summary>
    static void Box(Rect area, bool selected = false)
    {
        MechMenuAppearance.Frame(area);
        if (selected) SettingsVisualStyle.Fill(new Rect(area.x+8,area.y+8,area.width-16,area.height-16), new Color(.50f,.10f,.78f,.30f));
    }
    /// <summary>
    /// The active flag maps to state 1 or 0 of the shared armory button.
    /// </summary>
    static bool Button(Rect area, string label, bool active = false)
    {
        return RocketArmoryButtons.Button(area, label, active ? 1 : 0, 20, false);
    }
    public void Draw(BeaconMode mode, HangarWorkshop host, float width, float height)
    {
        if (background == null) background = Resources.Load<Texture2D>("UI/HangarWideBackground");
        Rect screen = new Rect(0, 0, width, height);
        if (background != null) GUI.DrawTexture(screen, background, ScaleMode.ScaleAndCrop);
        SettingsVisualStyle.Fill(screen, new Color(.025f, .020f, .050f, .35f));
        // Returning straight away skips the rest of this pass once the host has switched pages.
        if (Button(new Rect(24,20,140,44), "‹ Volver")) { host.Page = 0; return; }
        Text(new Rect(26,74,520,65), "Inventario", 50, Color.white);
        Text(new Rect(width-255,20,225,44), "Piloto: " + (mode.Human?.Name ?? "Piloto"), 22, Color.white);
        if (Button(new Rect(26,149,165,47), "Mechs", !weapons) && weapons) SwitchTab(false);
        if (Button(new Rect(200,149,165,47), "Armas", weapons) && !weapons) SwitchTab(true);
        HangarProfile profile = mode.Hangar;
        // Owned mechs are the catalogue ids the profile owns, kept in catalogue order.
        int[] owned = Array.FindAll(MechRoster.Catalogue, profile.OwnsMech);
        List<ArmoryEntry> armed = new List<ArmoryEntry>();
        // Every family is crossed with every shotgun energy, and only the combinations the profile
        // ranks above zero are kept, so acquired weapons come first.
        if (weapons)
            foreach (ArmoryFamily family in (ArmoryFamily[])Enum.GetValues(typeof(ArmoryFamily)))
                foreach (int energy in ShotgunCatalog.Energies)
                {
                    ArmoryEntry e = new ArmoryEntry { Family = family, Energy = energy };
                    if (e.Rank(profile) > 0) armed.Add(e);
                }
        // Unacquired shotgun and Prisma entries are then appended as catalogue cards with rank 0.
        if (weapons) armed.AddRange(ArmorySearch.Entries().FindAll(e =>
            (e.Family == ArmoryFamily.Shotgun || e.IsPrisma) && e.Rank(profile) == 0));
        int count = weapons ? armed.Count : owned.Length;
        if (count == 0) { Text(new Rect(65,255,width-130,55), weapons ? "Todavía no tienes armas." : "Todavía no tienes mechs.", 26, Color.white); return; }
        // When the list shrinks, for example after a tab change, a selection past its end is
        // dropped.
        if (selected >= count) selected = -1;
        // With a selection, one of the three slots belongs to the detail panel, so only two cards
        // fit; first is clamped so the last page stays full, e.g. count 5 and visible 2 gives
        // first ≤ 3.
        int visible = selected >= 0 ? 2 : 3; first = Mathf.Clamp(first, 0, Mathf.Max(0,count - visible));
        // Three equal cards share the width minus 122 px of margin and two gaps, and cardY centres
        // the 52 px arrows vertically on the cards.
        float gap = 14, card = (width - 122 - gap * 2) / 3f, cardH = height-270f, cardY = 220f+(cardH-52f)*.5f;
        if (first > 0 && Button(new Rect(15,cardY,40,52), "‹")) { first--; selected = -1; }
        if (first + visible < count && Button(new Rect(width-55,cardY,40,52), "›")) { first++; selected = -1; }
        // The detail panel takes the slot just right of the selected card; e.g. first 1 and
        // selected 2 gives slot 2.
        int detailSlot = selected - first + 1;
        for (int visibleIndex = 0; visibleIndex < visible && first + visibleIndex < count; visibleIndex++)
        {
            int index = first + visibleIndex;
            // Cards at or beyond the detail slot move one slot right to make room for it.
            int drawSlot = selected >= 0 && visibleIndex >= detailSlot ? visibleIndex + 1 : visibleIndex;
            Rect card2 = new Rect(61 + drawSlot * (card + gap), 220, card, cardH);
            ArmoryEntry entry = weapons ? armed[index] : null;
            int slot = weapons ? -1 : owned[index];
            // A weapon counts as equipped if any owned mech carries it; a mech uses the profile's
            // Equipped flag.
            bool equipped = weapons ? Array.Exists(owned, id => entry.Equipped(profile, id)) : profile.Equipped[slot];
            Box(card2, index == selected);
            Text(new Rect(card2.x+13,card2.y+12,card2.width-26,44), entry == null ? HangarWorkshop.MechName(slot) : entry.Name, 22, Color.white);
            if (entry != null && entry.Rank(profile) == 0)
                Text(new Rect(card2.x+13,card2.y+55,card2.width-26,30), "Ficha de catálogo", 18, Cyan);
            if (equipped) Text(new Rect(card2.x+13,card2.y+55,card2.width-26,30), "Equipado", 18, Cyan);
            Texture2D preview = entry != null ? Resources.Load<Texture2D>(entry.PreviewResource)
                : Portrait(mode, slot);
            if (preview != null) GUI.DrawTexture(new Rect(card2.x+12,card2.y+92,card2.width-24,card2.height-108), preview, ScaleMode.ScaleToFit, true);
            // The invisible button covers the whole card. A selection at first+2 or beyond scrolls
            // so that it becomes the second slot and its panel fits in the third; e.g. first 0 and
            // click 2 gives first 1. The early return avoids drawing with the old layout.
            if (GUI.Button(card2, GUIContent.none, GUIStyle.none)) { selected = index; storyScroll = Vector2.zero; if (selected >= first + 3 - 1) first = selected - 3 + 2; return; }
        }
        if (selected >= 0)
        {
            Rect detail = new Rect(61 + detailSlot * (card + gap), 220, card, cardH);
            if (weapons) DrawWeapon(profile, owned, armed[selected], detail);
            else DrawMech(mode, host, owned[selected], detail);
        }
    }
    /// <summary>
    /// Changing tab clears paging, selection and scroll, because indices from one list mean nothing
    /// in the other.
    /// </summary>
    void SwitchTab(bool showWeapons)
    {
        weapons = showWeapons;
        storyScroll = Vector2.zero;
        first = 0;
        selected = -1;
    }
    /// <summary>
    /// A cached entry that is missing or has been destroyed is fetched again from the loadout.
    /// </summary>
    Texture2D Portrait(BeaconMode mode, int slot)
    {
        if (!portraits.TryGetValue(slot, out Texture2D result) || result == null)
        {
            result = mode.Arena.Loadout.CatalogPortrait(slot);
            portraits[slot] = result;
        }
        return result;
    }
    /// <summary>
    /// Panel for one mech: stats, an orbit preview that can be dragged, a description, the left and
    /// right side weapons, and a button that jumps to equipment editing.
    /// </summary>
    void DrawMech(BeaconMode mode, HangarWorkshop host, int slot, Rect area)
    {
        HangarProfile profile = mode.Hangar;
        Box(area);
        float x = area.x + 16, y = area.y, w = area.width - 32;
        Text(new Rect(x,y+7,w,34), HangarWorkshop.MechName(slot), 23, Color.white);
        if (Button(new Rect(area.xMax - 45, y + 7, 35, 34), "×")) { selected = -1; return; }
        DeathAngelRank rank = profile.MechRank(slot);
        Text(new Rect(x,y+39,w,30), $"{rank.HP:N0} HP · {rank.SpeedKmh:0.#} km/h · {EquipmentEconomy.MechCapacity(slot, profile)} energía", 17, Cyan);
        // The orbit view is found or added on first use, then kept in the field.
        if (orbit == null) orbit = GetComponent<HangarOrbitView>(); if (orbit == null) orbit = gameObject.AddComponent<HangarOrbitView>();
        Rect preview = new Rect(x,y+72,w,125);
        Texture view = orbit.View(mode, slot, profile, ReferenceEquipmentMenu.MechPreviewKey(profile, slot), false);
        if (view != null) GUI.DrawTexture(preview, view, ScaleMode.ScaleToFit, true);
        orbit.Handle(preview, slot, () => { }, null);
        Story(new Rect(x,y+196,w,108), InventoryDescriptions.Mech(slot), 16);
        Text(new Rect(x,y+303,w,28), "Izquierda  ·  " + (profile.SideWeapon(slot,0)?.Name ?? "Sin arma"), 17, Cyan);
        Text(new Rect(x,y+331,w,28), "Derecha  ·  " + (profile.SideWeapon(slot,1)?.Name ?? "Sin arma"), 17, Cyan);
        // Configures the equipment menu for this mech and sets host.Page to 2; the edited hangar
        // place is reset to -1.
        if (Button(new Rect(x,area.yMax-57,w,42), "Ir a Equipamiento")) {
            ReferenceEquipmentMenu rm = GetComponent<ReferenceEquipmentMenu>(); if (rm == null) rm = gameObject.AddComponent<ReferenceEquipmentMenu>();
            rm.SetAccess(false); rm.ModernMechPresentation = true; rm.StoreMode = false; rm.Section = 2;
            rm.Mech = host.SelectedMech=slot; rm.ShowAllWeapons(); host.EditingHangarPlace=-1; host.Page=2;
        }
    }
    /// <summary>
    /// Scrollable wrapped text; storyScroll is reset whenever a card is selected or the tab
    /// changes.
    /// </summary>
    void Story(Rect area, string story, int size)
    {
        GUIStyle style = new GUIStyle(GUI.skin.label)
        { font = Resources.Load<Font>("UI/MenuFont"), fontSize = size, wordWrap = true, alignment = TextAnchor.UpperLeft };
        style.normal.textColor = Color.white;
        // The text is measured at the same width it is drawn at, 22 px narrower than the area, so
        // the scroll view's content height matches the wrapped label.
        float contentWidth = area.width - 22;
        float contentHeight = style.CalcHeight(new GUIContent(story), contentWidth);
        storyScroll = GUI.BeginScrollView(area, storyScroll, new Rect(0,0,contentWidth,contentHeight));
        GUI.Label(new Rect(0,0,contentWidth,contentHeight), story, style);
        GUI.EndScrollView();
    }
    /// <summary>
    /// A weapon with no rank shows its energy and price and stops there; an owned one shows its
    /// spec and where it is equipped.
    /// </summary>
    void DrawWeapon(HangarProfile profile, int[] mechs, ArmoryEntry entry, Rect area)
    {
        Box(area); float x = area.x+16, y = area.y, w = area.width-32;
        Text(new Rect(x,y+7,w,36), entry.Name, 25, Color.white);
        if (Button(new Rect(area.xMax - 45, y + 7, 35, 34), "×")) { selected = -1; return; }
        int rank = entry.Rank(profile); Text(new Rect(x,y+49,w,32), rank > 0 ? $"{entry.Energy} energía · {rank} estrellas" : $"{entry.CategoryName} · No adquirida", 19, Cyan);
        Story(new Rect(x,y+92,w,165), InventoryDescriptions.Weapon(entry.Family), 18);
        if (rank <= 0) { Text(new Rect(x,y+262,w,32), $"{entry.Energy} energía · {entry.Price:N0} {EquipmentEconomy.CurrencyName(entry.Currency)}", 18, Cyan); return; }
        WeaponRankSpec spec = entry.Spec(rank, entry.Maxed(profile));
        // Magazine and reload figures appear only when the spec for this rank is marked Confirmed.
        if (spec.Confirmed) Text(new Rect(x,y+262,w,32), $"Cargador: {spec.MagazineSize} · Recarga: {spec.ReloadSeconds:0.#} s", 18, Cyan);
        // Only the first owned mech, in catalogue order, that carries the weapon is named.
        foreach (int id in mechs) if (entry.Equipped(profile, id)) { Text(new Rect(x,y+304,w,40), "Equipado en " + HangarWorkshop.MechName(id), 17, Cyan); break; }
    }
}
