using System;
using UnityEngine;

/// <summary>Montaje de las armas de DEPREDADOR.</summary>
public static class StarDepredadorMount
{
    /// <param name="side">0 izquierda, 1 derecha.</param>
    public static void Fit(Transform weapon, int side)
    {
        // Only 0 and 1 are valid sides.
        if (side < 0 || side > 1) throw new ArgumentOutOfRangeException(nameof(side));
        // Slot 7 matches DEPREDADOR in StarterMechAbility.
        StarterWeaponMount.Fit(weapon,7,side,16,true,0.5f,false,true,false);
    }
}
