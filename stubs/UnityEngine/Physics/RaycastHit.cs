// Stand-in for Unity's RaycastHit and QueryTriggerInteraction: the result of a physics query and its trigger option.
namespace UnityEngine
{
    // Only the member the game names; 0 (Unity's UseGlobal) hits triggers as Physics.queriesHitTriggers does by default.
    public enum QueryTriggerInteraction
    {
        Ignore = 1,
    }

    public struct RaycastHit
    {
        Vector3 pointValue;
        Vector3 normalValue;
        float distanceValue;
        Collider colliderValue;

        public Vector3 point { get => pointValue; set => pointValue = value; }
        public Vector3 normal { get => normalValue; set => normalValue = value; }
        public float distance { get => distanceValue; set => distanceValue = value; }
        public Collider collider => colliderValue;

        // A query result. A sweep that starts overlapping reports distance 0, point zero and the normal against the sweep.
        internal static RaycastHit Internal_From(Collider collider, PhysContact contact, PhysVec direction)
        {
            var hit = new RaycastHit { colliderValue = collider, distanceValue = (float)contact.Distance };
            if (contact.StartedInside)
            {
                hit.pointValue = Vector3.zero;
                hit.normalValue = (-direction).ToVector3();
            }
            else
            {
                hit.pointValue = contact.Point.ToVector3();
                hit.normalValue = contact.Normal.Normalized.ToVector3();
            }
            return hit;
        }
    }
}
