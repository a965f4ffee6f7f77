/*
 * A diagnostic that runs only in a player build started with the flag followed by an output path.
 * It stops the game mode and arena, moves the owner far off at identity rotation, selects loadout
 * 1 and then drives the walker's pose itself through reflection. For each aim angle it skins the
 * mesh on the CPU, measures how far low and high vertices moved from the first pose, and saves two
 * camera snapshots. Start steps Run so that any exception becomes a note, and the notes are still
 * written before the app quits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

public sealed class TeslaIdle217Check : MonoBehaviour
{
	/// <summary>
	/// Path from the command line, used as the notes file and as the prefix of every PNG name.
	/// </summary>
	private string output;
	private const BindingFlags F = BindingFlags.Instance | BindingFlags.NonPublic;
	private List<string> notes = new List<string>();

	/// <summary>
	/// With no argument this attribute runs after the first scene loads; nothing spawns in the
	/// editor or when the flag has no value after it.
	/// </summary>
	[RuntimeInitializeOnLoadMethod]
	private static void Boot()
	{
		if (Application.isEditor) return;
		var arguments = Environment.GetCommandLineArgs();
		var index = Array.IndexOf(arguments, "-lanratix-teslaidle217");
		if (index >= 0 && index + 1 < arguments.Length)
			new GameObject("Tesla idle diagnosis").AddComponent<TeslaIdle217Check>().output = arguments[index + 1];
	}

	/// <summary>
	/// The two realtime seconds are unaffected by timeScale; Run is stepped by hand because a yield
	/// cannot sit inside a try with a catch.
	/// </summary>
	private System.Collections.IEnumerator Start()
	{
		yield return new WaitForSecondsRealtime(2f);
		var e = Run();
		while (true)
		{
			bool next;
			try { next = e.MoveNext(); }
			catch (Exception exception) { notes.Add(exception.ToString()); break; }
			if (!next) break;
			yield return e.Current;
		}
		File.WriteAllText(output, string.Join("\n", notes));
		Application.Quit();
	}

	/// <summary>
	/// CPU skinning: each bone's current matrix times its bind pose maps a mesh-space vertex to
	/// world space, and the four influences are blended by weight, e.g. 0.75 on bone A and 0.25 on
	/// bone B gives 0.75·A(v)+0.25·B(v).
	/// </summary>
	private static Vector3[] Points(SkinnedMeshRenderer skin)
	{
		var mesh = skin.sharedMesh;
		// Mesh.vertices returns a copy, so overwriting it here leaves the mesh unchanged.
		var vertices = mesh.vertices;
		var weights = mesh.boneWeights;
		var matrices = skin.bones.Select((bone, i) => bone.localToWorldMatrix * mesh.bindposes[i]).ToArray();
		for (var i = 0; i < vertices.Length; i++)
		{
			var v = vertices[i];
			var w = weights[i];
			vertices[i] = matrices[w.boneIndex0].MultiplyPoint3x4(v) * w.weight0 + matrices[w.boneIndex1].MultiplyPoint3x4(v) * w.weight1 + matrices[w.boneIndex2].MultiplyPoint3x4(v) * w.weight2 + matrices[w.boneIndex3].MultiplyPoint3x4(v) * w.weight3;
		}
		return vertices;
	}

	/// <summary>
	/// ReadPixels reads from the active render texture, so the target is made active first;
	/// resetting and destroying afterwards keeps each snapshot from holding the camera or leaking
	/// textures.
	/// </summary>
	private void Save(Camera cam, string name)
	{
		var target = new RenderTexture(800, 800, 24);
		cam.targetTexture = target;
		cam.Render();
		RenderTexture.active = target;
		var image = new Texture2D(800, 800, TextureFormat.RGB24, false);
		image.ReadPixels(new Rect(0, 0, 800, 800), 0, 0);
		image.Apply();
		File.WriteAllBytes(output + name + ".png", image.EncodeToPNG());
		RenderTexture.active = null;
		cam.targetTexture = null;
		Destroy(image);
		Destroy(target);
	}

	private System.Collections.IEnumerator Run()
	{
		var mode = FindAnyObjectByType<BeaconMode>();
		// Mode and arena are disabled so their own updates do not move the owner or aim between
		// the reflected calls below.
		mode.enabled = false;
		var arena = mode.Arena;
		arena.enabled = false;
		mode.ProfileWriter = profile => {};
		var loadout = arena.Loadout;
		var owner = loadout.GetComponent<PracticeTarget>();
		owner.Pilot.Profile = owner.Pilot.Profile.Copy();
		// The controller is disabled before the transform is set directly.
		owner.GetComponent<CharacterController>().enabled = false;
		owner.transform.position = new Vector3(14000, 100, 14000);
		owner.transform.rotation = Quaternion.identity;
		owner.RestoreAfterReturn(100000);
		owner.SetReturnVisibility(true);
		loadout.Select(1);
		var walk = owner.GetComponentInChildren<HeilerTeslaWalk>();
		// With the walker disabled, its LateUpdate runs only when invoked at the sweep.
		walk.enabled = false;
		var skin = walk.GetComponentInChildren<SkinnedMeshRenderer>();
		// Keeps the skinned bounds updating although the main camera may not see this far-off
		// spot.
		skin.updateWhenOffscreen = true;
		walk.GetComponentsInChildren<Transform>().First(t => t.name == "HeilerTeslaSpine");
		var aim = (Transform)typeof(ArenaPrototype).GetField("turret", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(arena);
		var late = typeof(HeilerTeslaWalk).GetMethod("LateUpdate", BindingFlags.Instance | BindingFlags.NonPublic);
		var field = typeof(ArenaPrototype).GetField("aim", BindingFlags.Instance | BindingFlags.NonPublic);
		var orient = typeof(ArenaPrototype).GetMethod("OrientWeapons", BindingFlags.Instance | BindingFlags.NonPublic);
		// Square aspect matches the 800×800 target in Save.
		var cam = new GameObject("Fixed observer").AddComponent<Camera>();
		cam.clearFlags = CameraClearFlags.SolidColor;
		cam.backgroundColor = new Color(0.08f, 0.09f, 0.13f);
		cam.fieldOfView = 38f;
		cam.aspect = 1f;
		var light = new GameObject("QA light").AddComponent<Light>();
		light.type = LightType.Directional;
		light.intensity = 2f;
		light.transform.eulerAngles = new Vector3(35, -160, 0);
		Vector3[] neutral = null;
		// Measured in the walker's local space from the unskinned mesh, so it shows rest-pose
		// proportions.
		notes.Add("Root scale " + walk.transform.lossyScale + " pelvis local " + walk.transform.InverseTransformPoint(walk.GetComponentsInChildren<Transform>().First(t => t.name == "HeilerTeslaPelvis").position).ToString("F6") + " thigh local " + walk.transform.InverseTransformPoint(walk.GetComponentsInChildren<Transform>().First(t => t.name == "HeilerTeslaThighLeft").position).ToString("F6") + " mesh maxY " + skin.sharedMesh.vertices.Select(v => walk.transform.InverseTransformPoint(skin.transform.TransformPoint(v)).y).Max());
		// Slices from 2.1 to 3.5 in steps of 0.1, each keeping vertices within 0.05 of that
		// height; width is the x span, depth the z span, and empty slices are skipped.
		for (var y = 2.1f; y <= 3.5f; y += .1f)
		{
			var sample = skin.sharedMesh.vertices.Select(v => walk.transform.InverseTransformPoint(skin.transform.TransformPoint(v))).Where(v => Mathf.Abs(v.y - y) < .05f).ToArray();
			if (sample.Length > 0)
				notes.Add("Slice " + y.ToString("F2") + " width " + (sample.Max(v => v.x) - sample.Min(v => v.x)).ToString("F3") + " depth " + (sample.Max(v => v.z) - sample.Min(v => v.z)).ToString("F3"));
		}
		// Each angle sets the private aim, runs one chassis step with no input, orients weapons
		// along a ray 2.7 up at that heading, poses the walker, then waits two frames before
		// sampling.
		foreach (var angle in new float[] { 0, 45, 90, 180 })
		{
			field.SetValue(arena, new Vector2(angle, 0));
			arena.ChassisDirection(0, 0, .016f);
			orient.Invoke(arena, new object[] { new Ray(owner.transform.position + Vector3.up * 2.7f, Quaternion.Euler(0, angle, 0) * Vector3.forward) });
			late.Invoke(walk, null);
			yield return null;
			yield return null;
			var vertices = Points(skin);
			// Angle 0 becomes the baseline, so its displacements read zero.
			if (neutral == null) neutral = vertices;
			var lowDisplacement = 0f;
			var upperDisplacement = 0f;
			for (var i = 0; i < vertices.Length; i++)
			{
				// Vertices are sorted by baseline height above the owner: below 1.5 count as feet,
				// above 2.5 as chest, the band between is ignored.
				var bottom = neutral[i].y - owner.transform.position.y;
				if (bottom < 1.5f) lowDisplacement = Mathf.Max(lowDisplacement, Vector3.Distance(vertices[i], neutral[i]));
				if (bottom > 2.5f) upperDisplacement = Mathf.Max(upperDisplacement, Vector3.Distance(vertices[i], neutral[i]));
			}
			notes.Add("Aim " + angle + " chestYaw " + aim.eulerAngles.y + " feet displacement " + lowDisplacement.ToString("F6") + " chest displacement " + upperDisplacement.ToString("F4") + " chassisYaw " + owner.transform.eulerAngles.y);
			// The first shot stays behind the owner; the second orbits by the aim angle so it
			// faces the same way as the aim.
			cam.transform.position = owner.transform.position + new Vector3(0, 3, -6);
			cam.transform.LookAt(owner.transform.position + Vector3.up * 1.9f);
			Save(cam, "-fixed" + angle);
			cam.transform.position = owner.transform.position + Quaternion.Euler(0, angle, 0) * new Vector3(0, 3, -6);
			cam.transform.LookAt(owner.transform.position + Vector3.up * 1.9f);
			Save(cam, "-pilot" + angle);
		}
		Destroy(cam.gameObject);
		Destroy(light.gameObject);
	}
}
