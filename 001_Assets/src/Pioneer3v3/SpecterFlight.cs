/*
 * Builds the glowing ghost of a VigiaSpecter cast and moves it toward the locked target each
 * frame. Launch creates the shape and a Motion that carries the cast id. Motion reports back
 * through Hit or Missed, and stops without reporting when its cast is no longer current. Blocks is
 * shared with VigiaSpecter's line-of-sight test, so whatever stops the ghost also prevents a lock.
 */
using UnityEngine;

/// <summary>Vuelo del fantasma de VIGÍA: la figura del espectro con brillo violeta que persigue el torso del
/// objetivo fijado. Atraviesa mechs, pero un muro o una barrera enemiga lo deshacen.</summary>
public static class SpecterFlight
{
    public static Material Glow()
    {
        // Each call makes a new material; the Motion that receives it destroys it in OnDestroy.
        var glow = new Material(Shader.Find("Legacy Shaders/Particles/Additive")) { name = "Espectro · brillo violeta" };
        var violet = VigiaSpecter.Violet;
        glow.SetColor("_TintColor", new Color(violet.r, violet.g, violet.b, .75f));
        return glow;
    }

    public static GameObject Shape(Material glow, string name)
    {
        var body = SpecterAppearance.Body(name);
        foreach (var surface in body.GetComponentsInChildren<Renderer>(true))
        {
            var materials = surface.sharedMaterials;
            for (int i = 0; i < materials.Length; i++) materials[i] = glow;
            surface.sharedMaterials = materials;
            surface.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        foreach (var part in body.GetComponentsInChildren<Collider>(true)) Object.Destroy(part);
        // Layer 2 is excluded from the ghost's own raycasts, so it never hits itself.
        foreach (var part in body.GetComponentsInChildren<Transform>(true)) part.gameObject.layer = 2;
        return body;
    }

    /// <summary>¿Corta este collider el paso (o la vista) del espectro hacia su objetivo?</summary>
    public static bool Blocks(Collider collider, PracticeTarget source, PracticeTarget target)
    {
        if (collider == null || collider.isTrigger) return false;
        // Colliders belonging to any mech let the ghost pass. A solid collider without a barrier
        // blocks, and a barrier blocks unless it has the source's team.
        if (collider.GetComponentInParent<PracticeTarget>() != null) return false;
        var shield = collider.GetComponentInParent<BarrierShield>();
        return shield == null || source == null || shield.Team != source.Team;
    }

    internal static void Launch(VigiaSpecter source, int cast, Vector3 from, PracticeTarget target, int stars)
    {
        var glow = Glow();
        var ghost = Shape(glow, "Vigía · espectro de condena");
        ghost.transform.SetPositionAndRotation(from, Quaternion.LookRotation(GemelasTargetLock.Torso(target) - from));
        ghost.transform.localScale = Vector3.one * .8f;
        var motion = ghost.AddComponent<Motion>();
        motion.source = source; motion.cast = cast; motion.target = target; motion.stars = stars;
        motion.deployment = target.DeploymentId; motion.glow = glow; motion.bornAt = Time.time;
    }

    public sealed class Motion : MonoBehaviour
    {
        internal VigiaSpecter source;
        internal PracticeTarget target;
        internal Material glow;
        internal int cast, stars, deployment;
        internal float bornAt;

        void Update()
        {
            // A newer cast or a cancel makes this cast stale. The ghost then vanishes without
            // calling Missed, leaving the cooldown as it was set.
            if (source == null || !source.Current(cast)) { Destroy(gameObject); return; }
            if (target == null || !target.IsTargetable || target.DeploymentId != deployment || Time.time - bornAt > 15f)
            { source.Missed(cast); Destroy(gameObject); return; }
            Vector3 from = transform.position, to = GemelasTargetLock.Torso(target) - from;
            // At 42 m/s and a 1/60 s frame the step is 0.7 m, so the ghost arrives once it is
            // within 1.0 m of the torso.
            float step = VigiaSpecter.Speed * Time.deltaTime, distance = to.magnitude;
            bool arrives = distance <= step + .3f;
            var owner = source.GetComponent<PracticeTarget>();
            // The ray covers this step, or the whole remaining gap on the arriving frame. A
            // blocking hit counts as a miss.
            if (distance > .001f)
                foreach (var hit in Physics.RaycastAll(from, to / distance, arrives ? distance : step, ~(1 << 2), QueryTriggerInteraction.Ignore))
                    if (Blocks(hit.collider, owner, target)) { source.Missed(cast); Destroy(gameObject); return; }
            if (arrives)
            {
                SpecterCurse.Apply(target, stars);
                source.Hit(cast);
                Destroy(gameObject);
                return;
            }
            transform.SetPositionAndRotation(from + to / distance * step, Quaternion.LookRotation(to));
        }

        void OnDestroy() { if (glow != null) Destroy(glow); }
    }
}
