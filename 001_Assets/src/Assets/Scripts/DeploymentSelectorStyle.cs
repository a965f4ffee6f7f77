/*
 * Draws selector panels and cards, and runs a command-line check of how weapons sit on a mech's
 * shoulders. DeploymentSelectorStyle draws a frame through MechMenuAppearance and, for a selected
 * or hovered card, adds a purple fill and two stripes. Depredador016MountCheck is created before
 * the first scene only when the verification flag is followed by an output path. It waits two
 * seconds, self-tests its gap window, then uses reflection on the live loadout to run weapon pairs
 * at several aim yaws. For each case it compares weapon geometry with the shoulder sockets in the
 * live, home and podium models, then writes PASS or FAIL with notes and quits with exit code 0 or
 * 1.
 */
using System.Linq;
using UnityEngine;

// UI drawing only: no ownership, authority, network state or action.
public static class DeploymentSelectorStyle
{
    public static void Panel(Rect area) { MechMenuAppearance.Frame(area); }
    public static void Card(Rect area, bool selected, bool destroyed)
    {
        // Hover needs GUI enabled, a card that isn't destroyed and the mouse inside the area;
        // Event.current makes this valid only while OnGUI runs.
        bool hover = GUI.enabled && !destroyed && area.Contains(Event.current.mousePosition);
        MechMenuAppearance.Frame(area);
        if (selected || hover)
        {
            // The previous tint is restored below so the purple doesn't leak into later GUI draws.
            Color old = GUI.color;
            GUI.color = new Color(0.58f, 0.025f, 0.88f, selected ? 0.5f : 0.25f);
            // The fill is inset 10 px on each side: a 200x100 card at (0,0) gets a 180x80 fill at
            // (10,10). Selected uses alpha 0.5 and hover only 0.25.
            GUI.DrawTexture(new Rect(area.x+10,area.y+10,area.width-20,area.height-20), Texture2D.whiteTexture);
            GUI.color = new Color(0.85f, 0.3f, 1f, selected ? 1f : 0.7f);
            // Two 3 px stripes are inset 13 px on each side; the top one starts 5 px below the
            // top, and the bottom one at yMax-8 ends 5 px above the bottom.
            GUI.DrawTexture(new Rect(area.x+13,area.y+5,area.width-26,3), Texture2D.whiteTexture);
            GUI.DrawTexture(new Rect(area.x+13,area.yMax-8,area.width-26,3), Texture2D.whiteTexture);
            GUI.color = old;
        }
    }
}
/* Depredador 016 MountCheck: command-line verification.
   Select() + ArenaPrototype loadout + SideArmoryWeapon muzzles drive the live,
   home and podium models over the weapon pair matrix. It measures actual
   weapon geometry against the Gemelas shoulder sockets; gaps must stay inside
   the window, while nonfinite or 178-before inputs must fail.               */
