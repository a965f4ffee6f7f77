/*
 * Builds a procedural rocket body for missiles in flight and draws the hangar's rocket weapon
 * page. RocketFlightBody lazily creates one shared mesh and two cached materials (red, and blue
 * for ice) and attaches them to a new child object; the overload that takes an imported model
 * hides that model's mesh renderers first. RocketLuncherMenu.Draw is called by a HangarWorkshop
 * host and drives a RocketLuncherStudio for the rotatable preview and test firing, reading and
 * upgrading ownership through mode.Hangar. The wasOpen flag links Draw and Update: Update clears
 * it when the host leaves page 3, so the next Draw re-reads the owned star level.
 */
using System.Collections.Generic;
using UnityEngine;

public static class RocketFlightBody
{
    /// <summary>
    /// Built on the first Attach and then shared by every flight body.
    /// </summary>
    private static Mesh mesh;
    /// <summary>
    /// Paint caches one material per colour, so every rocket of that colour shares it.
    /// </summary>
    private static Material red;
    private static Material blue;
    /// <summary>
    /// These match Build: the mesh spans z -0.5 to 0.5, and its widest ring has radius 0.14.
    /// </summary>
    public const float Length = 1f;
    public const float Diameter = 0.28f;

    public static GameObject Attach(Transform root, GameObject imported, bool ice)
    {
        // No se usan piezas individuales del modelo artístico: se ocultan y se monta el cuerpo generado.
        foreach (MeshRenderer source in imported.GetComponentsInChildren<MeshRenderer>(true)) source.enabled = false;
        // Passing true to GetComponentsInChildren also includes renderers on inactive children.
        return Attach(root, ice);
    }

    public static GameObject Attach(Transform root, bool ice)
    {
        if (mesh == null) mesh = Build();
        // Layer 8 is set on the body only, not on root.
        GameObject body = new GameObject("Rocket · cuerpo completo en vuelo") { layer = 8 };
        // Passing false keeps local position, rotation and scale at identity, so the body sits at
        // root's origin.
        body.transform.SetParent(root, false);
        body.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer r = body.AddComponent<MeshRenderer>();
        r.sharedMaterial = Paint(ice); r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On; r.receiveShadows = true;
        return body;
    }

    private static Material Paint(bool ice)
    {
        Material material = ice ? blue : red;
        // Returns the cached material when one exists. Otherwise it creates it once and stores it
        // in the matching field.
        if (material != null) return material;
        Color c = ice ? new Color(.08f,.35f,1f) : new Color(.95f,.045f,.025f);
        material = new Material(Shader.Find("Standard")) { name = ice ? "Rocket vuelo azul opaco" : "Rocket vuelo rojo opaco", color = c };
        material.SetFloat("_Metallic", .08f); material.SetFloat("_Glossiness", .30f);
        // Emission is 30% of the base colour, so the red (.95, .045, .025) glows at about (.285,
        // .0135, .0075).
        material.EnableKeyword("_EMISSION"); material.SetColor("_EmissionColor", c * .30f);
        if (ice) blue = material; else red = material;
        return material;
    }

    private static Mesh Build()
    {
        var v = new List<Vector3>(); var t = new List<int>();
        // Five rings run from tail (z -0.5) to nose (z 0.5). Zero radius at both ends closes the
        // body into points.
        float[] z = { -.5f, -.49f, -.40f, .22f, .50f };
        float[] radius = { 0, .10f, .14f, .14f, 0 };
        for (int ring = 0; ring < z.Length; ring++)
            for (int i = 0; i < 20; i++)
            {
                // 20 segments per ring, 18° apart.
                float a = i * Mathf.PI * 2 / 20;
                v.Add(new Vector3(Mathf.Cos(a) * radius[ring], Mathf.Sin(a) * radius[ring], z[ring]));
            }
        for (int ring = 0; ring < z.Length - 1; ring++)
            for (int i = 0; i < 20; i++)
            {
                // The vertex index is ring * 20 + i, and % 20 wraps the last segment to the first.
                // For example, ring 1 with i = 19 gives a = 39 and b = 20. Four bands of 20 quads
                // give 160 triangles over 100 vertices.
                int a = ring * 20 + i, b = ring * 20 + (i + 1) % 20, c = a + 20, d = b + 20;
                t.Add(a); t.Add(b); t.Add(c); t.Add(b); t.Add(d); t.Add(c);
            }
        for (int i = 0; i < 4; i++)
        {
            // Four fins at 90° steps around the z axis, all in the rear half.
            float a = i * Mathf.PI / 2; Vector3 r = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0);
            int start = v.Count;
            // Fin corners: inner root at radius 0.12, z -0.39; tip at radius 0.23, z -0.44; front
            // root at radius 0.13, z -0.08.
            v.Add(r * .12f + Vector3.back * .39f); v.Add(r * .23f + Vector3.back * .44f); v.Add(r * .13f + Vector3.back * .08f);
            // Each fin is repeated with reversed winding on its own three vertices. This makes it
            // visible from both sides and lets RecalculateNormals give each face its own normal
            // instead of averaging the two. The mesh ends with 124 vertices and 168 triangles.
            t.Add(start); t.Add(start + 1); t.Add(start + 2); v.Add(v[start]); v.Add(v[start + 2]); v.Add(v[start + 1]);
            t.Add(start + 3); t.Add(start + 4); t.Add(start + 5);
        }
        Mesh m = new Mesh { name = "Rocket vuelo · cuerpo cerrado y aletas" };
        m.SetVertices(v); m.SetTriangles(t, 0); m.RecalculateNormals(); m.RecalculateBounds();
        return m;
    }
}

