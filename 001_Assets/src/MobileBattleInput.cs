/*
 * Mobile touch controls for battle, gathered into a per-frame snapshot that input readers query in
 * place of the keyboard. OnGUI runs for each input event and updates the raw touch fields: stick
 * offset, accumulated aim drag, fire flags and the pressed button's key. Update then commits them
 * into MobileBattleState, whose current-versus-previous comparison yields the held, pressed and
 * released queries. Attach sets the arena and mode; until both are set CanRead is false and OnGUI
 * releases every touch.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Estado táctil de un cuadro: palanca de movimiento, arrastre de mira y botones.</summary>
public sealed class MobileBattleState
{
    public enum Role { None, FireLeft, FireRight }
    public Vector2 Movement { get; private set; }
    public Vector2 AimDelta { get; private set; }
    /// <summary>
    /// Touched keys from the latest commit and the one before; KeyDown is true only on the first
    /// commit in which a key appears.
    /// </summary>
    readonly HashSet<KeyCode> keys = new HashSet<KeyCode>(), previousKeys = new HashSet<KeyCode>();
    /// <summary>
    /// Indexed by Role; slot 0 (None) is never written, and every query rejects None before
    /// indexing.
    /// </summary>
    readonly bool[] roles = new bool[3], previousRoles = new bool[3];
    public bool KeyHeld(KeyCode key) => keys.Contains(key);
    public bool KeyDown(KeyCode key) => keys.Contains(key) && !previousKeys.Contains(key);
    public bool Held(Role role) => role != Role.None && roles[(int)role];
    public bool Pressed(Role role) => role != Role.None && roles[(int)role] && !previousRoles[(int)role];
    public bool Released(Role role) => role != Role.None && !roles[(int)role] && previousRoles[(int)role];
    /// <summary>Publica lo tocado durante el cuadro anterior.</summary>
    internal void Commit(Vector2 movement, Vector2 aimDelta, ICollection<KeyCode> heldKeys, bool left, bool right)
    {
        // previousKeys must copy keys before keys is replaced, otherwise KeyDown would compare the
        // new set with itself.
        previousKeys.Clear(); previousKeys.UnionWith(keys); keys.Clear(); keys.UnionWith(heldKeys);
        // Roles follow the same rule: the old flags are copied before the new fire flags overwrite
        // them.
        System.Array.Copy(roles, previousRoles, roles.Length);
        roles[(int)Role.FireLeft] = left; roles[(int)Role.FireRight] = right;
        // The stick is clamped to length 1, so a 240 px drag (offset 2) is reported as 1.
        Movement = Vector2.ClampMagnitude(movement, 1f); AimDelta = aimDelta;
    }
}

/// <summary>Controles táctiles del combate en móvil: palanca a la izquierda, mira arrastrando a la derecha
/// y botones de disparo, turbo, recarga, habilidad y fijar blanco. GameInput los lee en lugar del teclado.</summary>
[DefaultExecutionOrder(-900)]
public sealed class MobileBattleInput : MonoBehaviour
{
    /// <summary>
    /// StickRadius is the drag in pixels for full stick deflection; AimScale converts drag pixels
    /// to aim units, so 50 px gives 4.
    /// </summary>
    const float StickRadius = 120f, AimScale = .08f;
    static readonly (string label, KeyCode key)[] Buttons =
    {
        ("Turbo", KeyCode.LeftShift), ("Habilidad", KeyCode.Space), ("Recargar I", KeyCode.Q),
        ("Recargar D", KeyCode.E), ("Fijar", KeyCode.T)
    };
    ArenaPrototype arena;
    BeaconMode mode;
    readonly MobileBattleState state = new MobileBattleState();
    readonly HashSet<KeyCode> touchedKeys = new HashSet<KeyCode>();
    Vector2 stickCentre, stick, aimDelta, lastPointer;
    bool stickActive, aiming, fireLeft, fireRight;
    /// <summary>
    /// -1 means no button is held; at most one button is held at a time.
    /// </summary>
    int pressedButton = -1;

    public static void Attach(ArenaPrototype arena, BeaconMode mode)
    {
        if (!Application.isMobilePlatform || arena == null || mode == null) return;
        // Reuses an existing component, so repeated calls only update arena and mode.
        var input = arena.GetComponent<MobileBattleInput>(); if (input == null) input = arena.gameObject.AddComponent<MobileBattleInput>();
        input.arena = arena; input.mode = mode;
    }

    public bool CanRead => enabled && mode != null && mode.IsBattleActive && !mode.WorkshopOpen;
    public MobileBattleState State => state;

    void Update()
    {
        // A stick that is not touched reports zero, and aimDelta is cleared after the commit so
        // each frame carries only the drag since the previous Update.
        state.Commit(stickActive ? stick : Vector2.zero, aimDelta, touchedKeys, fireLeft, fireRight);
        aimDelta = Vector2.zero;
    }

    static Rect ButtonRect(int index)
    {
        float size = Mathf.Min(Screen.width, Screen.height) * .13f;
        Rect safe = Screen.safeArea;
        // Buttons sit in rows of three, counted leftward from the safe area's right edge; index 4
        // is column 1, row 1, raised 1.2 sizes above the bottom.
        return new Rect(safe.xMax - (index % 3 + 1) * (size + 14f), safe.yMax - (index / 3 + 1) * (size + 14f) - size * 1.2f, size, size);
    }
    Rect FireRect(int side)
    {
        float size = Mathf.Min(Screen.width, Screen.height) * .17f;
        Rect safe = Screen.safeArea;
        // Side 0 sits left of side 1, both on the bottom row.
        return new Rect(side == 0 ? safe.xMax - 2 * (size + 14f) : safe.xMax - size - 14f, safe.yMax - size - 14f, size, size);
    }

    void OnGUI()
    {
        // Releasing here keeps no touch held while the battle is inactive or the workshop is open.
        if (!CanRead) { Release(); return; }
        GUI.depth = -500;
        for (int i = 0; i < Buttons.Length; i++)
            GUI.Box(ButtonRect(i), new GUIContent(Buttons[i].label), GUI.skin.label);
        GUI.Box(FireRect(0), new GUIContent("Fuego I"), GUI.skin.label);
        GUI.Box(FireRect(1), new GUIContent("Fuego D"), GUI.skin.label);
        Event current = Event.current;
        Vector2 pointer = current.mousePosition;
        switch (current.type)
        {
        case EventType.MouseDown:
            // Only one touch is tracked: a new press drops whatever was held.
            Release();
            if (FireRect(0).Contains(pointer)) fireLeft = true;
            else if (FireRect(1).Contains(pointer)) fireRight = true;
            else
            {
                // The first button that contains the pointer wins.
                for (int i = 0; i < Buttons.Length && pressedButton < 0; i++)
                    if (ButtonRect(i).Contains(pointer)) { pressedButton = i; touchedKeys.Add(Buttons[i].key); }
                // A touch on no button in the left 40 % of the screen starts the stick centred
                // there; anywhere else starts aiming.
                if (pressedButton < 0 && pointer.x < Screen.width * .4f) { stickActive = true; stickCentre = pointer; stick = Vector2.zero; }
                else if (pressedButton < 0) aiming = true;
            }
            lastPointer = pointer; current.Use();
            break;
        case EventType.MouseDrag:
            if (stickActive)
            {
                Vector2 offset = (pointer - stickCentre) / StickRadius;
                // y is negated because GUI y grows downward, so dragging up gives positive stick
                // y.
                stick = new Vector2(offset.x, -offset.y);
            }
            else if (aiming || fireLeft || fireRight)
            {
                // Dragging while a fire button is held also steers the aim, so one finger can fire
                // and aim.
                Vector2 moved = pointer - lastPointer;
                aimDelta += new Vector2(moved.x, -moved.y) * AimScale;
            }
            lastPointer = pointer; current.Use();
            break;
        case EventType.MouseUp:
            // Lifting the finger clears every touch state.
            Release(); current.Use();
            break;
        }
    }

    void Release()
    {
        stickActive = aiming = fireLeft = fireRight = false; stick = Vector2.zero;
        pressedButton = -1; touchedKeys.Clear();
    }

    void OnDisable() { Release(); }
}
