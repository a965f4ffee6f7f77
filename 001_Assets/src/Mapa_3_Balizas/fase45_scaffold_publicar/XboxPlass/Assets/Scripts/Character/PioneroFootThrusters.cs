/*
 * Attach adds a Jets component and makes one flame per foot, looking for foot bones by name. A
 * missing bone falls back to the body with a sideways offset. Flames start hidden. Jets.LateUpdate
 * shows them while CometaFlight reports Thrusting and the owner is not known to be dead, and
 * touches only flames whose state changes.
 */
using UnityEngine;

/// <summary>Propulsores en los pies de PIONERO: una llama bajo cada pie que se enciende mientras el vuelo empuja.</summary>
public static class PioneroFootThrusters
{
    public static void Attach(Transform body, Transform owner)
    {
        var jets = body.gameObject.AddComponent<Jets>();
        jets.owner = owner;
        for (int side = 0; side < 2; side++)
        {
            Transform foot = null;
            foreach (var bone in body.GetComponentsInChildren<Transform>(true))
                if (bone.name == "PioneroFoot" + (side == 0 ? "Left" : "Right")) { foot = bone; break; }
            var flame = BallDashFlame.Create(foot != null ? foot : body);
            flame.name = "Pionero · propulsor de pie " + (side == 0 ? "izquierdo" : "derecho");
            if (foot == null) flame.localPosition = new Vector3(side == 0 ? -.25f : .25f, .05f, 0f);
            // Sets the world rotation so the flame points straight down, whatever the bone's own
            // orientation.
            flame.rotation = Quaternion.LookRotation(Vector3.down, body.forward);
            var scale = flame.parent.lossyScale;
            // Dividing by the parent's lossy scale keeps the world size near 0.4 x 0.4 x 0.32 on
            // any rig scale; Abs keeps the size positive under mirrored parents.
            flame.localScale = new Vector3(.4f / Mathf.Abs(scale.x), .4f / Mathf.Abs(scale.y), .32f / Mathf.Abs(scale.z));
            flame.gameObject.SetActive(false);
            jets.flames[side] = flame.gameObject;
        }
    }

    public sealed class Jets : MonoBehaviour
    {
        internal Transform owner;
        internal readonly GameObject[] flames = new GameObject[2];
        void LateUpdate()
        {
            var flight = owner != null ? owner.GetComponent<CometaFlight>() : null;
            // The != false test counts an owner with no PracticeTarget as alive.
            bool on = flight != null && flight.Thrusting && owner.GetComponent<PracticeTarget>()?.IsAlive != false;
            foreach (var flame in flames)
            {
                if (flame == null || flame.activeSelf == on) continue;
                flame.SetActive(on);
                var jet = flame.GetComponent<ParticleSystem>();
                // Stopping with clear removes particles already emitted, so no trail lingers after
                // thrust ends.
                if (on) jet.Play(); else jet.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }
    }
}
