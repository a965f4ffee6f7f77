/*
 * Handles the visual breakup of a destroyed mech. Explode starts the pilot ejection and places a
 * MechBreakupBurst, which waits ExplosionDelay, calls Burst and removes itself. Burst plays the
 * explosion and sound and spawns FragmentCount fragments, each carrying a MechDestruction that
 * receives its renderer, property block, scale and launch velocity. Each fragment's Update applies
 * gravity, sphere-casts along its step to bounce, then fades and shrinks it. Destroy was already
 * scheduled at FragmentLifetime.
 */
using UnityEngine;
using System.Collections;

// Cosmetic breakup fragments without rigidbodies: positions integrate, bounce
// off solid geometry, fade, and are destroyed after their lifetime.
public class MechDestruction : MonoBehaviour {
	public const int FragmentCount = 14;
	public const float FragmentLifetime = 3.2f;
	public const float ExplosionDelay = 0.18f;
	Vector3 velocity, spin, initialScale;
	float age;
	Renderer surface;
	MaterialPropertyBlock block;

	public static void Explode (Vector3 position, int team) {
		PilotEjection.Create(position, team);
		GameObject burst = new GameObject("Mech · explosión tras eyección");
		burst.transform.position = position;
		burst.AddComponent<MechBreakupBurst>();
	}

	public static void Burst (Vector3 position) {
		CombatParticles.Explosion(position);
		StormMissile.DestructionSound(position);
		for (int i = 0; i < FragmentCount; i++) {
			// Spreads fragments evenly around the circle, about 25.7° apart for 14, with up to
			// ±0.2 of a slot of jitter.
			float angle = (i + Random.Range(-0.2f, 0.2f)) * Mathf.PI * 2f / FragmentCount;
			Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
			GameObject piece = new GameObject("Fragmento de mech destruido");
			// Layer 2, Ignore Raycast, is also excluded from the fragment cast mask, so fragments
			// never bounce off each other.
			piece.layer = 2;
			piece.transform.position = position + outward * Random.Range(0.15f, 0.65f);
			piece.transform.localScale = new Vector3(Random.Range(0.2f, 0.55f), Random.Range(0.12f, 0.4f), Random.Range(0.16f, 0.5f));
			piece.AddComponent<MeshFilter>().sharedMesh = FacilityVisuals.BevelCube();
			MeshRenderer mesh = piece.AddComponent<MeshRenderer>();
			mesh.sharedMaterial = Resources.Load<Material>("MechSalvage");
			mesh.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			MechDestruction body = piece.AddComponent<MechDestruction>();
			body.surface = mesh;
			body.block = new MaterialPropertyBlock();
			body.initialScale = piece.transform.localScale;
			// Outward speed is 5 to 11 and upward speed 6 to 10, so every piece arcs up first.
			body.velocity = outward * Random.Range(5f, 11f) + Vector3.up * Random.Range(6f, 10f);
			body.spin = Random.insideUnitSphere * 500f;
			// Removal is scheduled here, independent of Update, so each fragment disappears at 3.2
			// s even if it is still moving.
			Destroy(piece, FragmentLifetime);
		}
	}

	readonly RaycastHit[] contacts = new RaycastHit[8];
	void Update () {
		float delta = Time.deltaTime;
		age += delta;
		velocity += Vector3.down * 9.81f * delta;
		Vector3 step = velocity * delta;
		float distance = step.magnitude;
		bool hitSurface = false;
		RaycastHit nearest = new RaycastHit();
		float nearestDistance = distance;
		// Very short steps skip the cast, which also avoids dividing by a near-zero distance.
		int found = distance > 0.0001f ? Physics.SphereCastNonAlloc(transform.position, 0.06f, step / distance, contacts, distance, ~((1 << 2) | (1 << 30)), QueryTriggerInteraction.Ignore) : 0;
		for (int q = 0; q < found; q++) {
			RaycastHit hit = contacts[q];
			// Hits on practice targets and barrier shields are ignored, so fragments pass through
			// them.
			bool owns = hit.collider.GetComponentInParent<PracticeTarget>() != null || hit.collider.GetComponent<BarrierShield>() != null;
			if (owns || hit.distance > nearestDistance) continue;
			nearest = hit;
			nearestDistance = hit.distance;
			hitSurface = true;
		}
		if (hitSurface) {
			// Stops 0.01 short of the contact, so the next cast does not start inside the surface.
			transform.position += step.normalized * Mathf.Max(0f, nearestDistance - 0.01f);
			// Mirrors the velocity about the surface normal and keeps 48 % of the speed, so
			// bounces die out.
			velocity = Vector3.Reflect(velocity, nearest.normal) * 0.48f;
		} else {
			transform.position += step;
		}
		transform.Rotate(spin * delta);
		// Fully visible until 1.8 s, then smoothly fades to 0 at 3.2 s, while the scale shrinks to
		// 20 %.
		float visibility = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1.8f, FragmentLifetime, age));
		block.SetColor("_Color", new Color(0.2f, 0.24f, 0.29f, visibility));
		surface.SetPropertyBlock(block);
		transform.localScale = initialScale * Mathf.Lerp(0.2f, 1f, visibility);
	}
}

public sealed class MechBreakupBurst : MonoBehaviour {
	System.Collections.IEnumerator Start () {
		// Delays the fragments after the ejection starts. Scaled time is used here, so a paused
		// game holds the burst.
		yield return new WaitForSeconds(MechDestruction.ExplosionDelay);
		MechDestruction.Burst(transform.position);
		Destroy(gameObject);
	}
}