public sealed class RocketLuncherMenu : MonoBehaviour
{
    private RocketLuncherStudio studio;
    /// <summary>
    /// The previewed star count. It persists between Draw calls and is reseeded only when the page
    /// opens.
    /// </summary>
    private int stars = 1;
    private Texture2D gradient;
    private string message = "";
    /// <summary>
    /// Static, so the loaded font is shared by all instances.
    /// </summary>
    private static Font font;
    private bool wasOpen;
    private static readonly Color Blue = new Color(.67f,.83f,1f);
    private static readonly Color Green = new Color(.23f,.78f,.43f);
    /// <summary>
    /// Tints the white texture to draw a solid rect, then restores GUI.color.
    /// </summary>
    private static void Fill(Rect r, Color c) { Color p = GUI.color; GUI.color = c; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = p; }
    private static void Text(Rect r, string text, int size, Color color, TextAnchor align = TextAnchor.MiddleLeft)
    {
        // Loaded once, on the first Text call.
        if (font == null) font = Resources.Load<Font>("UI/MenuFont");
        GUIStyle s = new GUIStyle(GUI.skin.label) { font = font, fontSize = size, fontStyle = FontStyle.Bold, alignment = align, wordWrap = true };
        s.normal.textColor = color; GUI.Label(r, text, s);
    }

