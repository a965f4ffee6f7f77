/*
 * Runs a navigation check only in a built player, and only when "-lanratix-nav196" is followed by
 * a report path. OnGUI draws a fixed black panel with a HUD weapon block and icon on it. Start
 * captures that as a screenshot, then builds a floor and a thin wall and checks that
 * TacticalNavigation refuses the straight crossing, routes around the wall, and finds an escape
 * point. A CharacterController is then pushed into the wall until BotProgressWatch reports it
 * blocked, and it walks the escape route. The check confirms that standing still or walking
 * normally is not taken as being stuck. The shared counter and error list become a report file and
 * the exit code.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Comprobaciones físicas mínimas solo para CI. Se activa únicamente con
/// -lanratix-nav196 fuera del editor; no cambia la partida normal.
/// </summary>
public sealed class Navigation196Check : MonoBehaviour
{
    string output;
    readonly List<string> errors = new List<string>();
    int checks;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot()
    {
        string[] arguments = System.Environment.GetCommandLineArgs();
        int marker = System.Array.IndexOf(arguments, "-lanratix-nav196");
        // Application.isEditor stops it in the editor even when the argument is present.
        if (Application.isEditor || marker < 0 || marker + 1 >= arguments.Length) return;
        var go = new GameObject("Prueba esquina y recuperacion");
        Navigation196Check check = go.AddComponent<Navigation196Check>();
        check.output = arguments[marker + 1];
    }

    void Check(bool ok, string label)
    {
        checks++;
        if (!ok) errors.Add(label);
    }

    void OnGUI()
    {
        // Para la imagen verificada se fija un lienzo opaco y determinista y
        // el HUD se dibuja después.
        GUI.depth = -1000;
        GUI.color = Color.black;
        GUI.DrawTexture(new Rect(0f, 0f, 360f, 150f), Texture2D.whiteTexture);
        GUI.color = Color.white;
        CombatHUD.Weapon(new Rect(25f, 25f, 125f, 70f), "STAR BREAKER 16", 11, 12, 12,
            0f, 11f, false, "CLIC IZQUIERDO", false, -1f, null, null);
        CombatHUD.Icon(new Rect(220f, 35f, 60f, 60f), 11, CombatHUD.Cyan);
    }

    IEnumerator Start()
    {
        yield return new WaitForSecondsRealtime(2f);
        // The end-of-frame wait lets this frame's OnGUI draw first, and the extra frame lets the
        // capture finish before the scene changes.
        yield return new WaitForEndOfFrame();
        ScreenCapture.CaptureScreenshot(output + "-icon.png");
        yield return null;

        // Lugar lejos del combate real: suelo y pared grande que corta la esquina.
        GameObject floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // Floor top is at y 30.2 (30 + 0.4/2). The wall spans y 30.2–35.2 and z −77 to −71, at x
        // −104, 0.3 m thick. Start (x −108) and behind (x −100) sit 0.08 m above the floor on
        // opposite sides, so the straight line crosses the wall.
        floor.transform.position = new Vector3(-104f, 30f, -74f);
        floor.transform.localScale = new Vector3(12f, 0.4f, 12f);
        GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        wall.transform.position = new Vector3(-104f, 32.7f, -74f);
        wall.transform.localScale = new Vector3(0.3f, 5f, 6f);
        // Moves the new colliders into the physics scene now, so the TravelClear and route queries
        // see them before any physics step.
        Physics.SyncTransforms();
        Vector3 start = new Vector3(-108f, 30.28f, -74f);
        Vector3 behind = new Vector3(-100f, 30.28f, -74f);
        Check(!TacticalNavigation.TravelClear(start, behind), "Permite atravesar pared con extremos libres");

        var nav = new TacticalNavigation();
        nav.Build();
        List<Vector3> route = nav.Route(start, behind);
        Check(route.Count > 0, "No encuentra rodeo sin atravesar pared");
        Vector3 previous = start;
        foreach (Vector3 waypoint in route) {
            Check(TacticalNavigation.TravelClear(previous, waypoint), "Segmento de ruta corta esquina: "
                + previous + " a " + waypoint);
            // Above 29 keeps every waypoint on this floor level, whose top is 30.2.
            Check(waypoint.y > 29f, "Salta a otro piso");
            previous = waypoint;
        }
        // The last waypoint must lie within 0.2 m of behind.
        Check(Vector3.Distance(previous, behind) < 0.2f, "Ruta no llega al destino");

        // El robot acaba de rozar el muro: debe encontrar un paso corto y
        // seguro antes de volver al camino.
        Vector3 contact = new Vector3(-105.06f, 30.28f, -74f);
        Vector3 escape = nav.EscapePoint(contact, behind, 0);
        Check(Vector3.Distance(contact, escape) > 1f && TacticalNavigation.TravelClear(contact, escape), "Sin salida segura desde pared");

        var walker = new GameObject("Colision de prueba");
        walker.layer = 9;
        walker.transform.position = contact;
        var character = walker.AddComponent<CharacterController>();
        // Centre at half the height puts the capsule bottom at the transform position.
        character.height = 3.5f; character.radius = 0.9f; character.center = Vector3.up * 1.75f;
        var scanner = new BotProgressWatch();
        bool detected = false;
        // Each step pushes 3 × 0.02 = 0.06 m toward the wall with a 0.02 s step, at most 100
        // steps, and stops at the first blocked report.
        for (int i = 0; i < 100; i++) {
            character.Move(Vector3.right * 3f * 0.02f);
            if (scanner.Blocked(walker.transform.position, true, 0.02f)) { detected = true; break; }
        }
        Check(detected, "No detecta intento de avanzar contra pared");

        // Despegue normal: el bot sigue la ruta hasta el punto de salida.
        List<Vector3> escapeRoute = nav.Route(walker.transform.position, escape);
        // A 5 s scaled-time limit ends the walk even if the route is not finished. A leg advances
        // once the horizontal gap is below 0.23 m, and the downward term keeps pressing the
        // controller onto the floor.
        int leg = 0; float began = Time.time;
        while (leg < escapeRoute.Count && Time.time - began < 5f) {
            Vector3 to = escapeRoute[leg] - walker.transform.position; to.y = 0f;
            if (to.magnitude < 0.23f) { leg++; continue; }
            character.Move((to.normalized * 3f + Vector3.down * 10f) * Time.deltaTime);
            yield return null;
        }
        Check(Vector3.Distance(walker.transform.position, contact) > 1f, "No sale de esquina sin recibir disparo");

        // Tras reiniciar la vigilancia, esperar quieto o avanzar con normalidad
        // no cuenta como atasco.
        scanner.Reset();
        // A hundred calls at the same point with the moving flag false.
        for (int i = 0; i < 100; i++) Check(!scanner.Blocked(contact, false, 0.02f), "Confunde espera/congelamiento con atasco");
        scanner.Reset();
        // Steps of 0.02 m per 0.02 s call mean normal motion at 1 m/s.
        for (int i = 0; i < 100; i++) Check(!scanner.Blocked(contact + Vector3.forward * i * 0.02f, true, 0.02f), "Recuperacion interrumpe movimiento normal");

        Destroy(walker); Destroy(wall); Destroy(floor);
        // Lines give the result, the player version, the number of checks, the number of errors
        // and one failed label per line.
        File.WriteAllText(output, (errors.Count == 0 ? "PASS" : "FAIL") +
            "\nVersion: " + Application.version + "\nComprobaciones: " + checks + "\nErrores: " + errors.Count +
            "\n" + string.Join("\n", errors));
        Application.Quit(errors.Count == 0 ? 0 : 1);
    }
}
