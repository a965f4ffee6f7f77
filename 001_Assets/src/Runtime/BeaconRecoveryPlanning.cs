/*
 * Chooses the recovery beacon a bot should head for and returns its Index, or -1 when every
 * candidate is owned or unreachable.
 */
using System.Collections.Generic;
using UnityEngine;

public static class BeaconRecoveryPolicy
{
    // Prefiere menos guardias visibles, después balizas no disputadas, después
    // menos aliados asignados y por último el menor coste de ruta.
    public static int Pick(IList<RecoveryBeaconCandidate> nodes, int current = -1)
    {
        int selected = -1; int guards = int.MaxValue; int help = int.MaxValue; bool contested = true;
        float cost = float.MaxValue;
        foreach (var n in nodes)
        {
            if (n.Owned || !n.Reachable) continue;
            // The beacon already targeted gets a 6-unit discount, so a bot keeps it unless a rival
            // is cheaper by more than that. Current at 20 scores 14 and beats a rival at 15.
            float candidateCost = Mathf.Max(0f, n.Distance) - (n.Index == current ? 6f : 0f) + n.ExperienceCost;
            bool better = selected < 0 || n.VisibleGuards < guards ||
                (n.VisibleGuards == guards && (!n.Contested && contested ||
                    (n.Contested == contested && (n.AssignedAllies < help || (n.AssignedAllies == help && candidateCost < cost)))));
            if (better)
            {
                selected = n.Index; guards = n.VisibleGuards; help = n.AssignedAllies; contested = n.Contested; cost = candidateCost;
            }
        }
        return selected;
    }
}
