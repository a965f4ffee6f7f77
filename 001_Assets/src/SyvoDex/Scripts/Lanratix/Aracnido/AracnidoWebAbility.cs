/*
 * Runs the Aracnido dome ability as a timeline from one start time: 1.75 s deploying, then 10 s
 * active, then ready again 25 s later. Activate checks Ready, stamps the times and starts a dome
 * object that is created once and reused. Update ends the cycle early when the dome breaks, and
 * ApplyEMP does the same; both restart a 25 s cooldown. DrawHUD only reads the resulting state.
 */
using UnityEngine;

/// <summary>Cúpula de Seda del Arácnido: 10 s activa, 25 s de recarga.</summary>
public sealed class AracnidoWebAbility : MonoBehaviour
{
    public const float DeploymentSeconds = 1.75f;
    PracticeTarget owner;
    /// <summary>
    /// -1000 marks no deployment; Update tests started &gt; -100 to see whether one is under way.
    /// </summary>
    float started = -1000f, readyAt;
    AracnidoDomeVisual dome;

    public bool Deploying => enabled && owner != null && owner.IsAlive && Time.time >= started && Time.time < started + DeploymentSeconds;
    public bool Active => dome?.Broken != true && enabled && owner != null && owner.IsAlive && Time.time >= started + DeploymentSeconds && Time.time < started + DeploymentSeconds + 10f;
    public bool Running => Deploying || Active;
    public float ActiveRemaining => Active ? (started + DeploymentSeconds + 10f - Time.time) : 0f;
    public float CooldownRemaining => Mathf.Max(0f, readyAt - Time.time);
    public bool Ready => enabled && owner != null && owner.IsAlive && !owner.IsStunned && !Running && Time.time >= readyAt;
    public int CurrentShieldHP => dome == null ? 0 : dome.CurrentHP;
    public AracnidoDomeVisual Dome => dome;

    public void Initialize(PracticeTarget mech) { owner = mech; }
    void Awake() { Initialize(GetComponent<PracticeTarget>()); }
    void OnDisable() { ResetDeployment(); }
    public void ResetDeployment()
    {
        // Setting readyAt to 0 makes the ability ready at once, unlike ApplyEMP and a broken dome.
        started = -1000f; readyAt = 0f;
        if (dome != null) dome.gameObject.SetActive(false);
    }

    public bool Activate()
    {
        if (!Ready) return false;
        started = Time.time;
        // e.g. activating at 100 deploys until 101.75, stays active until 111.75 and is ready
        // again at 136.75.
        readyAt = started + DeploymentSeconds + 10f + 25f;
        if (dome == null) dome = new GameObject("Cúpula de Seda · 18m").AddComponent<AracnidoDomeVisual>();
        // Shield HP comes from the pilot's mech stars and falls back to 1 when the pilot or
        // profile is missing.
        dome.Begin(transform.position, owner.Team, AracnidoDefinition.ShieldHP(owner.Pilot?.Profile?.MechStars(8) ?? 1));
        return true;
    }

    public void ApplyEMP()
    {
        if (!enabled) return;
        // El impulso electromagnético desconecta la tejedura; recarga fija en 25 s.
        started = -1000f;
        readyAt = Time.time + 25f;
        if (dome != null) dome.gameObject.SetActive(false);
    }

    public static bool InRadius(Vector3 centre, Vector3 point)
    {
        Vector3 d = point - centre; d.y = 0f; // el lienzo cubre el volumen completo del aliado
        // Only horizontal distance counts, up to 9 m (81 = 9²); height never matters.
        return d.sqrMagnitude <= 81f;
    }
    public static float Mobility(PracticeTarget mech) { return 1f; }

    void Update()
    {
        // Runs once per break, because started is reset below the check's threshold.
        if (started > -100f && dome != null && dome.Broken) { started = -1000f; readyAt = Time.time + 25f; }
        if (dome != null && !Running) dome.gameObject.SetActive(false);
    }

    /// <summary>Medidor de la habilidad en el HUD: anillo circular.</summary>
    public void DrawHUD(Rect panel)
    {
        // Primero la protección activa completa; después la recarga de 25 s.
        float remaining = Deploying ? DeploymentSeconds - (Time.time - started) : Active ? ActiveRemaining : CooldownRemaining;
        // Cooldown progress rises from 0 to 1; e.g. 10 s left gives 1 − 10/25 = 0.6, shown as 60%
        // with 10 in the centre.
        float progress = Deploying ? 1f : Active ? remaining / 10f : Ready ? 1f : 1f - Mathf.Clamp01(remaining / 25f);
        CombatHUD.Ring(panel, 1f, new Color(0.12f, 0.32f, 0.48f, 0.9f));
        CombatHUD.Ring(panel, progress, AracnidoDomeVisual.Cyan);
        CombatHUD.Text(new Rect(panel.x + 4f, panel.center.y - 24f, panel.width - 8f, 36f),
            Ready ? "⌒" : Mathf.CeilToInt(remaining).ToString(), 27, AracnidoDomeVisual.Cyan,
            TextAnchor.MiddleCenter);
        CombatHUD.Text(new Rect(panel.x - 10f, panel.yMax - 25f, panel.width + 20f, 14f),
            Deploying ? "DESPLEGANDO" : Active ? "CÚPULA" : Ready ? "LISTA" : Mathf.FloorToInt(progress * 100f) + "%",
            10, AracnidoDomeVisual.Violet, TextAnchor.MiddleCenter);
        if (Active) CombatHUD.Text(new Rect(panel.x - 38f, panel.y - 22f, panel.width + 76f, 16f),
            CurrentShieldHP.ToString("N0") + " HP", 11, AracnidoDomeVisual.Cyan, TextAnchor.MiddleCenter);
        CombatHUD.Text(new Rect(panel.x - 10f, panel.yMax + 4f, panel.width + 20f, 16f),
            "ESPACIO", 10, CombatHUD.Cyan, TextAnchor.MiddleCenter);
    }
    /// <summary>
    /// The dome is created as its own GameObject, so it is destroyed here along with the ability.
    /// </summary>
    void OnDestroy() { if (dome != null) Destroy(dome.gameObject); }
}