public sealed class Depredador016MountCheck : MonoBehaviour
{
	/// <summary>
	/// Reflection flags for the private instance members aimPivot, CatalogRoots and muzzles.
	/// </summary>
	const System.Reflection.BindingFlags F = System.Reflection.BindingFlags.Instance
		| System.Reflection.BindingFlags.NonPublic;
	/// <summary>
	/// The one loadout slot that every reference and case previews and selects.
	/// </summary>
	const int Slot = 7;
	/// <summary>
	/// Gaps must fall in [-0.02, 0.08]; GapMax also bounds the height and depth offsets. A socket
	/// may sit 0.05 from its reference, and a muzzle dot above 0.5 means it points within 60
	/// degrees of the aim.
	/// </summary>
	const float GapMin = -0.02f, GapMax = 0.08f, ShoulderTol = 0.05f, MuzzleDot = 0.5f;
	/// <summary>
	/// Path of the result file, taken from the argument after the flag.
	/// </summary>
	string output;
	int checks;
	[UnityEngine.RuntimeInitializeOnLoadMethod(
		UnityEngine.RuntimeInitializeLoadType.BeforeSceneLoad)]
	static void Boot()
	{
		// For arguments "-lanratix-mount016 out.txt", output becomes "out.txt"; if the flag is the
		// last argument, no checker is created.
		string[] argv = System.Environment.GetCommandLineArgs();
		int i = System.Array.IndexOf(argv, "-lanratix-mount016");
		if (i >= 0 && i + 1 < argv.Length)
			new UnityEngine.GameObject("Depredador 016 mount verification")
				.AddComponent<Depredador016MountCheck>().output = argv[i + 1];
	}
	/// <summary>
	/// Counts every assertion for the PASS line and throws on the first failure, which Start turns
	/// into a FAIL file.
	/// </summary>
	void Check(bool value, string message)
	{
		checks++;
		if (!value) throw new System.Exception(message);
	}
	/// <summary>
	/// IsFinite rejects NaN and infinities before the inclusive range test; for example, 0.0366
	/// passes and 0.4397 fails.
	/// </summary>
	public static bool GapOk(float g) { return float.IsFinite(g) && g >= GapMin && g <= GapMax; }
	static System.Collections.Generic.IEnumerable<(ArmoryFamily f, int e)> Options()
	{
		// Shotgun energies come first, then Nemesis, each in catalog order.
		foreach (int e in ShotgunCatalog.Energies) yield return (ArmoryFamily.Shotgun, e);
		foreach (int e in NemesisCatalog.Energies) yield return (ArmoryFamily.Nemesis, e);
	}
	static System.Collections.Generic.IEnumerable<Pair> Pairs()
	{
		// The two mixed pairs come first. The cross product below skips them, so neither repeats
		// when the catalogs hold those energies.
		yield return new Pair { LF = ArmoryFamily.Shotgun, LE = 8, RF = ArmoryFamily.Nemesis, RE = 6 };
		yield return new Pair { LF = ArmoryFamily.Nemesis, LE = 6, RF = ArmoryFamily.Shotgun, RE = 8 };
		foreach (var left in Options()) foreach (var right in Options())
			if (!(left.f == ArmoryFamily.Shotgun && left.e == 8 && right.f == ArmoryFamily.Nemesis && right.e == 6)
				&& !(left.f == ArmoryFamily.Nemesis && left.e == 6 && right.f == ArmoryFamily.Shotgun && right.e == 8))
				yield return new Pair { LF = left.f, LE = left.e, RF = right.f, RE = right.e };
	}
	static bool Focus(Pair p)
	{
		// Focus pairs are those two mixed pairs plus any pair with the same family and energy on
		// both sides.
		return (p.LF == ArmoryFamily.Shotgun && p.LE == 8 && p.RF == ArmoryFamily.Nemesis && p.RE == 6)
			|| (p.LF == ArmoryFamily.Nemesis && p.LE == 6 && p.RF == ArmoryFamily.Shotgun && p.RE == 8)
			|| (p.LF == p.RF && p.LE == p.RE);
	}
	System.Collections.IEnumerator Start()
	{
		// Real-time wait, so timeScale doesn't affect it. Everything after it sits in the try, so
		// a reflection error also ends in FAIL.
		yield return new UnityEngine.WaitForSecondsRealtime(2f);
		try
		{
		// Fixed gap values pin the window before any scene data is read.
		Check(!GapOk(0.4396875f) && !GapOk(0.4265039f), "Self-test: huecos 178-before deben FALLAR");
		Check(GapOk(0.03661132f) && GapOk(0.02342772f), "Self-test: huecos 178-after deben PASAR");
		Check(!GapOk(float.NaN) && !GapOk(float.PositiveInfinity) && !GapOk(float.NegativeInfinity),
			"Self-test: no finito nunca PASS");
		var arena = UnityEngine.Object.FindAnyObjectByType<ArenaPrototype>();
		Check(arena != null && arena.Loadout != null, "Missing live loadout");
		PlayerMechLoadout loadout = arena.Loadout;
		var owner = loadout.transform;
		PracticeTarget health = owner.GetComponent<PracticeTarget>();
		// If aimPivot can't be found, GetField returns null and the resulting exception is
		// reported as FAIL.
		var aim = (UnityEngine.Transform)typeof(PlayerMechLoadout).GetField("aimPivot", F).GetValue(loadout);
		// A new profile is given to the pilot; the PreviewSide calls below fill it.
		HangarProfile profile = new HangarProfile();
		health.Pilot.Profile = profile;
		System.Reflection.MethodInfo getBody = typeof(PlayerMechLoadout).GetMethod("CatalogRoots", F);
		System.Reflection.FieldInfo muzzleField = typeof(SideArmoryWeapon).GetField("muzzles", F);
		// Distances are compared in owner-local units, and these match world metres only at scale
		// 1.
		Check(UnityEngine.Mathf.Approximately(owner.lossyScale.x, 1f),
			"Propietario con escala != 1: las unidades locales no son metros ("
			+ owner.lossyScale + ")");
		// This is the same reset, pose and preview order that RunCase uses, so the Gemelas
		// reference and each case are measured from matching poses.
		loadout.Select(0);
		owner.rotation = UnityEngine.Quaternion.Euler(0f, 37f, 0f);
		aim.localRotation = UnityEngine.Quaternion.Euler(18f, 0f, 0f);
		profile.PreviewSide(Slot, 0, new ArmoryEntry { Family = ArmoryFamily.Gemelas, Energy = 6 });
		profile.PreviewSide(Slot, 1, new ArmoryEntry { Family = ArmoryFamily.Gemelas, Energy = 6 });
		loadout.Select(Slot);
		string[] jsonReference;
		// Gemelas-at-shoulder references measured through the same live sockets.
		UnityEngine.Vector3[] reference = NeutralSockets(loadout, owner, aim, getBody, out jsonReference);
		notes.Add("REFERENCIA Gemelas hombro (owner-local m): L=" + reference[0].ToString("F4")
			+ " R=" + reference[1].ToString("F4") + " sockets=" + jsonReference[0] + "/" + jsonReference[1]);
		foreach (Pair p in Pairs())
		{
			// Pairs whose combined energy is over 28 are skipped; for example, 16+14 is skipped
			// but 14+14 runs.
			if (p.LE + p.RE > 28) continue;
			// With the quick flag, only focus pairs run.
			if (System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-lanratix-mount016-quick") >= 0
				&& !Focus(p)) continue;
			// Focus pairs are tried at five aim yaws and all other pairs at two.
			float[] headings = Focus(p) ? new float[] { 0, 45, -45, 90, -90 } : new float[] { 0, 90 };
			foreach (float heading in headings)
				RunCase(loadout, owner, aim, profile, getBody, muzzleField, reference, p, heading);
		}
		System.IO.File.WriteAllText(output, "PASS checks=" + checks + "\n" + string.Join("\n", notes));
		UnityEngine.Application.Quit(0);
		}
		catch (System.Exception exception)
		{
			// The FAIL file carries the exception and the notes gathered up to the failure.
			System.IO.File.WriteAllText(output, "FAIL " + exception + "\n" + string.Join("\n", notes));
			UnityEngine.Application.Quit(1);
		}
	}
	readonly System.Collections.Generic.List<string> notes = new System.Collections.Generic.List<string>();
	/// <summary>
	/// Prints a pair as, for example, "Shotgun8/Nemesis6", for use in tags.
	/// </summary>
	struct Pair { public ArmoryFamily LF, RF; public int LE, RE; public override string ToString() { return LF + "" + LE + "/" + RF + "" + RE; } }
	/// <summary>
	/// Reads the two seated sockets while the podium pose is applied. Each socket is filed by the
	/// sign of its owner-local x: index 0 when x is negative, 1 otherwise.
	/// </summary>
	static UnityEngine.Vector3[] NeutralSockets(PlayerMechLoadout loadout, UnityEngine.Transform owner,
		UnityEngine.Transform aim, System.Reflection.MethodInfo getBody, out string[] names)
	{
		var roots = (UnityEngine.Transform[])getBody.Invoke(loadout, new object[] { Slot });
		StarterMountFollow[] sockets = loadout.Sides.Rig.GetComponentsInChildren<StarterMountFollow>();
		if (sockets.Length != 2) throw new System.Exception("Need two seated weapon anchors, got " + sockets.Length);
		var values = new UnityEngine.Vector3[2];
		names = new string[2];
		using (new PodiumPose(owner, aim, Slot, roots[0]))
			foreach (StarterMountFollow follow in sockets)
			{
				UnityEngine.Vector3 point = owner.InverseTransformPoint(follow.Socket.position);
				int index = point.x < 0f ? 0 : 1;
				values[index] = point;
				names[index] = follow.Socket.name;
			}
		return values;
	}
	void RunCase(PlayerMechLoadout loadout, UnityEngine.Transform owner, UnityEngine.Transform aim,
		HangarProfile profile, System.Reflection.MethodInfo getBody, System.Reflection.FieldInfo muzzleField,
		UnityEngine.Vector3[] reference, Pair p, float heading)
	{
		// Each case starts from slot 0 and the same body yaw, with this case's heading on the aim
		// pivot, before the pair is previewed.
		loadout.Select(0);
		owner.rotation = UnityEngine.Quaternion.Euler(0f, 37f, 0f);
		aim.localRotation = UnityEngine.Quaternion.Euler(18f, heading, 0f);
		profile.PreviewSide(Slot, 0, new ArmoryEntry { Family = p.LF, Energy = p.LE });
		profile.PreviewSide(Slot, 1, new ArmoryEntry { Family = p.RF, Energy = p.RE });
		loadout.Select(Slot);
		string tag = p + " yaw=" + heading;
		Check(loadout.Sides.Active, "Expected independent side loadout " + tag);
		var roots = (UnityEngine.Transform[])getBody.Invoke(loadout, new object[] { Slot });
		StarterMountFollow[] sockets = loadout.Sides.Rig.GetComponentsInChildren<StarterMountFollow>();
		Check(sockets.Length == 2, "Need two seated weapon anchors " + tag);
		// Active mesh names outside StarterMountMaterial are taken from the live rig. The home and
		// podium models are later filtered by these names.
		System.Collections.Generic.HashSet<string> meshSource =
			new System.Collections.Generic.HashSet<string>(loadout.Sides.Rig.GetComponentsInChildren<UnityEngine.MeshFilter>()
				.Where(f => f.GetComponentInParent<StarterMountMaterial>() == null).Select(f => f.name));
		var socket = new UnityEngine.Vector3[2];
		var socketNames = new string[2];
		var sideMuzzles = (UnityEngine.Transform[])muzzleField.GetValue(loadout.Sides);
		using (new PodiumPose(owner, aim, Slot, roots[0]))
		{
			foreach (StarterMountFollow follow in sockets)
			{
				UnityEngine.Vector3 point = owner.InverseTransformPoint(follow.Socket.position);
				int index = point.x < 0f ? 0 : 1;
				socket[index] = point;
				socketNames[index] = follow.Socket.name;
			}
			// Each socket must stay within 0.05 of the Gemelas shoulder on its side.
			for (int side = 0; side < 2; side++)
				Check((socket[side] - reference[side]).magnitude <= ShoulderTol,
					"Socket de " + (side == 0 ? "izq" : "der") + " no es el hombro de Gemelas: "
					+ socketNames[side] + " dist=" + (socket[side] - reference[side]).magnitude.ToString("F4") + " " + tag);
			for (int side = 0; side < 2; side++)
			{
				// A missing or too-short muzzle array fails here, which stops the Dot below from
				// reading a null.
				UnityEngine.Transform muzzle = sideMuzzles != null && sideMuzzles.Length > side
					? sideMuzzles[side] : null;
				Check(muzzle != null, "Sin boca lado " + side + " " + tag);
				float alignment = UnityEngine.Vector3.Dot(muzzle.forward, aim.forward);
				Check(alignment > MuzzleDot, "Boca " + side + " desorientada dot=" + alignment.ToString("F3") + " " + tag);
			}
			// Inactive children are listed, then filtered by activeInHierarchy, and parts without
			// a mesh are dropped.
			var filters = loadout.Sides.Rig.GetComponentsInChildren<UnityEngine.MeshFilter>(true)
				.Where(f => f.gameObject.activeInHierarchy && f.GetComponentInParent<StarterMountMaterial>() == null
					&& f.sharedMesh != null);
			Measure(filters, v => owner.InverseTransformPoint(v), socket, tag, "live");
		}
		for (int i = 0; i < 2; i++)
		{
			// Each home model is disposed by its using block before the next one is created; they
			// are measured as home0 and home1.
			using (MechPortrait.Model model = loadout.CreateHomeModel(Slot)) MeasureModel(model, meshSource, socket, tag, "home" + i);
		}
		// The podium model is built while the podium pose is held and measured in its stage's
		// frame.
		using (new PodiumPose(owner, aim, Slot, roots[0]))
		using (MechPortrait.Model model = MechPortrait.CreateModel(owner, loadout.PortraitRoots(Slot)))
			MeasureModel(model, meshSource, socket, tag, "podium");
		notes.Add(tag + " sockets=" + socketNames[0] + "/" + socketNames[1]);
	}
	void MeasureModel(MechPortrait.Model model, System.Collections.Generic.HashSet<string> meshes,
		UnityEngine.Vector3[] socket, string tag, string context)
	{
		UnityEngine.Transform stage = model.Stage.transform;
		// Stage-local units count as metres only at scale 1, the same rule as for the owner.
		Check(UnityEngine.Mathf.Approximately(stage.lossyScale.x, 1f),
			"Stage con escala != 1 " + stage.lossyScale + " " + tag + " " + context);
		var filters = model.Stage.GetComponentsInChildren<UnityEngine.MeshFilter>(true)
			.Where(f => meshes.Contains(f.name) && f.sharedMesh != null);
		Measure(filters, v => stage.InverseTransformPoint(v), socket, tag, context);
	}
	static UnityEngine.Vector3[] GeometryPoints(UnityEngine.Mesh mesh, ref int approximate)
	{
		// A readable mesh gives its true vertices.
		if (mesh.isReadable) return mesh.vertices;
		// Unreadable meshes are bounding approximations, never substitutes for geometry.
		approximate++;
		UnityEngine.Bounds b = mesh.bounds;
		// Bits 0 to 2 of i choose the sign on x, y and z: i=5 (binary 101) gives center plus (+ex,
		// -ey, +ez).
		return System.Linq.Enumerable.Range(0, 8).Select(i => b.center
			+ UnityEngine.Vector3.Scale(b.extents, new UnityEngine.Vector3((i & 1) == 0 ? -1 : 1,
				(i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))).ToArray();
	}
	void Measure(System.Collections.Generic.IEnumerable<UnityEngine.MeshFilter> filters,
		System.Func<UnityEngine.Vector3, UnityEngine.Vector3> frame, UnityEngine.Vector3[] socket,
		string tag, string context)
	{
		float leftMax = float.NegativeInfinity, rightMin = float.PositiveInfinity;
		int leftParts = 0, rightParts = 0, approximateMeshes = 0;
		var bounds = new UnityEngine.Bounds[2];
		var hasBounds = new bool[2];
		foreach (UnityEngine.MeshFilter f in filters)
		{
			// The side is chosen per part from its bounds centre, so a part that crosses x=0
			// counts wholly on one side.
			bool left = frame(f.transform.TransformPoint(f.sharedMesh.bounds.center)).x < 0f;
			foreach (UnityEngine.Vector3 local in GeometryPoints(f.sharedMesh, ref approximateMeshes))
			{
				UnityEngine.Vector3 v = frame(f.transform.TransformPoint(local));
				float x = v.x;
				int index = left ? 0 : 1;
				// The first point seeds a zero-size Bounds, so the origin is never folded into the
				// box.
				if (!hasBounds[index]) { bounds[index] = new UnityEngine.Bounds(v, UnityEngine.Vector3.zero); hasBounds[index] = true; }
				else bounds[index].Encapsulate(v);
				if (left) leftMax = UnityEngine.Mathf.Max(leftMax, x); else rightMin = UnityEngine.Mathf.Min(rightMin, x);
			}
			if (left) leftParts++; else rightParts++;
		}
		// Without a part on each side, leftMax or rightMin would stay infinite and the gap test
		// would get a non-finite value.
		Check(leftParts >= 1 && rightParts >= 1,
			"Faltan muestras de un lado L=" + leftParts + " R=" + rightParts + " " + tag + " " + context);
		// For a left socket at x=-0.30 and a weapon reaching x=-0.33, the gap is 0.03 and passes;
		// a weapon reaching -0.20 gives -0.10, which fails. The right side mirrors this.
		float leftGap = socket[0].x - leftMax, rightGap = rightMin - socket[1].x;
		Check(GapOk(leftGap), "Arma izquierda fuera de ventana " + leftGap.ToString("F4") + " " + tag + " " + context);
		Check(GapOk(rightGap), "Arma derecha fuera de ventana " + rightGap.ToString("F4") + " " + tag + " " + context);
		for (int i = 0; i < 2; i++)
		{
			// The centre of each side's box must lie strictly within 0.08 of the socket in height
			// and in depth.
			Check(UnityEngine.Mathf.Abs(bounds[i].center.y - socket[i].y) < GapMax,
				"Altura de arma no coincide con hombro " + i + " " + tag + " " + context);
			Check(UnityEngine.Mathf.Abs(bounds[i].center.z - socket[i].z) < GapMax,
				"Profundidad de arma no coincide con hombro " + i + " " + tag + " " + context);
		}
		notes.Add(tag + " " + context + " gaps=" + leftGap.ToString("F4") + "/" + rightGap.ToString("F4")
			+ (approximateMeshes > 0 ? " (bounds aproximados: cota inferior; mallas ilegibles="
				+ approximateMeshes + ")" : ""));
	}
}
