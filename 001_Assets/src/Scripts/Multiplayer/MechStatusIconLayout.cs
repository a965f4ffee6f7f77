/*
 * Places up to five status icons above a character, one slot per MechStatusKind, in rows of three
 * that face the main camera. Register stores an icon on the actor's layout component, adding the
 * component if needed, and lays the icons out at once. After that, LateUpdate runs late in the
 * frame: it collects the active icons, scales them to a near-constant screen size and positions
 * them.
 */
using UnityEngine;

/// <summary>
/// Coloca hasta cinco iconos como ventanas compactas del mismo tamaño y las agrupa de tres en tres.
/// Se ejecuta al final para leer la cámara ya resuelta.
/// </summary>
[DefaultExecutionOrder(1000)]
public sealed class MechStatusIconLayout : MonoBehaviour
{
    readonly Transform[] icons = new Transform[5];
    /// <summary>
    /// Scratch list of visible icons, reused every frame.
    /// </summary>
    readonly Transform[] active = new Transform[5];
    Camera view;
    CharacterController body;
    public int VisibleCount { get; private set; }

    public static void Register(PracticeTarget actor, MechStatusKind kind, Transform icon)
    {
        if (actor == null || icon == null) return;
        var layout = actor.GetComponent<MechStatusIconLayout>();
        if (layout == null) layout = actor.gameObject.AddComponent<MechStatusIconLayout>();
        layout.icons[(int)kind] = icon;
        icon.localScale = Vector3.one * .8f;
        layout.LateUpdate();
    }

    void Awake() => body = GetComponent<CharacterController>();

    void LateUpdate()
    {
        VisibleCount = 0;
        foreach (var icon in icons) if (icon != null && icon.gameObject.activeInHierarchy) active[VisibleCount++] = icon;
        if (VisibleCount == 0) return;
        if (view == null || !view.isActiveAndEnabled) view = Camera.main;
        if (view == null) return;

        float depth = Mathf.Max(.1f, Vector3.Dot(transform.position - view.transform.position, view.transform.forward));
        float unitsPerPixel = view.orthographic ? 2f * view.orthographicSize / Mathf.Max(1, view.pixelHeight)
            : 2f * depth * Mathf.Tan(view.fieldOfView * .5f * Mathf.Deg2Rad) / Mathf.Max(1, view.pixelHeight);
        // Aims for about 28 pixels. With fov 60, depth 40 and 1080 px, 2·40·tan30/1080 ≈ .043
        // units per pixel, giving scale ≈ 1.2 and step 1.35; the scale is clamped to .8–2.4.
        float scale = Mathf.Clamp(28f * unitsPerPixel, .8f, 2.4f), step = scale + .15f;
        float head = body != null ? body.center.y + body.height * .5f : 2.5f;
        var center = transform.position + Vector3.up * (head + .65f);
        for (int i = 0; i < VisibleCount; i++)
        {
            // With five icons, row 0 has three cells and row 1 has two, at offsets of -.5 and +.5
            // steps, so each row is centered. Rows stack upward.
            int row = i / 3, column = i % 3, cells = Mathf.Min(3, VisibleCount - row * 3);
            var icon = active[i]; icon.localScale = Vector3.one * scale;
            icon.position = center + view.transform.right * ((column - (cells - 1) * .5f) * step) + view.transform.up * (row * step);
            icon.rotation = view.transform.rotation;
        }
    }
}
