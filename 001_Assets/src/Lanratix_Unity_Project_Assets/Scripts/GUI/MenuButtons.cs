/*
 * Draws one of six equipment navigation icons centred on a point, using immediate-mode GUI. Draw
 * first tries a texture loaded from Resources by icon index and cached. If one loads, it draws
 * that texture in a 98×88 rect and returns. Otherwise it shifts GUI.matrix so that an 80×70 local
 * box is centred on the point, and calls one vector routine built from the Box, Line, Disc, Panel
 * and Bolt helpers and a shared five-colour palette. GUI.matrix and GUI.color are saved before
 * drawing and restored afterwards.
 */
using UnityEngine;

// Iconos de navegación del selector de equipamiento: textura si existe, si no un dibujo vectorial propio.
public static class EquipmentNavigationIcons
{
    /// <summary>
    /// The array index is the icon number passed to Draw, and each entry is also the texture file
    /// name; entries 2 and 3 are the left and right weapon.
    /// </summary>
    static readonly string[] RealisticNames = { "summary", "mech", "weapon_left", "weapon_right", "pilot", "mods" };
    /// <summary>
    /// Lazy cache parallel to RealisticNames. A slot stays null while its texture is missing, so
    /// the load is retried on every Draw call for that icon.
    /// </summary>
    static readonly Texture2D[] Realistic = new Texture2D[6];
    static readonly Color Ink = new Color(0.035f, 0.075f, 0.14f), Steel = new Color(0.36f, 0.53f, 0.70f),
        Light = new Color(0.78f, 0.89f, 1), Cyan = new Color(0.28f, 0.87f, 1), Gold = new Color(1, 0.71f, 0.29f);
    /// <summary>
    /// Coordinates for all helpers are in the 80×70 local space that Draw sets up through
    /// GUI.matrix.
    /// </summary>
    static void Box(float x, float y, float w, float h, Color color, float radius = 2f) => HangarActionUI.Round(new Rect(x, y, w, h), color, radius);
    static void Line(float x, float y, float a, float b, Color color, float width = 2f) => CombatHUD.Line(new Vector2(x, y), new Vector2(a, b), color, width);
    /// <summary>
    /// A square whose corner radius is half its side, so it renders round; for example, radius 12
    /// gives a 24×24 box at (x−12, y−12) with corner radius 12.
    /// </summary>
    static void Disc(float x, float y, float radius, Color color) => Box(x - radius, y - radius, radius * 2, radius * 2, color, radius);
    static void Panel(float x, float y, float w, float h)
    {
        // Later calls paint over earlier ones, so the order matters: an Ink shadow 2 units lower,
        // then the Steel face, then a 2-unit Light highlight strip inset by 1.
        Box(x, y + 2, w, h, Ink, 3); Box(x, y, w, h, Steel, 3); Box(x + 1, y + 1, w - 2, 2, Light, 1);
    }
    static void Bolt(float x, float y) { Disc(x, y, 1.7f, Ink); Disc(x - .3f, y - .4f, .65f, Light); }
    // Dibujos de respaldo, cada uno dentro de una caja de 80×70 unidades.
    static void Summary()
    {
        // Ficha frontal de control: cabecera, planos y datos resumidos.
        Panel(17, 6, 46, 55); Box(23, 13, 34, 41, Ink, 2); Panel(31, 2, 18, 10); Box(35, 5, 10, 2, Cyan, 1);
        // Three rows spaced 8 units apart, with bars 17, 14 and 11 units wide.
        for (int i = 0; i < 3; i++) { Disc(28, 21 + i * 8, 1.7f, Cyan); Box(34, 20 + i * 8, 17 - i * 3, 2, Light, 1); }
        Line(27, 48, 53, 48, Steel, 1); Box(29, 42, 4, 5, Cyan, 1); Box(37, 38, 4, 9, Cyan, 1); Box(45, 33, 4, 14, Gold, 1);
        Disc(61, 49, 12, Ink); Disc(61, 48, 10, Steel); Disc(61, 48, 7, Ink); Line(57, 48, 60, 51, Cyan, 2); Line(60, 51, 66, 44, Cyan, 2);
    }
    static void Mech()
    {
        // Silueta de mecha: hombros, cabeza, torso y patas.
        Line(27, 21, 14, 33, Ink, 11); Line(53, 21, 66, 33, Ink, 11); Panel(7, 18, 18, 17); Panel(55, 18, 18, 17);
        Box(10, 23, 12, 4, Ink, 2); Box(58, 23, 12, 4, Ink, 2); Panel(9, 36, 12, 17); Panel(59, 36, 12, 17);
        Box(12, 40, 6, 6, Cyan, 2); Box(62, 40, 6, 6, Cyan, 2); Panel(30, 3, 20, 17); Box(33, 10, 14, 5, Ink, 2);
        Box(34, 11, 5, 2, Cyan, 2); Box(42, 11, 5, 2, Cyan, 2); Panel(24, 21, 32, 25); Box(29, 26, 22, 12, Ink, 3);
        Line(31, 28, 40, 34, Cyan, 2); Line(49, 28, 40, 34, Cyan, 2); Disc(40, 36, 3, Gold); Bolt(27, 24); Bolt(53, 24);
        Panel(30, 44, 20, 8); Panel(23, 51, 14, 12); Panel(43, 51, 14, 12); Disc(30, 53, 3, Ink); Disc(50, 53, 3, Ink);
        Box(20, 62, 18, 5, Light, 2); Box(42, 62, 18, 5, Light, 2);
    }
    static void Weapon(bool right)
    {
        // For the right weapon, the matrix old·Translate(80)·Scale(−1) maps local x to 80−x,
        // mirroring the left drawing inside the same box; for example, the disc at x=19 lands at
        // x=61.
        Matrix4x4 old = GUI.matrix;
        if (right)
            GUI.matrix = old * Matrix4x4.Translate(new Vector3(80, 0, 0)) * Matrix4x4.Scale(new Vector3(-1, 1, 1));
        Line(24, 45, 20, 60, Ink, 9); Panel(17, 53, 13, 9); Disc(19, 36, 12, Ink); Disc(19, 36, 8, Steel); Disc(19, 36, 4, Gold);
        Panel(26, 15, 39, 17); Panel(26, 39, 39, 17); Box(30, 21, 28, 5, Ink, 2); Box(30, 43, 28, 5, Ink, 2);
        Panel(22, 31, 43, 8); Box(27, 33, 22, 3, Gold, 1); Panel(60, 17, 13, 36); Box(64, 20, 6, 30, Ink, 1);
        for (int i = 0; i < 3; i++) { Disc(67, 25 + i * 10, 3.6f, Steel); Disc(68, 25 + i * 10, 2.4f, new Color(.92f, .16f, .15f)); }
        for (int i = 0; i < 3; i++) { Box(34 + i * 7, 16, 3, 3, Light, 1); Box(34 + i * 7, 51, 3, 3, Light, 1); }
        Bolt(29, 29); Bolt(57, 39);
        // Restoring here keeps the mirror from applying to anything Draw paints afterwards, such
        // as the selection bar.
        GUI.matrix = old;
    }
    static void Pilot()
    {
        // Retrato frontal: hombros, casco y visera.
        Box(15, 44, 50, 21, Ink, 9); Box(19, 44, 42, 17, Steel, 8); Box(27, 39, 26, 22, Ink, 5); Box(34, 35, 12, 12, Light, 3);
        Disc(40, 24, 15, Ink); Disc(40, 23, 12, Light);
        Box(26, 14, 28, 12, Steel, 7); Box(29, 16, 22, 8, Ink, 4); Box(31, 18, 8, 3, Cyan, 1); Box(42, 18, 7, 3, Cyan, 1);
        Box(24, 23, 5, 11, Steel, 2); Box(51, 23, 5, 11, Steel, 2); Line(54, 31, 48, 36, Gold, 2); Disc(47, 36, 2, Gold);
        Line(29, 45, 35, 56, Light, 2); Line(51, 45, 45, 56, Light, 2); Box(37, 49, 6, 12, Steel, 2);
        Box(22, 51, 7, 7, Gold, 2); Box(51, 51, 7, 7, Steel, 2);
    }
    static void Module()
    {
        for (int i = 0; i < 4; i++)
        {
            // x runs 24, 34, 44, 54 for the top and bottom pins, and the same values minus 6 (18
            // to 48) are the y positions of the side pins.
            float x = 24 + i * 10;
            Box(x, 5, 3, 10, Steel, 1); Box(x, 55, 3, 10, Steel, 1); Box(9, x - 6, 10, 3, Steel, 1); Box(61, x - 6, 10, 3, Steel, 1);
        }
        Panel(18, 13, 44, 44); Box(22, 17, 36, 36, Ink, 4); Panel(28, 23, 24, 24); Box(32, 27, 16, 16, Ink, 3);
        Disc(40, 35, 6, Cyan); Disc(40, 35, 3, Ink); Line(40, 29, 40, 41, Light, 1); Line(34, 35, 46, 35, Light, 1);
        Bolt(24, 19); Bolt(56, 19); Bolt(24, 51); Bolt(56, 51); Line(22, 35, 27, 35, Cyan, 1); Line(53, 35, 58, 35, Cyan, 1);
        Box(37, 17, 5, 3, Gold, 2); Box(37, 50, 5, 3, Gold, 2);
    }
    public static void Draw(int icon, Vector2 center, bool selected, bool hover)
    {
        // An index outside 0–5 skips the texture lookup and falls through to the vector path.
        if (icon >= 0 && icon < RealisticNames.Length)
        {
            // Texturas en Resources/UI/EquipmentIconsRealistic; si faltan, se dibuja el icono vectorial.
            if (!Realistic[icon])
                Realistic[icon] = Resources.Load<Texture2D>("UI/EquipmentIconsRealistic/" + RealisticNames[icon]);
            // Unity's object truth test treats a null or destroyed texture as false, so a failed
            // load falls back to the vector drawing.
            if (Realistic[icon])
            {
                Color old = GUI.color;
                // White keeps the caller's GUI.color from tinting the texture; the previous colour
                // is put back before returning.
                GUI.color = Color.white;
                GUI.DrawTexture(new Rect(center.x - 49, center.y - 44, 98, 88), Realistic[icon], ScaleMode.ScaleToFit, true);
                GUI.color = old;
                return;
            }
        }
        Matrix4x4 previous = GUI.matrix;
        // Translating by centre minus (40, 35) places the middle of the 80×70 drawing box on
        // center, on top of any matrix the caller already set.
        GUI.matrix = previous * Matrix4x4.Translate(new Vector3(center.x - 40, center.y - 35, 0));
        Color oldColor = GUI.color; GUI.color = Color.white;
        // Every icon other than 0–4 draws Module, including 5 and out-of-range values.
        if (icon == 0) Summary(); else if (icon == 1) Mech(); else if (icon == 2 || icon == 3) Weapon(icon == 3);
        else if (icon == 4) Pilot(); else Module();
        // A 36×2 bar under the drawing, at local y 68: cyan when selected, and a paler blue when
        // only hovered.
        if (selected || hover) Box(22, 68, 36, 2, selected ? Cyan : new Color(.45f, .65f, .86f), 1);
        GUI.color = oldColor; GUI.matrix = previous;
    }
}
