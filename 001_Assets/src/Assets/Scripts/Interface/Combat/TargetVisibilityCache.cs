/*
 * Holds one target's surface list and its last line-of-sight result for TargetVisibility.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class TargetVisibilityCache : MonoBehaviour
{
    [System.NonSerialized]
    public List<TargetVisibility.Surface> Surfaces;
    public int Deployment=-1,Frame=-1;
    public Vector3 From;
    public PracticeTarget Observer;
    public bool Visible;
}
