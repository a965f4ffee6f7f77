/*
 * Runs a fall regression test in player builds only when the -lanratix-fall202 flag and an output
 * path are given on the command line. Boot creates the test object and stores the path, and Start
 * then builds a roof and floor far from the scene. For every MechRoster kind at 30, 60 and 120
 * steps per second, Start walks a CharacterController off the roof with MechFallMotion.Move and
 * records the fall speeds it reads back. Each run must land on the floor, and a final teleport
 * must reset the fall speed. Start then writes PASS or FAIL, the check count and each failed
 * requirement to the file, and quits with an exit code.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

// -lanratix-fall202 <file>: every roster mech walks off a roof at 30/60/120 fps
// and must fall and land; a teleport must not keep the old fall speed.
public sealed class MechFall202Check : MonoBehaviour {
	/// <summary>
	/// Path of the result file, set by Boot before Start runs.
	/// </summary>
	string output;
	readonly List<string> errors = new List<string>();
	/// <summary>
	/// Counts every Check call, so the report can show how many requirements were tested and not
	/// just the failures.
	/// </summary>
	int checks;

	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
	static void Boot () {
		// The test only runs in player builds; in the editor Boot does nothing.
		if (Application.isEditor) return;
		string[] args = System.Environment.GetCommandLineArgs();
		int flag = System.Array.IndexOf(args, "-lanratix-fall202");
		// A flag with no following argument is ignored, because there would be no output path.
		if (flag < 0 || flag + 1 >= args.Length) return;
		new GameObject("Fall202 check").AddComponent<MechFall202Check>().output = args[flag + 1];
	}

	void Check (bool yes, string requirement) {
		checks++;
		if (!yes) errors.Add(requirement);
	}

	IEnumerator Start () {
		// Real-time wait, so the delay holds whatever the time scale is.
		yield return new WaitForSecondsRealtime(2f);
		GameObject rig = new GameObject("Isolated roof and floor");
		rig.transform.position = new Vector3(17000f, 100f, 17000f);
		foreach (bool roof in new[] { false, true }) {
			GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
			part.transform.SetParent(rig.transform, false);
			// The roof top is at local y 4 and spans x -4 to 0. The floor top is at local y 0, so
			// the drop is 4 units.
			part.transform.localPosition = roof ? new Vector3(-2f, 3.5f, 0f) : new Vector3(0f, -0.5f, 0f);
			part.transform.localScale = roof ? new Vector3(4f, 1f, 20f) : new Vector3(50f, 1f, 50f);
		}
		foreach (int kind in MechRoster.Catalogue) {
			foreach (int cadence in new[] { 30, 60, 120 }) {
				GameObject mech = new GameObject("Mech " + kind + " fps " + cadence);
				mech.layer = 9;
				// Starts 0.05 above the roof top, 0.5 in from the roof's x = -4 edge.
				mech.transform.position = rig.transform.position + new Vector3(-2.5f, 4.05f, 0f);
				CharacterController controller = mech.AddComponent<CharacterController>();
				// Kinds 1 and 3 use 3.5 and other added roster kinds use their roster height; the
				// rest use 3.7. The centre at half height puts the capsule's bottom at the
				// transform's position.
				controller.height = (kind == 1 || kind == 3 ? 3.5f : (MechRoster.Added(kind) ? MechRoster.Height(kind) : 3.7f));
				controller.center = Vector3.up * (controller.height * 0.5f);
				controller.radius = 0.35f;
				controller.stepOffset = 0.25f;
				// The controller's collider must see the new transform before the first Move call.
				Physics.SyncTransforms();
				float delta = 1f / cadence;
				float firstSpeed = 0f, fastest = 0f;
				bool ran = false, landed = false;
				// cadence * 5 fixed steps make five simulated seconds at every cadence, for
				// example 150 steps of 1/30 s.
				for (int q = 0; q < cadence * 5; q++) {
					// Walks right at 2 units per second until x passes rig x + 2.5, which is 2.5
					// beyond the roof edge at local x 0; after that the input is zero.
					MechFallMotion.Move(controller, mech.transform.position.x < rig.transform.position.x + 2.5f
						? Vector3.right * 2f : Vector3.zero, delta);
					MechFallMotion motion = mech.GetComponent<MechFallMotion>();
					// Speeds are sampled only once the mech has been airborne for more than 0.02 s
					// and its centre is more than one radius (0.35) past the edge.
					if (motion.AirSeconds > 0.02f && mech.transform.position.x > rig.transform.position.x + 0.35f) {
						// VerticalSpeed is negative while falling, so it is negated. firstSpeed
						// keeps only the first sample, which must be slow for the fall to count as
						// gradual.
						if (!ran) { firstSpeed = -motion.VerticalSpeed; ran = true; }
						fastest = System.Math.Max(fastest, -motion.VerticalSpeed);
					}
					// Landing counts only after a fall was sampled, with the controller grounded
					// within 0.15 of the floor top.
					if (ran && controller.isGrounded && mech.transform.position.y < rig.transform.position.y + 0.15f) {
						landed = true;
						break;
					}
				}
				Check(ran && landed, "Does not leave roof and land " + kind + "/" + cadence);
				// The first sample must be under 3 and the peak must lie between 5 and 12. A
				// constant speed from the edge onward fails the first bound.
				Check(firstSpeed < 3f && fastest > 5f && fastest < 12f, "Constant/incorrect fall velocity " + kind + "/" + cadence + " first=" + firstSpeed + " fastest=" + fastest);
				Check(Mathf.Abs(mech.transform.position.y - rig.transform.position.y) < 0.15f, "Ground penetration " + kind + "/" + cadence);
				// A teleport above the roof must not inherit the old fall speed.
				mech.transform.position = rig.transform.position + new Vector3(0f, 10f, 0f);
				Physics.SyncTransforms();
				MechFallMotion.Move(controller, Vector3.zero, delta);
				Check(mech.GetComponent<MechFallMotion>().VerticalSpeed > -1f, "Deployment/teleport keeps old fall speed");
				// Deactivated first because Destroy takes effect at the end of the frame, and the
				// next mech is created in the same frame.
				mech.SetActive(false);
				Object.Destroy(mech);
			}
		}
		Object.Destroy(rig);
		// The first line is PASS or FAIL, the second is "Checks N", and each failed requirement
		// follows on its own line.
		File.WriteAllText(output, (errors.Count == 0 ? "PASS" : "FAIL") + "\nChecks " + checks + "\n" + string.Join("\n", errors.ToArray()));
		// Exit code 0 on success and 1 on any failure, so a calling script can test the result.
		Application.Quit(errors.Count == 0 ? 0 : 1);
	}
}
