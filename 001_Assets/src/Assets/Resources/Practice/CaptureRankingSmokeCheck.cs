/*
 * Runs in a player build when a command-line flag names an output file, and tests capture-point
 * rules, capture scoring and beacon colours without any player input. Start waits, runs the
 * CaptureRule stage checks in Stages, builds throwaway pilots around one beacon position, and
 * drives a single CaptureRule through contested, partial, completed, neutralizing and recapturing
 * steps, passing each result to BattleRanking.RecordCapture. It then cycles a BeaconVisuals
 * instance through owners and compares the rendered colours. Every Check adds to a shared counter
 * and error list. The report is written as PASS or FAIL, and the process exits with code 0 or 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public sealed class CaptureRankingSmokeCheck : MonoBehaviour {
    /// <summary>
    /// output is the report path taken from the command line; checks counts every Check call, and
    /// errors keeps the label of each check that failed.
    /// </summary>
    string output; int checks; readonly List<string> errors = new List<string>();
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot() {
        if (Application.isEditor) return;
        string[] a = Environment.GetCommandLineArgs();
        int i = Array.IndexOf(a, "-lanratix-capture-ranking-smoke");
        if (i >= 0 && i + 1 < a.Length)
            new GameObject("Prueba de puntuación de captura").AddComponent<CaptureRankingSmokeCheck>().output = a[i + 1];
    }
    /// <summary>
    /// Each label is a failure message, so it is recorded only when the condition is false.
    /// </summary>
    void Check(bool ok, string label) { checks++; if (!ok) errors.Add(label); }
    void Stages() {
        // Both starting owners are run, and human moves to whichever side is attacking, so each
        // rule is checked from both teams' points of view.
        for (int owner = 0; owner < 2; owner++) {
            int other = 1 - owner; bool human = other == 0;
            CaptureRule r = new CaptureRule { Owner = owner };
            // 4.9 s must still leave the old owner while Neutralizing; the extra 0.1 s reaches 5
            // s, which must turn the point neutral (-1) and reset Seconds to 0.
            r.Step(4.9f, human, !human, "Atacante", other, false, 1);
            Check(r.Owner == owner && r.Neutralizing, "Pierde dueño antes de neutralizar");
            r.Step(.1f, human, !human, "Atacante", other, true, 1);
            Check(r.Owner == -1 && r.Seconds == 0 && !r.Neutralizing, "No queda blanca al completar primera etapa");
            r.Step(4.9f, human, !human, "Atacante", other, true, 1);
            Check(r.Owner == -1, "Captura antes de completar segunda etapa");
            r.Step(.1f, human, !human, "Atacante", other, true, 1);
            Check(r.Owner == other && r.CapturingTeam == -1, "No completa segunda etapa");
            // Leaving the point at 5 s with nobody present must keep it neutral with no progress,
            // not hand it back to the old owner.
            r = new CaptureRule { Owner = owner };
            r.Step(5, human, !human, "Atacante", other, false, 1);
            r.Step(1, false, false, null, -1, false, 1);
            Check(r.Owner == -1 && r.Seconds == 0, "Abandonar neutralizada restaura antiguo dueño");
            r.Step(4.9f, !human, human, "Defensor", owner, false, 1);
            Check(r.Owner == -1, "Defensor recupera sin capturar");
            r.Step(.1f, !human, human, "Defensor", owner, true, 1);
            Check(r.Owner == owner, "Defensor no puede recuperar neutral");
            // 3 s of neutralizing plus 20 s contested must leave Seconds at 3; 2 more seconds
            // reach 5 and neutralize, and 2 + 3 s then capture.
            r = new CaptureRule { Owner = owner };
            r.Step(3, human, !human, "Atacante", other, false, 1);
            r.Step(20, true, true, "Atacante", other, true, 1);
            Check(r.Owner == owner && r.Seconds == 3 && r.Contested, "Disputa no pausa neutralizacion");
            r.Step(2, human, !human, "Atacante", other, true, 1);
            Check(r.Owner == -1, "No reanuda neutralizacion");
            r.Step(2, human, !human, "Atacante", other, true, 1);
            r.Step(20, true, true, "Atacante", other, true, 1);
            Check(r.Owner == -1 && r.Seconds == 2, "Disputa no pausa captura neutral");
            r.Step(3, human, !human, "Atacante", other, true, 1);
            Check(r.Owner == other, "No reanuda captura");
            r = new CaptureRule { Owner = owner };
            // Three units for 5/3 s are expected to count as 3 × 5/3 = 5 s, which completes each
            // stage.
            r.Step(5f / 3, human, !human, "Equipo", other, false, 3);
            Check(r.Owner == -1, "Aliados no aceleran neutralizacion");
            r.Step(5f / 3, human, !human, "Equipo", other, true, 3);
            Check(r.Owner == other, "Aliados no aceleran segunda etapa");
            r = new CaptureRule { Owner = owner };
            // A 30 s step must stop at neutral, and a later 1 s by the defender must start that
            // team's progress at Seconds == 1.
            r.Step(30, human, !human, "Atacante", other, false, 1);
            Check(r.Owner == -1, "Paso largo omite estado blanco");
            r.Step(1, !human, human, "Defensor", owner, false, 1);
            Check(r.Owner == -1 && r.CapturingTeam == owner && r.Seconds == 1, "Cambio de equipo hereda progreso");
        }
    }
    /// <summary>
    /// Builds a scoring pilot whose PracticeTarget sits at the given position with HP forced to
    /// 1000 by reflection, then starts its run for slot 0.
    /// </summary>
    PilotState Pilot(string name, int team, Vector3 position, bool human = false) {
        GameObject o = new GameObject(name); o.transform.position = position;
        PilotState p = new PilotState { Name = name, Team = team, IsHuman = human, ScoringActive = true, Profile = new HangarProfile(), CurrentSlot = 0 };
        PracticeTarget m = o.AddComponent<PracticeTarget>(); m.Initialize(p);
        typeof(PracticeTarget).GetProperty("HP").SetValue(m, 1000);
        p.BeginMechRun(0);
        return p;
    }
    IEnumerator Start() {
        // Real-time wait, so a changed Time.timeScale does not affect it; the checks start after
        // scene startup.
        yield return new WaitForSecondsRealtime(2);
        Stages();
        Vector3 beacon = new Vector3(18000, 100, 18000);
        PilotState human = Pilot("Piloto", 0, beacon, true);
        PilotState ally = Pilot("Aliado", 0, beacon + Vector3.right, false);
        PilotState opponent = Pilot("Enemigo", 1, beacon, false);
        // far is 30 units from the beacon, while ally is 1 unit away; with 10.25 passed to
        // RecordCapture, only the nearer one is expected to score.
        PilotState far = Pilot("Lejos", 0, beacon + Vector3.right * 30, false);
        PilotState destroyed = Pilot("Destruido", 0, beacon, false);
        typeof(PracticeTarget).GetProperty("HP").SetValue(destroyed.Mech, 0);
        PilotState inactive = Pilot("Fuera de partida", 0, beacon, false); inactive.ScoringActive = false;
        // human is listed twice so the checks can confirm that a repeated entry earns only one
        // capture.
        List<PilotState> pilots = new List<PilotState> { human, ally, opponent, far, destroyed, inactive, human };
        CaptureRule capture = new CaptureRule();
        // Both sides are present in this step, so no capture may be credited yet.
        capture.Step(6, true, true, human.Name, 0, true, 2);
        Check(!BattleRanking.RecordCapture(-1, capture, pilots, beacon, 10.25f) && human.Captures == 0, "Premia captura disputada o incompleta");
        capture.Step(1, true, false, human.Name, 0, true, 2);
        Check(!BattleRanking.RecordCapture(-1, capture, pilots, beacon, 10.25f) && human.Captures == 0, "Premia captura parcial");
        // RecordCapture receives the owner from before the step, so it can tell a newly completed
        // capture from a point that was already held.
        int previous = capture.Owner;
        capture.Step(2, true, false, human.Name, 0, true, 2);
        Check(BattleRanking.RecordCapture(previous, capture, pilots, beacon, 10.25f), "No avisa captura humana");
        Check(human.Captures == 1 && ally.Captures == 1, "No premia a ambos colaboradores o duplica piloto");
        Check(opponent.Captures == 0 && far.Captures == 0 && destroyed.Captures == 0 && inactive.Captures == 0, "Premia enemigo, lejos, muerto o inactivo");
        Check(human.CurrentRun.Captures == 1, "No registra mech que capturó");
        previous = capture.Owner;
        // Staying on a beacon that team 0 already owns must not award a second bonus.
        capture.Step(10, true, false, human.Name, 0, true, 2);
        BattleRanking.RecordCapture(previous, capture, pilots, beacon, 10.25f);
        Check(human.Captures == 1, "Repite bono por permanecer en baliza propia");
        // With 100 damage, 1 kill and 1 capture, the snapshot is expected to total 10100.
        human.DamageDealt = 100; human.Kills = 1;
        PilotBattleResult result = BattleRanking.Snapshot(pilots).Find(v => v.Name == human.Name);
        Check(result.Captures == 1 && result.Score == 10100, "Puntuación no suma daño, baja y captura");
        // Ending the run and zeroing the mech's HP must leave the score computed above unchanged.
        human.ConsumeCurrent();
        typeof(PracticeTarget).GetProperty("HP").SetValue(human.Mech, 0);
        Check(BattleRanking.Snapshot(pilots).Find(v => v.Name == human.Name).Score == result.Score, "Perder mech elimina puntos de captura");
        previous = capture.Owner;
        // Neutralizing alone must not award the opponent; only the completed second stage does.
        capture.Step(5, false, true, opponent.Name, 1, false, 1);
        Check(capture.Owner == -1 && !BattleRanking.RecordCapture(previous, capture, pilots, beacon, 10.25f) && opponent.Captures == 0, "Neutralizar otorga bono de captura");
        previous = capture.Owner;
        capture.Step(5, false, true, opponent.Name, 1, true, 1);
        BattleRanking.RecordCapture(previous, capture, pilots, beacon, 10.25f);
        Check(opponent.Captures == 1, "No puntúa captura enemiga");
        previous = capture.Owner;
        // The ally retakes the point; the human's mech is destroyed, so only the ally's count is
        // expected to rise, to 2.
        capture.Step(5, true, false, ally.Name, 0, false, 1);
        Check(capture.Owner == -1 && !BattleRanking.RecordCapture(previous, capture, pilots, beacon, 10.25f) && ally.Captures == 1, "Recuperacion puntua durante neutralizacion");
        previous = capture.Owner;
        capture.Step(5, true, false, ally.Name, 0, true, 1);
        BattleRanking.RecordCapture(previous, capture, pilots, beacon, 10.25f);
        Check(ally.Captures == 2 && human.Captures == 1, "Recaptura legítima falla o premia mech destruido");
        Check(human.BestMech.Copy().Captures == 1, "Mejor mech pierde registro de captura");

        BeaconVisuals visual = BeaconVisuals.Create(beacon + Vector3.right * 50, "Etapas", 10.25f);
        // Switches between team, neutral and the other team, waiting 1.4 s of scaled time after
        // each so the colour transition can settle.
        foreach (int owner in new[] { 0, -1, 1, -1, 0 }) {
            visual.SetState(owner, -1, 0, false);
            yield return new WaitForSeconds(1.4f);
            Color body = visual.CoreMaterial.color;
            Color expected = BeaconVisuals.TeamColor(owner);
            // The summed RGB difference must be under 0.03, so small blending remainders are
            // tolerated.
            Check(Mathf.Abs(body.r - expected.r) + Mathf.Abs(body.g - expected.g) + Mathf.Abs(body.b - expected.b) < .03f, "Emisor no sigue dueño " + owner);
            if (owner == -1) {
                Color boundary = visual.Boundary.startColor;
                Check(boundary.r > .97f && boundary.g > .97f && boundary.b > .97f, "Aro neutral no se vuelve blanco");
            }
        }
        // While team 0 makes progress on a point owned by team 1, the progress line is expected to
        // be shown and white.
        visual.SetState(1, 0, 2, false);
        yield return new WaitForSeconds(.05f);
        LineRenderer progress = Array.Find(visual.GetComponentsInChildren<LineRenderer>(), v => v.name == "Progreso de captura");
        Check(progress.enabled && progress.startColor.r > .99f && progress.startColor.g > .99f && progress.startColor.b > .99f,
              "Progreso de neutralizacion ya usa azul");
        Destroy(visual.gameObject);
        // The first line is PASS or FAIL, followed by the version, the check count and one line
        // per failure label.
        File.WriteAllText(output, (errors.Count == 0 ? "PASS" : "FAIL") + "\nVersion: " + Application.version
            + "\nComprobaciones: " + checks + "\nErrores: " + errors.Count + "\n" + string.Join("\n", errors.ToArray()));
        foreach (PilotState pilot in pilots) if (pilot.Mech != null) Destroy(pilot.Mech.gameObject);
        // The exit code reports the result to whatever launched the process.
        Application.Quit(errors.Count == 0 ? 0 : 1);
    }
}
