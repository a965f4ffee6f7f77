/*
 * Places two small green antenna effects on a skinned Tesla model and shows them only while the
 * healing ability is cooling down after its active phase. Initialize skins the mesh in its current
 * pose, takes the highest vertex on each side of the body's centre and stores it in spine space,
 * so LateUpdate can follow the animated spine. Each antenna is a particle cloud plus a five-point
 * line arc. Prepare builds the shared texture and materials once for all instances; OnDisable
 * hides the antennae and OnDestroy removes them.
 */
using UnityEngine;

/// Small authored-spine recharge antennae for the standard Tesla competitive walker.
[DefaultExecutionOrder(100)]
public sealed class TeslaRechargeVisual : MonoBehaviour
{
	/// <summary>
	/// False before Initialize, or when no left-side vertex was found.
	/// </summary>
	public bool Showing => tips[0] != null && tips[0].gameObject.activeSelf;
	private TeslaHealing healing;
	private PracticeTarget owner;
	private Transform animatedSpine;
	private readonly Vector3[] spinePoints = new Vector3[2];
	private readonly Transform[] tips = new Transform[2];
	private readonly LineRenderer[] arcs = new LineRenderer[2];
	private float nextSpark;
	/// <summary>
	/// Shared by every instance and created on the first Prepare.
	/// </summary>
	private static Material mist, lightning;
	private static Texture2D cloud;

	public void Initialize(GameObject model, TeslaHealing ability)
	{
		healing = ability; owner = GetComponent<PracticeTarget>();
		var skin = model.GetComponentInChildren<SkinnedMeshRenderer>(); Transform spine = null;
		// If no bone matches, Initialize stops here, tips stay null and LateUpdate does nothing.
		foreach (var bone in skin.bones) if (bone.name == "HeilerTeslaSpine") spine = bone;
		if (spine == null) return;
		animatedSpine = spine;
		var mesh = skin.sharedMesh; var vertices = mesh.vertices; var weights = mesh.boneWeights; var bind = mesh.bindposes;
		var matrices = new Matrix4x4[skin.bones.Length];
		for (var i = 0; i < matrices.Length; i++) matrices[i] = skin.bones[i].localToWorldMatrix * bind[i];
		// Negative infinity lets any vertex win; a side still at infinity had no qualifying
		// vertex.
		var extreme = new[] { new Vector3(0, float.NegativeInfinity, 0), new Vector3(0, float.NegativeInfinity, 0) };
		for (var i = 0; i < vertices.Length; i++)
		{
			var w = weights[i];
			var world = matrices[w.boneIndex0].MultiplyPoint3x4(vertices[i]) * w.weight0 + matrices[w.boneIndex1].MultiplyPoint3x4(vertices[i]) * w.weight1 + matrices[w.boneIndex2].MultiplyPoint3x4(vertices[i]) * w.weight2 + matrices[w.boneIndex3].MultiplyPoint3x4(vertices[i]) * w.weight3;
			var local = transform.InverseTransformPoint(world);
			// Vertices within 0.08 of the centre plane are skipped; local x -0.3 goes to side 0,
			// +0.3 to side 1.
			if (Mathf.Abs(local.x) < .08f) continue;
			var side = local.x < 0 ? 0 : 1;
			if (world.y > extreme[side].y) extreme[side] = world;
		}
		Prepare();
		for (var side = 0; side < 2; side++)
		{
			if (float.IsInfinity(extreme[side].y)) continue;
			// Layer 2 is Unity's Ignore Raycast layer.
			var o = new GameObject("Tesla recharge antenna " + side); o.layer = 2; tips[side] = o.transform;
			spinePoints[side] = spine.InverseTransformPoint(extreme[side] + Vector3.up * .015f);
			o.transform.SetParent(transform, false); o.transform.position = spine.TransformPoint(spinePoints[side]); o.transform.localScale = Vector3.one;
			// Stopped and cleared at once, so nothing emits until LateUpdate activates it.
			var cloudSystem = o.AddComponent<ParticleSystem>(); cloudSystem.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
			var main = cloudSystem.main; main.playOnAwake = false; main.simulationSpace = ParticleSystemSimulationSpace.Local;
			// At 20 per second and a 0.55 s lifetime about 11 particles live at once, under the
			// cap of 18.
			main.startLifetime = .55f; main.startSpeed = .035f; main.startSize = new ParticleSystem.MinMaxCurve(.22f, .3f);
			main.startColor = new Color(.15f, 1f, .3f, .7f); main.maxParticles = 18;
			var emission = cloudSystem.emission; emission.rateOverTime = 20;
			var shape = cloudSystem.shape; shape.shapeType = ParticleSystemShapeType.Sphere; shape.radius = .075f;
			var fade = cloudSystem.colorOverLifetime; fade.enabled = true;
			var gradient = new Gradient();
			// Alpha rises to 0.7 at a fifth of the lifetime, then fades to zero.
			gradient.SetKeys(new[] { new GradientColorKey(new Color(.3f, 1f, .5f), 0), new GradientColorKey(new Color(.08f, .8f, .24f), 1) },
				new[] { new GradientAlphaKey(0,0), new GradientAlphaKey(.7f,.2f), new GradientAlphaKey(0,1) });
			fade.color = gradient;
			var r = cloudSystem.GetComponent<ParticleSystemRenderer>(); r.sharedMaterial = mist; r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false; r.maxParticleSize = .09f;
			var arc = new GameObject("Tiny green arc") { layer = 2 }; arc.transform.SetParent(o.transform, false);
			var line = arc.AddComponent<LineRenderer>(); line.useWorldSpace = false; line.sharedMaterial = lightning; line.positionCount = 5; line.widthMultiplier = .012f;
			line.startColor = new Color(.06f, 1f, .12f); line.endColor = new Color(.25f, 1f, .35f, .1f); line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; line.receiveShadows = false; line.enabled = false;
			arcs[side] = line;
			o.SetActive(false);
		}
	}

