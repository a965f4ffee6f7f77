/*
 * Holds serializable battle snapshot records and a registry of bastion pulses. Begin registers a
 * pulse with a deadline and Advance updates its radius. Capture drops expired pulses and returns
 * the live ones.
 */
using System.Collections.Generic;
using UnityEngine;

[System.Serializable]
public sealed class BattleBastionPulse {
	public int id;
	public Vector3 centre;
	public float radius;
	public float range;
}

[System.Serializable]
public sealed class BattlePrismaBeam {
	public int pilot, deployment, side, target, targetDeployment;
	public Vector3 point;
}

[System.Serializable]
public sealed class BattlePrismaHeat {
	public int pilot, deployment;
	public Vector3 point;
	public float heat, blocked;
}

public static class BastionPulseFeed {
	sealed class Pulse {
		public BattleBastionPulse State;
		public float Until;
	}
	static readonly Dictionary<int, Pulse> active = new Dictionary<int, Pulse>();
	static readonly List<int> expired = new List<int>();
	static int nextId;

	public static int Begin(Vector3 centre, float range) {
		int id = ++nextId;
		// Example: with range 68, the pulse lives 68/34 + 0.4 = 2.4 s unless End removes it
		// sooner.
		active[id] = new Pulse { State = new BattleBastionPulse { id = id, centre = centre, range = range },
			Until = Time.time + range / 34f + 0.4f };
		return id;
	}
	/// <summary>
	/// Unknown or expired ids are ignored.
	/// </summary>
	public static void Advance(int id, float radius) {
		if (active.TryGetValue(id, out Pulse pulse)) pulse.State.radius = radius;
	}
	public static void End(int id) { active.Remove(id); }
	/// <summary>
	/// Collects expired ids first, because entries cannot be removed while iterating the
	/// dictionary. The returned array holds the live state objects themselves.
	/// </summary>
	public static BattleBastionPulse[] Capture() {
		expired.Clear();
		foreach (var item in active) if (Time.time > item.Value.Until) expired.Add(item.Key);
		foreach (int id in expired) active.Remove(id);
		var result = new BattleBastionPulse[active.Count];
		int count = 0;
		foreach (var pulse in active.Values) result[count++] = pulse.State;
		return result;
	}
	/// <summary>
	/// Does not reset nextId, so ids stay unique after a clear.
	/// </summary>
	public static void Clear() { active.Clear(); }
}