    public void Draw(BeaconMode mode, HangarWorkshop host, float w, float h)
    {
        if (studio == null) studio = GetComponent<RocketLuncherStudio>();
        if (studio == null) studio = gameObject.AddComponent<RocketLuncherStudio>();
        // opening is true only on the first Draw after creation, or after Update has cleared
        // wasOpen.
        bool opening = !wasOpen;
        wasOpen = true;
        studio.Mounted = false;
        ArmoryEntry selected = GetComponent<ReferenceEquipmentMenu>()?.SelectedWeapon;
        // Uses the weapon chosen in ReferenceEquipmentMenu when it is a rocket; otherwise tier 6.
        int energy = selected != null && selected.Family == ArmoryFamily.RocketLuncher ? selected.Energy : 6;
        // Seeding only when opening lets the −/+ choices persist across frames.
        if (opening) stars = Mathf.Max(1, mode.Hangar.RocketStars(energy));
        // max is the owned state, while stars is the previewed level. Both feed the stats lookup.
        bool max = mode.Hangar.RocketMaxed(energy);
        WeaponRankSpec spec = WeaponCatalog.FindRocket(energy, stars, max);
        // Layout is in 1920 by 1080 units scaled onto the current matrix, so w = 960 and h = 540
        // draws everything at half size. The matrix is restored at the end.
        Matrix4x4 old = GUI.matrix; GUI.matrix *= Matrix4x4.Scale(new Vector3(w / 1920, h / 1080, 1));
        Fill(new Rect(0, 0, 1920, 1080), new Color(.055f, .075f, .14f));
        if (HangarActionUI.Button(new Rect(20, 20, 205, 65), "‹  Volver", new Color(.17f,.32f,.54f), 27))
        { studio.ResetDemo(); host.Page = 2; }
        Text(new Rect(270, 26, 1050, 55), "ROCKET LUNCHER " + energy, 38, Color.white);
        Text(new Rect(1500, 26, 390, 55), "ÉPICA · " + energy + " ENERGÍA", 27, Green, TextAnchor.MiddleRight);
        if (HangarActionUI.Button(new Rect(270, 101, 250, 50), "Star Breaker", new Color(.17f,.32f,.54f), 22))
        { GetComponent<ReferenceEquipmentMenu>().ChooseWeapon(new ArmoryEntry { Family = ArmoryFamily.StarBreaker, Energy = 6 }); }
        Text(new Rect(1030, 99, 850, 54), "Armería · modelo de prueba", 23, Blue, TextAnchor.MiddleRight);
        // Inspect receives the preview rect before View renders into it.
        Rect focus = new Rect(30, 168, 1265, 760); studio.Inspect(focus);
        Texture view = studio.View(mode, host.SelectedMech);
        if (view != null) GUI.DrawTexture(focus, view, ScaleMode.ScaleToFit);
        Text(new Rect(110, 929, 1110, 33), "Arrastra para girar 360° · Inclina hasta ±50°", 23, Blue, TextAnchor.MiddleCenter);

        Fill(new Rect(1330,180,555,740), new Color(.09f,.16f,.25f)); MechMenuStyle.Border(new Rect(1330,180,555,740), Green, 2);
        Text(new Rect(1355,197,510,45), "ROCKET LUNCHER " + energy, 29, Color.white);
        Text(new Rect(1355,246,510,35), "ÉPICA · MISILES DE HIELO Y FUEGO", 21, Green);
        string[] names = { "Energía por arma", "Misiles por cargador", "Daño por cargador",
                           "Alcance máximo", "Tiempo de recarga", "Radio de explosión" };
        string[] values = { energy.ToString(), spec.MagazineSize.ToString(), spec.MagazineDamage.ToString("N0"),
                            spec.MaximumRange + " m", spec.ReloadSeconds + " s", spec.BlastRadius.ToString("0.##") + " m" };
        for (int i = 0; i < names.Length; i++)
        {
            // Rows are 55 units apart from y 300. The sixth ends at 623, just above the star line
            // at 638.
            float y = 300 + i * 55;
            Fill(new Rect(1350,y,515,48), new Color(.045f,.10f,.18f));
            Text(new Rect(1364,y,322,48), names[i], 22, Blue);
            Text(new Rect(1684,y,164,48), values[i], 24, Color.white, TextAnchor.MiddleRight);
        }
        Text(new Rect(1355,638,510,34), new string('★', stars) + " · Atributos de referencia", 23,
            new Color(1, .78f, .28f));
        Text(new Rect(1355,681,510,94), "Azules: hielo y ralentización.\nRojos: explosión de fuego.\nDoce salidas en cuatro filas de tres.", 21, Blue);
        bool owned = mode.Hangar.RocketStars(energy) > 0;
        // GUI.enabled is forced to true here rather than restored to a saved value.
        GUI.enabled = true;
        if (HangarActionUI.Button(new Rect(1355,844,510,56), "Volver al equipamiento", new Color(.10f,.45f,.26f), 23)) host.Page = 2;
        Text(new Rect(40,1050,1240,27), message.Length > 0 ? message : "Un clic: un misil · Mantener pulsado: descarga continua", 20, Blue, TextAnchor.MiddleCenter);
        if (owned && !max)
        {
            // The next level is the owned count plus one, regardless of the previewed stars.
            int nextStar = mode.Hangar.RocketStars(energy) + 1;
            GUI.enabled = EquipmentEconomy.CanUpgradeWeapon(mode.Hangar, nextStar, energy);
            if (HangarActionUI.Button(new Rect(1355,1030,510,40), "Mejorar · " + EquipmentEconomy.WeaponUpgradeLabel(nextStar, energy), new Color(.28f,.35f,.16f), 20))
                if (mode.UpgradeHangarRocket(energy)) message = "Mejora guardada.";
            GUI.enabled = true;
        }
        if (HangarActionUI.Button(new Rect(350,989,270,65), studio.Closed ? "Abrir tapaderas" : "Cerrar tapaderas", new Color(.15f,.36f,.52f), 23)) studio.ToggleCovers();
        // The test button is off while a demo runs.
        GUI.enabled = !studio.Demo;
        if (HangarActionUI.Button(new Rect(640,989,270,65), "Probar descarga", new Color(.10f,.45f,.26f), 23)) studio.StartDemo();
        GUI.enabled = true;
        // A running reload is shown first, in blue. Otherwise the demo's missile count or the
        // ready text is shown, in green.
        Text(new Rect(940,989,355,65), studio.ReloadRemaining > 0f ? "RECARGANDO · " + studio.ReloadRemaining.ToString("0.0") + " s" : (studio.Demo ? "MISILES · " + studio.Remaining + "/12" : "LISTA PARA REVISAR"), 24, studio.ReloadRemaining > 0f ? Blue : Green, TextAnchor.MiddleCenter);
        // The −/+ buttons keep the previewed stars between 1 and 6.
        if (HangarActionUI.Button(new Rect(1350,965,70,55), "−", new Color(.17f,.32f,.54f), 28)) stars = Mathf.Max(1, stars - 1);
        Text(new Rect(1425,965,360,55), "VER ESTRELLAS " + stars, 22, Blue, TextAnchor.MiddleCenter);
        if (HangarActionUI.Button(new Rect(1790,965,70,55), "+", new Color(.17f,.32f,.54f), 28)) stars = Mathf.Min(6, stars + 1);
        GUI.matrix = old;
    }

    private void Update()
    {
        HangarWorkshop host = GetComponent<HangarWorkshop>();
        // On any host page other than 3, the demo is reset and wasOpen cleared, so the next Draw
        // counts as opening.
        if (wasOpen && host != null && host.Page != 3) { studio?.ResetDemo(); wasOpen = false; }
    }
}
