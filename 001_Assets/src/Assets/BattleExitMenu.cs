using UnityEngine;

/// <summary>
/// Esc durante una partida abre la confirmación para salir: "No, continuar" vuelve al combate y "Sí, ir al hangar"
/// abandona la partida y vuelve al hangar. Mientras está abierta, el combate no recibe controles.
/// </summary>
public class BattleExitMenu : MonoBehaviour
{
    public static bool Open { get; private set; }
    static int closedFrame = -1;
    /// <summary>También el fotograma en que se cierra, para que el clic de la ventana no dispare.</summary>
    public static bool BlocksInput => Open || Time.frameCount == closedFrame;
    BeaconMode mode;

    void Awake() { mode = GetComponent<BeaconMode>(); }

    bool InBattle => mode != null && !mode.WorkshopOpen && !mode.Finished && mode.Human != null;

    void Update()
    {
        if (Open && !InBattle) { Close(false); return; }
        if (!InBattle || AudioSettingsMenu.Open || AudioSettingsMenu.BlocksCombatInput || CortanaLocalChat.BlocksInput) return;
        if (!GameInput.GetKeyDown(KeyCode.Escape) || closedFrame == Time.frameCount) return;
        if (Open) Close(true);
        else { Open = true; Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }
    }

    void Close(bool resume)
    {
        Open = false; closedFrame = Time.frameCount;
        bool battle = resume && mode != null && mode.IsBattleActive && mode.Human?.Mech != null && mode.Human.Mech.IsAlive;
        Cursor.lockState = battle ? CursorLockMode.Locked : CursorLockMode.None; Cursor.visible = !battle;
    }

    void OnGUI()
    {
        if (!Open) return;
        int depth = GUI.depth; GUI.depth = -2800;
        int choice = ApprovedPopupStyle.ExitDialog();
        GUI.depth = depth;
        if (choice == 1) Close(true);
        else if (choice == 2)
        {
            Close(false);
            Debug.Log("Partida abandonada: volviendo al hangar.");
            mode.ReturnToWorkshop();
        }
    }

    void OnDisable() { if (Open) Close(false); }
}
