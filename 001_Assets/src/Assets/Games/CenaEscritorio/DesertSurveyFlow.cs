/*
 * Adds a persistent watcher that, when F8 is pressed while a beacon's workshop is open, swaps the
 * current scene for a fresh desert workshop scene. It also defines the serializable plan and mark
 * data.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

public sealed class DesertSurveyEntry : MonoBehaviour
{
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Install()
    {
        // If a host already exists, no second one is made.
        if (FindAnyObjectByType<DesertSurveyEntry>() != null) return;
        var host = new GameObject("Entrada al taller del desierto");
        DontDestroyOnLoad(host); host.AddComponent<DesertSurveyEntry>();
    }

    void Update()
    {
        if (CortanaLocalChat.BlocksInput) return;
        var beacon = FindAnyObjectByType<BeaconMode>();
        if (GameInput.GetKeyDown(KeyCode.F8) && beacon != null && beacon.WorkshopOpen && !AudioSettingsMenu.BlocksCombatInput) Open();
    }

    public static void Open()
    {
        var state = SceneManager.GetActiveScene();
        // The new scene is made active first so the object created below lands in it rather than
        // in the scene being unloaded.
        SceneManager.SetActiveScene(SceneManager.CreateScene("Desierto - taller 240 x 180"));
        // Normal time is restored in case the old scene had paused it.
        Time.timeScale = 1;
        new GameObject("Taller del desierto").AddComponent<DesertSurvey>();
        SceneManager.UnloadSceneAsync(state);
    }
}

[System.Serializable] public sealed class DesertMark { public int id; public int kind; public float x; public float z; }
[System.Serializable] public sealed class DesertPlan { public int schema = 1; public float width = 240f; public float depth = 180f; public string north = "+Z"; public string sun = "11:00 AM (referencia visual)"; public List<DesertMark> marks = new List<DesertMark>(); }
