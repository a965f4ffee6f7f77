/*
 * Spawns a team-coloured capsule with a point light and trail and launches it upward. The nested
 * Pod component moves and fades it, and frees its own materials when the object is destroyed after
 * Lifetime seconds.
 */
using UnityEngine;

/// <summary>Eyección del piloto justo antes de que estalle su mech: una cápsula con la luz de su equipo sale
/// disparada hacia arriba, frena en lo alto y desciende despacio hasta desvanecerse. Solo visual.</summary>
public static class PilotEjection
{
    public const float Lifetime = 3.6f;

    public static void Create(Vector3 position, int team)
    {
        var pod = GameObject.CreatePrimitive(PrimitiveType.Capsule);
        pod.name = "Piloto eyectado";
        Object.Destroy(pod.GetComponent<Collider>());
        pod.layer = 2;
        pod.transform.position = position + Vector3.up * 2.5f;
        pod.transform.localScale = new Vector3(.32f, .28f, .32f);
        // Team 0 gets cyan; any other value gets orange-red.
        Color tint = team == 0 ? new Color(.15f, .7f, 1f) : new Color(1f, .25f, .12f);
        var surface = pod.GetComponent<Renderer>();
        // A new material per pod; Pod.OnDestroy frees it together with the trail's.
        surface.sharedMaterial = new Material(Shader.Find("Standard")) { color = tint };
        surface.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        var beacon = pod.AddComponent<Light>();
        beacon.type = LightType.Point; beacon.color = tint; beacon.range = 4f; beacon.intensity = 1.6f;
        var trail = pod.AddComponent<TrailRenderer>();
        trail.time = .45f; trail.startWidth = .18f; trail.endWidth = 0f;
        trail.sharedMaterial = new Material(Shader.Find("Sprites/Default"));
        trail.startColor = new Color(1f, .85f, .5f, .8f); trail.endColor = new Color(tint.r, tint.g, tint.b, 0f);
        var flight = pod.AddComponent<Pod>();
        // Upward speed is 13–16 m/s. At 15 m/s the pod rises about 11.5 m above its spawn point
        // (15² / (2 × 9.81)) in roughly 1.5 s.
        flight.velocity = new Vector3(Random.Range(-1.5f, 1.5f), Random.Range(13f, 16f), Random.Range(-1.5f, 1.5f));
        flight.surface = surface; flight.beacon = beacon;
        Object.Destroy(pod, Lifetime);
    }

    public sealed class Pod : MonoBehaviour
    {
        internal Vector3 velocity;
        internal Renderer surface;
        internal Light beacon;
        float age;

        void Update()
        {
            float delta = Time.deltaTime;
            age += delta;
            velocity += Vector3.down * 9.81f * delta;
            // Al empezar a caer abre el freno: descenso lento y vaivén.
            if (velocity.y < -2.2f) velocity.y = -2.2f;
            transform.position += velocity * delta;
            // Spins 90° per second around the vertical axis and wobbles ±12° in pitch.
            transform.rotation = Quaternion.Euler(Mathf.Sin(age * 3f) * 12f, age * 90f, 0f);
            // fade is 1 until the last second of Lifetime, then falls to 0. At age 3.1 it is .5,
            // and the scale never drops below 5%.
            float fade = 1f - Mathf.InverseLerp(Lifetime - 1f, Lifetime, age);
            if (beacon != null) beacon.intensity = 1.6f * fade;
            if (surface != null) transform.localScale = new Vector3(.32f, .28f, .32f) * Mathf.Max(.05f, fade);
        }

        void OnDestroy()
        {
            // Materials created with new Material are not freed along with the GameObject, so they
            // are destroyed here.
            if (surface != null && surface.sharedMaterial != null) Destroy(surface.sharedMaterial);
            var trail = GetComponent<TrailRenderer>();
            if (trail != null && trail.sharedMaterial != null) Destroy(trail.sharedMaterial);
        }
    }
}