	/// <summary>
	/// Guarded by mist, so only the first call builds assets. Alpha falls off radially with a
	/// slight ripple: the centre gets 0.82–1.0, distance 0.5 gives about 0.31 times the ripple, and
	/// corners beyond radius 1 are transparent.
	/// </summary>
	private static void Prepare()
	{
		if (mist != null) return;
		cloud = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "Tiny antenna green cloud" }; cloud.wrapMode = TextureWrapMode.Clamp;
		var pixels = new Color[64 * 64];
		for (var y = 0; y < 64; y++)
			for (var x = 0; x < 64; x++)
			{
				var nx = (x - 31.5f) / 31.5f; var ny = (y - 31.5f) / 31.5f;
				var distance = Mathf.Sqrt(nx * nx + ny * ny);
				pixels[y * 64 + x] = new Color(1, 1, 1, Mathf.Pow(Mathf.Clamp01(1 - distance), 1.7f) * (.82f + .18f * Mathf.Sin(nx * 11 + ny * 7)));
			}
		// The second argument drops the CPU copy, leaving the texture no longer readable.
		cloud.SetPixels(pixels); cloud.Apply(false, true);
		mist = new Material(Shader.Find("Sprites/Default")) { name = "Tesla antenna cloud", mainTexture = cloud };
		lightning = new Material(Shader.Find("Lanratix/CombatGlow")) { name = "Tesla antenna green arcs" };
	}

	private void LateUpdate()
	{
		// Visible only in the cooldown window: the ability is no longer active but still cooling,
		// with a living owner.
		var active = enabled && owner != null && owner.IsAlive && healing != null && healing.enabled && healing.ActiveRemaining <= 0 && healing.CooldownRemaining > 0;
		for (var i = 0; i < 2; i++)
		{
			if (tips[i] == null) continue;
			// Tips follow the spine every frame, even while hidden.
			if (animatedSpine != null) tips[i].position = animatedSpine.TransformPoint(spinePoints[i]);
			// Toggling only on change keeps Play from restarting the cloud each frame.
			if (tips[i].gameObject.activeSelf != active)
			{
				tips[i].gameObject.SetActive(active);
				var cloudSystem = tips[i].GetComponent<ParticleSystem>();
				if (active) cloudSystem.Play(); else cloudSystem.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
			}
			// Each arc shows 0.11 s out of every 0.34 s, the second offset by 0.11 s; at time 0.05
			// side 0 is on and side 1 off.
			if (active) arcs[i].enabled = Mathf.Repeat(Time.time + i * .11f, .34f) < .11f;
		}
		if (!active || Time.time < nextSpark) return;
		// Arcs are reshaped at most every 0.065 s: both ends fixed at the tip and a random point
		// 0.16 away, the three middle points jittered by up to 0.035.
		nextSpark = Time.time + .065f;
		for (var side = 0; side < 2; side++)
		{
			if (arcs[side] == null) continue;
			var tip = Random.onUnitSphere * .16f;
			for (var i = 0; i < 5; i++) arcs[side].SetPosition(i, Vector3.Lerp(Vector3.zero, tip, i / 4f) + (i == 0 || i == 4 ? Vector3.zero : Random.insideUnitSphere * .035f));
		}
	}

	/// <summary>
	/// On re-enable, LateUpdate sees the mismatch and reactivates and replays them.
	/// </summary>
	private void OnDisable()
	{
		foreach (var tip in tips) if (tip != null) tip.gameObject.SetActive(false);
	}

	private void OnDestroy()
	{
		foreach (var tip in tips) if (tip != null) Destroy(tip.gameObject);
	}
}
