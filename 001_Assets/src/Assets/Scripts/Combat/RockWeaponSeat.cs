/*
 * Places a weapon mount at a side-dependent socket offset around its owning target, rotated to the
 * horizontal facing of its grandparent transform. Execution order 250 makes its LateUpdate follow
 * default-order scripts' LateUpdate.
 */
using UnityEngine;

[DefaultExecutionOrder(250)]
public sealed class RockWeaponSeat : MonoBehaviour
{
    Transform owner, aim;
    int side;

    public void Initialize(int index)
    {
        side = index;
        owner = GetComponentInParent<PracticeTarget>()?.transform;
        aim = transform.parent?.parent;
        Sync();
    }

    public void Sync()
    {
        if (owner == null || aim == null) return;
        Vector3 forward = Vector3.ProjectOnPlane(aim.forward, Vector3.up);
        // A near-vertical aim has no usable horizontal facing, so the seat keeps its last
        // position.
        if (forward.sqrMagnitude < 0.001f) return;
        transform.position = owner.position + Quaternion.LookRotation(forward) * RockApprovedVisual.Socket(side);
    }

    void LateUpdate() { Sync(); }
}
