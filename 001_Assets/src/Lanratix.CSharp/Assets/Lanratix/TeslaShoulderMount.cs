/*
 * Finds or creates a per-side socket under the pilot's spine bone for mounting a weapon, returning
 * null without a PracticeTarget parent or spine. An existing child with the side's name is reused.
 */
using UnityEngine;

/// Resolves the skinned shoulder socket so a mounted Tesla carries its weapons in surface space.
public static class TeslaShoulderMount
{
	public static Transform Socket(Transform weapon, int side)
	{
		var pilot = weapon.GetComponentInParent<PracticeTarget>();
		if (pilot == null) return null;
		Transform spine = null;
		foreach (var bone in pilot.GetComponentsInChildren<Transform>(true))
			if (bone.name == "HeilerTeslaSpine") { spine = bone; break; }
		if (spine == null) return null;
		var name = "Tesla shoulder " + side;
		var existing = spine.Find(name);
		if (existing != null) return existing;
		var prefab = Resources.Load<GameObject>("HeilerTesla");
		Transform prefabSpine = null;
		foreach (var bone in prefab.GetComponentsInChildren<Transform>(true))
			if (bone.name == spine.name) { prefabSpine = bone; break; }
		// Spine rotation relative to its prefab rest pose, so the fixed offset turns with the
		// spine; side 0 is left, any other value right.
		var rotation = prefabSpine != null ? spine.rotation * Quaternion.Inverse(prefabSpine.rotation) : pilot.transform.rotation;
		var socket = new GameObject(name).transform; socket.SetParent(spine, false);
		socket.position = pilot.transform.position + rotation * (new Vector3(side == 0 ? -.79f : .792f, 3.85f, -.02f) * MechHeightPolicy.LegacyScale(MechHeight.Reference));
		socket.rotation = rotation;
		return socket;
	}
}
