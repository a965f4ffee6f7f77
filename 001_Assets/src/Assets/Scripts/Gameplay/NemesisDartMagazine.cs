using UnityEngine;

/// <summary>
/// Cargador de un lanzador Némesis: un clic suelta la ráfaga de seis dardos guiados, uno por intervalo
/// (más lento si el torso está maldito); al vaciarse recarga durante ReloadSeconds.
/// </summary>
public sealed class NemesisDartMagazine
{
    public const int Capacity = NemesisCharge.Capacity;
    public float ReloadSeconds { get; set; } = NemesisDart.Reload;
    public int Ammo { get; private set; } = Capacity;
    public bool Bursting { get; private set; }
    /// <summary>Ciclo completo: los seis dardos ya salieron.</summary>
    public bool Charged => Ammo == 0;
    /// <summary>Los dardos no preparan pulso.</summary>
    public bool PulseReady => false;
    float reloadAt, nextShot;

    public float ReloadRemaining(float now) => Ammo == 0 ? Mathf.Max(0f, reloadAt - now) : 0f;

    public void Tick(float now)
    {
        if (Ammo == 0 && !Bursting && now >= reloadAt) Ammo = Capacity;
    }

    /// <summary>Dispara el siguiente dardo si toca; <paramref name="index"/> es su orden en el cargador (0..5).</summary>
    public bool TryFire(float now, bool trigger, bool blocked, out int index, float torso)
    {
        index = -1;
        Tick(now);
        if (blocked || Ammo == 0) return false;
        if (!Bursting)
        {
            if (!trigger || now < nextShot) return false;
            Bursting = true;
        }
        else if (now < nextShot) return false;
        index = Capacity - Ammo;
        Ammo--;
        nextShot = now + NemesisDart.Interval / Mathf.Max(.05f, torso);
        if (Ammo == 0) { Bursting = false; reloadAt = now + ReloadSeconds; }
        return true;
    }

    public void Cancel() { Bursting = false; }

    public bool ManualReload(float now)
    {
        Tick(now);
        if (Ammo == 0 || Ammo >= Capacity) return false;
        Ammo = 0; Bursting = false; reloadAt = now + ReloadSeconds;
        return true;
    }

    public void ApplyEMP(float now)
    {
        Ammo = 0; Bursting = false; reloadAt = now + ReloadSeconds;
    }

    public void Reset()
    {
        Ammo = Capacity; Bursting = false; reloadAt = nextShot = 0f;
    }
}
