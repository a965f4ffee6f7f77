using UnityEngine;

/// <summary>Marks cosmetic parts that must move with a weapon's pin or hand socket.</summary>
public sealed class MountedWeaponGeometry : MonoBehaviour
{
    /// <summary>
    /// Only a list; this component has no logic that moves these parts.
    /// </summary>
    public Transform[] Parts;
}
