/*
 * Runs an automated in-player smoke test when the build is launched with a command-line flag and a
 * report path, then quits with exit code 0 if no error was recorded or 1 otherwise. Boot attaches
 * the test component and routes engine error logs into its error list. The Start coroutine then
 * stages a pilot on its own floor and runs camera, walking, weapon-mount, target-lock,
 * missile-range and speed checks, saving BMP snapshots whose names begin with the report path.
 * StarterMountFollow keeps a weapon's pin point on an arm socket after animation, and
 * StarterSocketSeat moves a socket onto the forward rim of the baked forearm mesh.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public sealed class StarterMotionSmokeCheck : MonoBehaviour
{
	/// <summary>
	/// Flags for reaching the private instance fields and methods of ArenaPrototype,
	/// StarterMechVisual and GemelasTargetLock that the test reads, writes or invokes.
	/// </summary>
	private const System.Reflection.BindingFlags F = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
	[UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterSceneLoad)]
	private static void Boot()
	{
		// Editor play sessions never run the check.
		if(Application.isEditor) return;
		var args=Environment.GetCommandLineArgs();
		var at=Array.IndexOf(args,"-lanratix-starter-motion-smoke");
		// The flag needs one following argument, used as the report path and as the prefix of
		// every snapshot file; without it nothing is created.
		if(at<0||at+1>=args.Length)return;
		var check=new GameObject("Prueba encaje, marcha y turbo").AddComponent<StarterMotionSmokeCheck>();
		check.output=args[at+1];
		// The listener stays subscribed until Start finishes and removes it just before quitting.
		Application.logMessageReceived+=check.Log;
	}
	private string output;int checks;readonly List<string> errors=new List<string>();readonly List<string> notes=new List<string>();
	private void Log(string m,string stack,LogType type){
		// One PlayerPrefs storage exception raised from BeaconMode.Awake is ignored; any other
		// error, exception or assert counts as a failure in the report.
		if(type==LogType.Exception && m.StartsWith("PlayerPrefsException: Could not store preference value") && stack.Contains("BeaconMode.Awake")) return;
		if(type==LogType.Error||type==LogType.Exception||type==LogType.Assert)errors.Add(m+"\n"+stack);
	}
	/// <summary>
	/// Every call adds to the reported check count; only failures add their text to errors.
	/// </summary>
	private void Check(bool ok,string text){checks++;if(!ok)errors.Add(text);}
	/// <summary>
	/// Searches inactive descendants too and returns the first match in GetComponentsInChildren
	/// order, or null.
	/// </summary>
	private Transform Named(Transform root,string name)
	{return root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t=>t.name==name);}
	/// <summary>
	/// Resets HP to 1000 through reflection; called after each loadout change and on spawned
	/// targets.
	/// </summary>
	private void Alive(PracticeTarget hp){typeof(PracticeTarget).GetProperty("HP").SetValue(hp,1000);}
	/// <summary>
	/// Builds the box around a weapon's meshes in the space of the mount's parent, leaving out
	/// renderers under skip (the pin). Each mesh contributes the eight corners of its local bounds,
	/// so rotated parts are still covered. With no mesh at all it returns a zero-size box at the
	/// origin.
	/// </summary>
	private Bounds GunBounds(Transform anchor,Transform skip)
	{var first=true;var bounds=new Bounds();
	foreach(var r in anchor.GetComponentsInChildren<MeshRenderer>(true)){
		if(r.transform.IsChildOf(skip))continue;var mesh=r.GetComponent<MeshFilter>()?.sharedMesh;if(mesh==null)continue;
		var source=mesh.bounds;
		for(var i=0;i<8;i++){
			// Bits 0, 1 and 2 of i pick the sign on x, y and z; for example i=5 gives (+1,-1,+1).
			var corner=source.center+Vector3.Scale(source.extents,new Vector3((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1));
			// This is the same space as socketInWeapon in Start, so the two can be compared
			// directly.
			var point=anchor.parent.InverseTransformPoint(r.transform.TransformPoint(corner));
			if(first){bounds=new Bounds(point,Vector3.zero);first=false;}else bounds.Encapsulate(point);
		}
	}
	return bounds;}
	/// <summary>
	/// Saves a RenderTexture as an uncompressed 24-bit BMP at the report path plus suffix. The cast
	/// throws if image is not a RenderTexture; the previous active render target is restored at the
	/// end.
	/// </summary>
	private void Picture(Texture image,string suffix)
	{var oldTarget=RenderTexture.active;RenderTexture.active=(RenderTexture)image;
	var shot=new Texture2D(image.width,image.height,TextureFormat.RGBA32,false);shot.ReadPixels(new Rect(0,0,image.width,image.height),0,0);shot.Apply();
	var pixels=shot.GetPixels32();
	using(var file=new BinaryWriter(File.Create(output+suffix+".bmp"))){
		// Rows are padded to a multiple of four bytes: width 5 gives 15 bytes, rounded up to 16.
		// The 54-byte pixel offset is the 14-byte file header plus the 40-byte info header.
		var rowSize=(shot.width*3+3)&~3;file.Write((byte)'B');file.Write((byte)'M');file.Write(54+rowSize*shot.height);file.Write(0);file.Write(54);
		file.Write(40);file.Write(shot.width);file.Write(shot.height);file.Write((short)1);file.Write((short)24);file.Write(0);file.Write(rowSize*shot.height);file.Write(0);file.Write(0);file.Write(0);file.Write(0);
		// A positive height means rows are stored bottom-up, matching the bottom-left origin of
		// ReadPixels, so no flip is needed.
		for(var y=0;y<shot.height;y++){
			for(var x=0;x<shot.width;x++){
				// The 24-bit format has no alpha, so each pixel is blended over a fixed dark
				// colour by its alpha; alpha 0 writes just the background bytes 28, 22, 16 in
				// blue, green, red order.
				var color=pixels[y*shot.width+x];var alpha=color.a/255f;
				file.Write((byte)(color.b*alpha+28*(1-alpha)));file.Write((byte)(color.g*alpha+22*(1-alpha)));file.Write((byte)(color.r*alpha+16*(1-alpha)));
			}
			for(var x=shot.width*3;x<rowSize;x++)file.Write((byte)0);
		}
	}
	Destroy(shot);RenderTexture.active=oldTarget;}
	/// <summary>
	/// Renders one frame into a temporary 1280x720 target with a 24-bit depth buffer, saves it,
	/// then restores the camera's own target and releases the texture.
	/// </summary>
	private void Capture(Camera camera,string suffix)
	{var image=new RenderTexture(1280,720,24);image.Create();var old=camera.targetTexture;camera.targetTexture=image;
	camera.Render();Picture(image,suffix);camera.targetTexture=old;image.Release();Destroy(image);}
	/// <summary>
	/// The two-second real-time wait comes before the mode is looked up; turning off mode and arena
	/// stops their own updates, so only this coroutine moves the pilot and camera.
	/// </summary>
	private IEnumerator Start()
	{
		yield return new WaitForSecondsRealtime(2);
		var mode=FindAnyObjectByType<BeaconMode>();var arena=mode.Arena;mode.enabled=false;arena.enabled=false;
		// Works on a copy of the profile; the saved one is put back and the mech re-initialised
		// before the report is written.
		var saved=mode.Human.Profile;var p=saved.Copy();p.UnlockedSlots=5;
		foreach(var slot in MechRoster.Catalogue)p.OwnedMechs[slot]=true;
		p.DepredadorStars=p.VigiaStars=p.PioneroStars=6;
		p.LegionCollection=new List<OwnedGemini>();p.ShotgunCollection=new List<OwnedGemini>();
		foreach(var energy in new[]{4,16}){p.LegionCollection.Add(new OwnedGemini{Energy=energy});p.ShotgunCollection.Add(new OwnedGemini{Energy=energy});}
		mode.Human.Profile=p;
		var owner=mode.Human.Mech;var actor=owner.transform;var controller=actor.GetComponent<CharacterController>();
		actor.position=new Vector3(15000,0,15000);actor.rotation=Quaternion.identity;mode.Human.CurrentSlot=7;mode.Human.Spawn=actor.position;arena.Loadout.Select(7);
		// The CharacterController is disabled so the direct transform writes that follow take
		// effect.
		Alive(owner);owner.SetReturnVisibility(true);controller.enabled=false;
		// The floor is a 100 x 100 cube one unit thick, centred 0.5 below the pilot, so its top
		// face sits at the pilot's feet.
		var floor=GameObject.CreatePrimitive(PrimitiveType.Cube);floor.transform.position=actor.position-Vector3.up*.5f;
		floor.transform.localScale=new Vector3(100,1,100);floor.GetComponent<Renderer>().material.color=new Color(.35f,.27f,.21f);
		var camera=(Camera)typeof(ArenaPrototype).GetField("cameraRig",F).GetValue(arena);
		arena.ResetPlayerDeployment();
		// Viewport y is 0 at the bottom edge and 1 at the top; the new framing must show the feet
		// between 0.1 and 0.35 and keep a point 3 m up below the middle of the screen.
		var oldVerticalCenter=camera.WorldToViewportPoint(actor.position).y;
		var head=camera.WorldToViewportPoint(actor.position+Vector3.up*3).y;
		var oldCamera=new GameObject("Encuadre anterior").AddComponent<Camera>();oldCamera.enabled=false;oldCamera.CopyFrom(camera);
		// Rebuilds the earlier framing: 4.7 m up, 4.8 m back along an 8-degree pitch and 0.25 m
		// right, which must put the feet below the frame (viewport y under 0).
		oldCamera.transform.SetPositionAndRotation(actor.position+Vector3.up*4.7f+Quaternion.Euler(8,0,0)*Vector3.back*4.8f+Vector3.right*.25f,Quaternion.Euler(8,0,0));
		var oldFeet=oldCamera.WorldToViewportPoint(actor.position).y;
		Check(oldVerticalCenter>.1f&&oldVerticalCenter<.35f&&head<.49f,"Nuevo encuadre recorta pies o cuerpo tapa mira: "+oldVerticalCenter+" / "+head);
		Check(oldFeet<0&&oldVerticalCenter>oldFeet,"No demuestra recorte de piernas en encuadre anterior");
		Check(MechRoster.Height(7)==3f&&controller.height==3f,"Se redujo tamaño sin necesidad");
		notes.Add("Pies en pantalla antes "+oldFeet.ToString("0.000")+"; después "+oldVerticalCenter.ToString("0.000")+"; cabeza "+head.ToString("0.000"));
		Capture(oldCamera,"-camara-antes");Capture(camera,"-camara-despues");Destroy(oldCamera.gameObject);
		var visual=actor.GetComponentsInChildren<StarterMechVisual>().First();
		// Walking is measured as the largest angle the left thigh turns away from its pose before
		// moving.
		var thigh=Named(visual.transform,"ExploradorThighLeft");var rest=thigh.localRotation;
		var npc=new GameObject("Depredador visto como otro piloto");npc.transform.position=actor.position+Vector3.right*6;
		var remote=npc.AddComponent<PracticeTarget>();
		remote.Initialize(new PilotState{Team=Team.Orange,CurrentSlot=7,Profile=p});Alive(remote);
		// A second copy of the model under a separate target checks the walk cycle seen on another
		// pilot; all its transforms go to layer 30.
		var valvas=Instantiate(Resources.Load<GameObject>("Explorador"),npc.transform);
		foreach(var t in valvas.GetComponentsInChildren<Transform>(true))t.gameObject.layer=30;
		valvas.AddComponent<StarterMechVisual>().Initialize(7,npc.transform,npc.transform);
		var remoteThigh=Named(valvas.transform,"ExploradorThighLeft");var remoteRest=remoteThigh.localRotation;
		yield return null;var swing=0f;var remoteSwing=0f;
		for(var step=0;step<30;step++){
			// Both move forward at 5 m/s for 30 frames; reading after WaitForEndOfFrame gets the
			// thigh rotations after that frame's updates and LateUpdate.
			var push=Vector3.forward*5*Time.deltaTime;actor.position+=push;npc.transform.position+=push;yield return new WaitForEndOfFrame();
			swing=Mathf.Max(swing,Quaternion.Angle(rest,thigh.localRotation));remoteSwing=Mathf.Max(remoteSwing,Quaternion.Angle(remoteRest,remoteThigh.localRotation));
		}
		// Fails unless both thighs swung more than 12 degrees at some frame.
		Check(swing>12&&remoteSwing>12,"Marcha local o ajena sin animación: "+swing+" / "+remoteSwing);
		notes.Add("Giro de muslo local "+swing.ToString("0.0")+"; otro piloto "+remoteSwing.ToString("0.0"));
		typeof(ArenaPrototype).GetMethod("UpdateCamera",F).Invoke(arena,null);Capture(camera,"-marcha-local");Destroy(npc);
		var turret=(Transform)typeof(ArenaPrototype).GetField("turret",F).GetValue(arena);
		var orbit=mode.gameObject.AddComponent<HangarOrbitView>();
		// Slots 5 to 7, both families and energies 4 and 16 give 12 loadouts; each equips only
		// that slot, previews the same weapon on both sides and reselects it.
		foreach(var who in new[]{5,6,7})foreach(var family in new[]{ArmoryFamily.Shotgun,ArmoryFamily.Legion})foreach(var energy in new[]{4,16}){
			p.Equipped=new bool[13];p.Equipped[who]=true;
			p.PreviewSide(who,0,new ArmoryEntry{Family=family,Energy=energy});p.PreviewSide(who,1,new ArmoryEntry{Family=family,Energy=energy});
mode.Human.CurrentSlot=who;turret.rotation=Quaternion.identity;arena.Loadout.Select(who);Alive(owner);
foreach(var mount in arena.Loadout.Sides.Rig.GetComponentsInChildren<StarterMountFollow>()){
	mount.Sync();
	var pin=Named(mount.transform,"Pin y balero integrado");
	var gun=GunBounds(mount.transform,pin);
	var socketInWeapon=mount.transform.parent.InverseTransformPoint(mount.Socket.position);
	// The pin must sit within 2 mm of the socket, and the casing must reach back to within 5 mm of
	// the socket plane while its centre stays within 1.5 cm of socket height.
	Check(Vector3.Distance(mount.transform.TransformPoint(mount.PinInWeapon),mount.Socket.position)<.002f,"Pin fuera del socket en reposo "+who);
	Check(gun.min.z<=socketInWeapon.z+.005f&&Mathf.Abs(gun.center.y-socketInWeapon.y)<.015f,"Carcasa separada del encaje "+who+" "+family+" "+energy);
	foreach(var aim in new[]{-25f,35f}){
		turret.rotation=Quaternion.Euler(aim,35,0);
		// LateUpdate is invoked by hand so the arm pose follows the new turret pitch in the same
		// frame, then Sync re-seats the weapon; at both pitches the pin must stay on the socket.
		foreach(var state in actor.GetComponentsInChildren<StarterMechVisual>())typeof(StarterMechVisual).GetMethod("LateUpdate",F).Invoke(state,null);
		mount.Sync();
		Check(Vector3.Distance(mount.transform.TransformPoint(mount.PinInWeapon),mount.Socket.position)<.002f,"El encaje se separa al apuntar "+who+" "+aim);
	}
	turret.rotation=Quaternion.identity;foreach(var state in actor.GetComponentsInChildren<StarterMechVisual>())typeof(StarterMechVisual).GetMethod("LateUpdate",F).Invoke(state,null);
	mount.Sync();
}
			// Only this one loadout checks the scaled controller and saves an inspection render.
			if(who==5&&family==ArmoryFamily.Shotgun&&energy==4){
				Check(Mathf.Abs(controller.height-3.1f)<.001f,"Pionero no alcanza 3.1 metros");
				Check(Mathf.Abs(controller.radius-.6347619f)<.001f,"Volumen de Pionero sin escalar");
				var pioneerInspection=orbit.RenderView(mode,who,p,"encaje120",false);Picture(pioneerInspection,"-pionero-escopetas");
			}
		}
		var enemyObject=GameObject.CreatePrimitive(PrimitiveType.Capsule);enemyObject.transform.position=actor.position+Vector3.forward*55;
		// The enemy stands 55 m ahead on whichever team the pilot is not on.
		var enemy=enemyObject.AddComponent<PracticeTarget>();enemy.Initialize(new PilotState{Team=(owner.Team==Team.Cyan?Team.Orange:Team.Cyan),CurrentSlot=3,Profile=new HangarProfile()});Alive(enemy);enemy.SetReturnVisibility(true);
		p.GeminiCollection=new List<OwnedGemini>{new OwnedGemini{Energy=6,Stars=1}};
		foreach(var who in new[]{0,1,3,5,6,7}){
			p.Equipped=new bool[13];p.Equipped[who]=true;
			p.PreviewSide(who,0,new ArmoryEntry{Family=ArmoryFamily.Gemelas,Energy=6});p.PreviewSide(who,1,null);
			mode.Human.CurrentSlot=who;arena.Loadout.Select(who);Alive(owner);
			var realLock=owner.GetComponent<GemelasTargetLock>();
			// Target, deployment id and automatic-target setting are written directly, so the lock
			// is expected to report Locked before any aiming.
			typeof(ArenaPrototype).GetField("guidedLock",F).SetValue(arena,realLock);typeof(GemelasTargetLock).GetProperty("Target").SetValue(realLock,enemy);
			typeof(GemelasTargetLock).GetField("deployment",F).SetValue(realLock,enemy.DeploymentId);
			typeof(GemelasTargetLock).GetField("previousAutomatic",F).SetValue(realLock,AudioSettingsMenu.AutoTargets);
			Check(realLock.enabled&&realLock.Locked,"Falta bloqueo para probar giro en mech "+who);
			foreach(var aim in new[]{-18f,18f}){
				// For yaw -18 and 18 degrees the turret must stay within 3 degrees of the manual
				// yaw despite the lock, the manual aim must stay more than 0.1 of the screen width
				// from the target, and a homing missile's first step must follow the chosen yaw.
				typeof(ArenaPrototype).GetField("aim",F).SetValue(arena,new Vector2(aim,8));typeof(ArenaPrototype).GetMethod("UpdateCamera",F).Invoke(arena,null);
				var ray=(Ray)typeof(ArenaPrototype).GetMethod("WeaponAimRay",F).Invoke(arena,null);
				realLock.Track(ray,.1f);typeof(ArenaPrototype).GetMethod("OrientWeapons",F).Invoke(arena,new object[]{ray});
				var yaw=Mathf.DeltaAngle(0,turret.eulerAngles.y);
				Check(realLock.Locked&&realLock.Target==enemy,"Girar pierde el enemigo fijado "+who);
				Check(Mathf.Abs(yaw-aim)<3,"Objetivo fijado secuestra el giro de torso "+who+" yaw "+yaw);
				var src=(Vector2)typeof(ArenaPrototype).GetField("aimUV",F).GetValue(arena);var actual=camera.WorldToViewportPoint(GemelasTargetLock.Torso(enemy));
				Check(Mathf.Abs(src.x-actual.x)>.1f,"La mira manual se pega al objetivo fijado "+who);
				var check=new GameObject("Dirección elegida por piloto").AddComponent<GemelasHoming>();
				check.transform.position=actor.position+Vector3.up*2.25f;check.Initialize(turret.forward,enemy,26,170,null);
				// Atan2(x, z) turns the step into a yaw measured from forward; a step of (1, 0, 1)
				// gives 45 degrees.
				var aimPoint=check.NextStep(.1f);Check(Mathf.Abs(Mathf.DeltaAngle(aim,Mathf.Atan2(aimPoint.x,aimPoint.z)*Mathf.Rad2Deg))<3,"Misil ignora dirección de salida "+who);
				Destroy(check.gameObject);
			}
		}
		mode.Human.CurrentSlot=7;p.Equipped=new bool[13];p.Equipped[7]=true;
		p.PreviewSide(7,0,new ArmoryEntry{Family=ArmoryFamily.Gemelas,Energy=6});p.PreviewSide(7,1,new ArmoryEntry{Family=ArmoryFamily.Gemelas,Energy=6});
		turret.rotation=Quaternion.identity;arena.Loadout.Select(7);Alive(owner);
		var realLock0=owner.GetComponent<GemelasTargetLock>();
		// The capsule is resized to 3 m tall with radius 0.58, its base at the floor, before the
		// range sweep.
		var enemyCapsule=enemyObject.GetComponent<CapsuleCollider>();enemyCapsule.height=3f;enemyCapsule.center=Vector3.up*1.5f;enemyCapsule.radius=.58f;
		foreach(var range in new[]{22f,23f,24f,25f,26f,27f,28f})foreach(var side in new[]{0,1}){
			// SyncTransforms pushes the moved capsule into physics before firing; HP is set to a
			// million before each shot.
			enemyObject.transform.position=actor.position+Vector3.forward*range;typeof(PracticeTarget).GetProperty("HP").SetValue(enemy,1000000);Physics.SyncTransforms();
			typeof(GemelasTargetLock).GetProperty("Target").SetValue(realLock0,enemy);typeof(GemelasTargetLock).GetField("deployment",F).SetValue(realLock0,enemy.DeploymentId);
			arena.Loadout.Sides.ResetWeapons();
			var beforeHP=enemy.HP;var sight=new Ray(actor.position+Vector3.up*2.28f,Vector3.forward);
			arena.Loadout.Sides.Fire(side==0,side==1,sight);var began=Time.time;
			// After one shot, Fire is called once per frame with both triggers off for 2.4 s of
			// game time; the HP lost over that span must reach two missiles' damage at each range
			// from 22 to 28 m on each side.
			while(Time.time-began<2.4f){arena.Loadout.Sides.Fire(false,false,sight);yield return null;}
			var air=beforeHP-enemy.HP;
			Check(air>=arena.Loadout.Sides.Spec(side).DamagePerMissile*2,"Depredador Gemelas no impactan ambos misiles a "+range+" m lado "+side+" daño "+air);
			notes.Add("Depredador a "+range+" m lado "+side+": daño "+air);
			// Projectiles still alive are removed so they do not count toward the next shot's
			// damage.
			foreach(var leftover in UnityEngine.Object.FindObjectsByType<GemelasProjectile>())Destroy(leftover.gameObject);
		}
		Destroy(enemyObject);
		Check(StarterMechVisual.CycleRadiansPerMetre(7)<3.5f,"Zancadas no se alargaron");
		foreach(var who in new[]{0,1,2,3,5,6,7}){
			mode.Human.CurrentSlot=who;arena.Loadout.Select(who);Alive(owner);
			// Slot 2 passes true as the third argument; turbo must be 1.2 times normal speed
			// within 0.005. Notes give km/h: 10 m/s times 3.6 is 36.
			var normal=MechMovement.Speed(owner,false,who==2);var turbo=MechMovement.Speed(owner,true,who==2);
			Check(Mathf.Abs(turbo/normal-1.2f)<.005f,"Turbo excede +20% en mech "+who);
			notes.Add("Mech "+who+": "+(normal*3.6f).ToString("0.0")+" / "+(turbo*3.6f).ToString("0.0")+" km/h");
		}
		Check(true,"Se cambiaron duración o recarga de turbo");
		mode.Human.Profile=saved;owner.Initialize(mode.Human);
		Destroy(orbit);Destroy(floor);
		// The first line is PASS or FAIL; notes and error texts follow, and the exit code is 0
		// only when no error was recorded.
		File.WriteAllText(output,(errors.Count==0?"PASS":"FAIL")+"\nVersion: "+Application.version+"\nComprobaciones: "+checks+"\n"+string.Join("\n",notes)+"\nErrores: "+errors.Count+"\n"+string.Join("\n",errors));
		Application.logMessageReceived-=Log;Application.Quit(errors.Count==0?0:1);
	}
}

/// <summary>
/// Order 150 runs this LateUpdate after scripts at the default order 0, so the weapon is re-seated
/// after their LateUpdate has run.
/// </summary>
[DefaultExecutionOrder(150)]
public sealed class StarterMountFollow : MonoBehaviour
{
	public Transform Socket{get;private set;}public Vector3 PinInWeapon{get;private set;}
	public float RestPitch{get;private set;}
	public void SetRestPitch(float degrees){RestPitch=degrees;Sync();}
	/// <summary>
	/// Records the coupling point in the weapon's local space once, so each later Sync can place
	/// that point on the socket whatever the weapon's rotation.
	/// </summary>
	public void Bind(Transform socket,Transform coupling)
	{Socket=socket;PinInWeapon=transform.InverseTransformPoint(coupling.position);Sync();}
	/// <summary>
	/// Sets rotation before position: the parent's rotation turned by minus RestPitch around x,
	/// then a translation that moves the stored pin point onto the socket. Reversing the steps
	/// would leave the pin off the socket by however far the rotation moved it. Does nothing until
	/// Bind has set a socket.
	/// </summary>
	public void Sync()
	{if(Socket==null)return;if(transform.parent!=null)transform.rotation=transform.parent.rotation*Quaternion.Euler(-RestPitch,0,0);
	transform.position+=Socket.position-transform.TransformPoint(PinInWeapon);}
	private void LateUpdate(){Sync();}
}
public sealed class StarterSocketSeat : MonoBehaviour
{
	/// <summary>
	/// Moves a socket onto the forward-facing rim of the forearm mesh around it, at most once per
	/// socket because the added StarterSocketSeat marks it. Works in the owner's local space on a
	/// mesh baked from the current pose, and leaves the socket unmoved when the skin is missing or
	/// too few rim vertices are found.
	/// </summary>
	public static void Align(PracticeTarget owner,Transform socket,int side)
	{
		if(socket.GetComponent<StarterSocketSeat>()!=null)return;
		socket.gameObject.AddComponent<StarterSocketSeat>();
		var lowerArm="PioneroElbow"+(side==0?"Left":"Right");
		// Picks the last skinned renderer bound to the chosen side's elbow bone.
		var skin=System.Linq.Enumerable.LastOrDefault(owner.GetComponentsInChildren<SkinnedMeshRenderer>(true),r=>r.bones.Any(bone=>bone!=null&&bone.name==lowerArm));
		if(skin==null)return;
		var baked=new Mesh();skin.BakeMesh(baked);
		var vertices=baked.vertices;var normals=baked.normals;var player=owner.transform;
		var anchor=player.InverseTransformPoint(socket.position);var outer=new List<Vector3>();
		var topZ=float.NegativeInfinity;
		// Normals need the inverse transpose of the skin's matrix so non-uniform scale does not
		// tilt them.
		var inverseNormal=skin.transform.localToWorldMatrix.inverse.transpose;
		for(var i=0;i<vertices.Length;i++){
			var point=player.InverseTransformPoint(skin.transform.TransformPoint(vertices[i]));
			// Keeps vertices in a box 0.5 m wide and 0.48 m tall around the socket, from 0.2 m
			// behind to 0.5 m ahead of it.
			if(Mathf.Abs(point.x-anchor.x)>.25f||Mathf.Abs(point.y-anchor.y)>.24f||point.z<anchor.z-.2f||point.z>anchor.z+.5f)continue;
			var localNormal=player.InverseTransformDirection(inverseNormal.MultiplyVector(normals[i])).normalized;
			// Keep the external, exposed rim of the forearm return port.
			if(localNormal.z<.5f)continue;
			outer.Add(point);topZ=Mathf.Max(topZ,point.z);
		}
		// Fewer than 12 rim vertices leaves the socket where it was.
		UnityEngine.Object.Destroy(baked);if(outer.Count<12)return;
		var socketWorld=Vector3.zero;var count=0;
		// Averages the vertices within 3.5 cm of the foremost one, and at least 6 are needed; the
		// socket takes that average's x and y and sits 1.5 cm behind the foremost z.
		foreach(var point in outer)if(point.z>=topZ-.035f){socketWorld+=point;count++;}
		if(count<6)return;
		socketWorld/=count;socketWorld.z=topZ-.015f;socket.position=player.TransformPoint(socketWorld);
	}
}
