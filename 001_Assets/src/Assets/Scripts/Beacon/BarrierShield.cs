/*
 * A barrier that belongs to a team. Configure sets its team and decides which existing practice
 * targets pass through it, and Receive lets only other teams' damage drain HP until the barrier
 * destroys itself.
 */
using UnityEngine;

public class BarrierShield : MonoBehaviour
{
    public int Team, HP = 503100;
    public void Configure(int team)
    {
        Team = team;
        Collider own = GetComponent<Collider>();
        foreach (PracticeTarget target in Object.FindObjectsByType<PracticeTarget>())
        {
            Collider other = target.GetComponent<Collider>();
            // Passing true ignores collision for same-team targets, or for every target when a
            // GuardianForceFieldVisual is attached.
            if (other != null) Physics.IgnoreCollision(own, other,
                GetComponent<GuardianForceFieldVisual>() != null || target.Team == Team);
        }
    }
    public bool Receive(int damage, int team)
    {
        if (team == Team) return false;
        GetComponent<GuardianForceFieldVisual>()?.Pulse();
        HP = Mathf.Max(0, HP - damage);
        if (HP == 0) Destroy(gameObject);
        return true;
    }
}
