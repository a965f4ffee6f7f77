using UnityEngine;

/// <summary>
/// Radiactivas 16 de la Heiler Tesla: cada hombro lanza una esfera disruptora por la boca de su cañón
/// y recarga 5,5 s. La esfera estalla al chocar o al agotar su alcance (DisruptorRound).
/// </summary>
public sealed class DisruptorWeapon : MonoBehaviour, IManualReloadWeapon
{
    public const float Reload = 5.5f;
    Transform[] mounts;
    PracticeTarget owner;
    readonly float[] ready = new float[2];
    readonly DisruptorRound[] rounds = new DisruptorRound[2];

    public void Initialize(Transform left, Transform right)
    {
        owner = GetComponent<PracticeTarget>();
        mounts = new[] { left, right };
    }

    /// <summary>La esfera de este lado sigue en vuelo.</summary>
    public bool IsFiringSide(int side) => rounds[side] != null;
    /// <summary>Segundos enteros de recarga que faltan.</summary>
    public int Remaining(int side) => Mathf.CeilToInt(Mathf.Max(0f, ready[side] - Time.time));
    public bool ManualReload(int side) => false;

    public void Fire(bool left, bool right)
    {
        if (!enabled || mounts == null || owner == null || !owner.IsAlive || owner.IsStunned || PrismaOverheat.Blocked(this)) return;
        for (int side = 0; side < 2; side++)
        {
            if (!(side == 0 ? left : right) || rounds[side] != null || Time.time < ready[side] || mounts[side] == null) continue;
            rounds[side] = DisruptorRound.Launch(mounts[side], owner);
            ready[side] = Time.time + Reload;
        }
    }

    public void ResetWeapons()
    {
        for (int side = 0; side < 2; side++) { ready[side] = 0f; rounds[side] = null; }
    }

    public void ApplyEMP()
    {
        for (int side = 0; side < 2; side++) { ready[side] = Time.time + Reload; rounds[side] = null; }
    }
}
