using UnityEngine;

/// <summary>Los lanzadores guiados se montan con la boca elevada 20° sobre su anclaje.</summary>
public static class GuidedMissileMountPolicy
{
    public const float Pitch = 20f;
    public static Quaternion Rotation => Quaternion.Euler(-Pitch, 0f, 0f);
}
