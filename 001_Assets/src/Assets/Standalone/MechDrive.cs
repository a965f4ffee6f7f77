using UnityEngine;

// Mech drive math shared by the movement scripts.
public static class MechDrive {
	public const float TurnDegreesPerSecond = 90f;
	public const float MouseFollowDegreesPerSecond = 180f;

	public static float Heading (float current, float steering, float delta, float mobility = 1f) {
		// Negative delta counts as zero, and mobility is clamped to 0..1. Steering 1 over 0.5 s
		// adds 45°, wrapped into [0, 360).
		return Mathf.Repeat(current + Mathf.Clamp(steering, -1f, 1f) * TurnDegreesPerSecond * Mathf.Max(0f, delta) * Mathf.Clamp01(mobility), 360f);
	}

	public static float MouseHeading (float current, float sight, float delta, float mobility = 1f) {
		return Mathf.Repeat(Mathf.MoveTowardsAngle(current, sight, MouseFollowDegreesPerSecond * Mathf.Max(0f, delta) * Mathf.Clamp01(mobility)), 360f);
	}

	// Lateral and throttle input form a travel vector rotated by the sight yaw.
	public static Vector3 LateralTravel (float sight, float throttle, float lateral) {
		// Diagonal input is clamped to length 1 so it is no faster than straight input.
		return Quaternion.Euler(0f, sight, 0f) * Vector3.ClampMagnitude(new Vector3(lateral, 0f, throttle), 1f);
	}

	public static float TravelHeading (Vector3 travel, float throttle) {
		// When reversing, travel is flipped so the heading points where the chassis faces, not
		// where it moves.
		if (throttle < 0f) travel = -travel;
		return Mathf.Atan2(travel.x, travel.z) * Mathf.Rad2Deg;
	}

	public static Vector3 Travel (float heading, float throttle) {
		return Quaternion.Euler(0f, heading, 0f) * Vector3.forward * Mathf.Clamp(throttle, -1f, 1f);
	}

	// Aim pitch is clamped between 45 degrees up and the given downward limit.
	public static Vector3 Aim (Vector3 direction, float downLimit) {
		float yaw = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
		// Negative pitch tilts upward, so the clamp allows 45° up and downLimit down.
		float pitch = -Mathf.Asin(Mathf.Clamp(direction.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
		return Quaternion.Euler(Mathf.Clamp(pitch, -45f, downLimit), yaw, 0f) * Vector3.forward;
	}

	// Shortest signed angle from the chassis yaw to the upper-body yaw.
	public static float TorsoYaw (float chassis, float upper) {
		// The result lies in [-180, 180].
		return Mathf.DeltaAngle(chassis, upper);
	}
}
