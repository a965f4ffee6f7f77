/*
 * Picks among the MountLeft and MountRight descendants of root, inactive ones included, by their x
 * in root's local space: side 0 takes the largest x and any other side the smallest. Ties keep the
 * first found, and null means no mount.
 */
using UnityEngine;

public static class ArcoBearing
{
    public static Transform Inner(Transform root, int side)
    {
        Transform best = null;
        float score = side == 0 ? float.NegativeInfinity : float.PositiveInfinity;
        foreach (Transform candidate in root.GetComponentsInChildren<Transform>(true))
        {
            if (candidate.name != "MountLeft" && candidate.name != "MountRight") continue;
            float local = root.InverseTransformPoint(candidate.position).x;
            if (best != null && (side == 0 ? local <= score : local >= score)) continue;
            best = candidate; score = local;
        }
        return best;
    }
}
