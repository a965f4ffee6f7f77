using UnityEngine;

/// <summary>Reserva finita del turbo (SHIFT): se gasta mientras se corre y se recarga al soltar. Al agotarse
/// no vuelve a encender hasta recuperar una quinta parte.</summary>
public sealed class TurboCharge
{
    public const float Duration = 5f, Recharge = 8f, RestartFraction = .2f;
    float charge = Duration;
    bool exhausted;
    public bool Boosting { get; private set; }
    public float Fraction => Mathf.Clamp01(charge / Duration);
    public void Reset() { charge = Duration; exhausted = Boosting = false; }
    public void Step(float deltaTime, bool held, bool moving)
    {
        if (exhausted && charge >= Duration * RestartFraction) exhausted = false;
        Boosting = held && moving && !exhausted && charge > 0f;
        if (Boosting)
        {
            charge = Mathf.Max(0f, charge - deltaTime);
            if (charge <= 0f) exhausted = true;
        }
        else charge = Mathf.Min(Duration, charge + deltaTime * Duration / Recharge);
    }
}
