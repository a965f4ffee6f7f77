using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Comprueba en el jugable que el retrato del taller respeta la pose de lanzamiento de cada mech y conserva
/// la vista frontal y el inventario/selección de combate al volver. La orden llega por línea de comandos o por
/// un archivo pendiente junto a los datos del juego, que se borra al iniciar.
/// </summary>
public sealed class HangarReturnSmokeCheck : MonoBehaviour
{
	const BindingFlags F=BindingFlags.Instance|BindingFlags.NonPublic;
	string output;
	int checks;
	readonly List<string> errors=new List<string>();

	[RuntimeInitializeOnLoadMethod]
	static void Boot()
	{
		// Only built players run this check; the editor never does.
		if(Application.isEditor)return;
		string[] a=Environment.GetCommandLineArgs();int i=Array.IndexOf(a,"-lanratix-hangar-return-smoke");
		string file=Path.GetFullPath(Path.Combine(Application.dataPath,"../Hangar-return-test-pending.txt"));
		// A path after the command-line flag wins over the pending file; the file's contents are
		// trimmed before use as the report path.
		string o=i>=0&&i+1<a.Length?a[i+1]:File.Exists(file)?File.ReadAllText(file).Trim():null;
		if(o==null)return;
		// The pending file is deleted even when the flag supplied the path, so a leftover request
		// cannot run again on the next start.
		if(File.Exists(file))File.Delete(file);
		new GameObject("Prueba retorno frontal hangar").AddComponent<HangarReturnSmokeCheck>().output=o;
	}
	void Check(bool ok,string label){checks++;if(!ok)errors.Add(label);}
	/// <summary>
	/// Vertices are taken in Stage-local space so the comparison ignores where the stage sits.
	/// Pairing by index only works if both models have the same child and vertex order.
	/// </summary>
	List<Vector3> Points(MechPortrait.Model m)
	{
		List<Vector3> result=new List<Vector3>();
		foreach(MeshFilter f in m.Stage.GetComponentsInChildren<MeshFilter>(true))
			foreach(Vector3 p in f.sharedMesh.vertices)
				result.Add(m.Stage.transform.InverseTransformPoint(f.transform.TransformPoint(p)));
		return result;
	}
	IEnumerator Start()
	{
		// Real seconds, so a paused or scaled timeScale does not stall the check.
		yield return new WaitForSecondsRealtime(2);
		BeaconMode mode=FindAnyObjectByType<BeaconMode>();PlayerMechLoadout loadout=mode.Arena.Loadout;int slot=loadout.SelectedSlot;
		Transform live=loadout.transform;Transform pivot=(Transform)typeof(PlayerMechLoadout).GetField("aimPivot",F).GetValue(loadout);
		string before=JsonUtility.ToJson(mode.Hangar);
		foreach(int v in new int[]{0,3,5,6,7})
		{
			loadout.Select(v);
			// Represento la postura con los transforms vivos de su base y de su carpeta del catálogo.
			Transform host=((Transform[])typeof(PlayerMechLoadout).GetMethod("CatalogRoots",F).Invoke(loadout,new object[]{v}))[0];
			List<Vector3> combat;
			// The reference portrait is built inside PodiumPose; disposing it ends that pose
			// before the live rotations are recorded.
			using(new PodiumPose(live,pivot,v,host,false))using(MechPortrait.Model m=loadout.CreateHomeModel(v)){combat=Points(m);}
			var combatRotation=new Dictionary<Transform,Quaternion>();
			foreach(Transform t in live.GetComponentsInChildren<Transform>(true))combatRotation[t]=t.localRotation;
			// En los mechs de catálogo la pose se aplica bajo cada vista del Studio, no sobre la raíz del modelo.
			if(pivot!=null)pivot.localRotation=Quaternion.Euler(12,97,0);
			// Short-circuit order matters: changed++ runs only for non-host transforms without a
			// Renderer, so exactly the first five of those are bent.
			int changed=0;foreach(Transform t in host.GetComponentsInChildren<Transform>(true))
				if(t!=host&&t.GetComponent<Renderer>()==null&&changed++<5)t.localRotation=Quaternion.Euler(18,33,-12)*t.localRotation;
			var catalogPose=new Dictionary<Transform,Quaternion>();
			foreach(Transform t in live.GetComponentsInChildren<Transform>(true))catalogPose[t]=t.localRotation;
			using(MechPortrait.Model m=loadout.CreateHomeModel(v)){
				List<Vector3> front=Points(m);
				Check(front.Count==combat.Count,"Numero vertices cambia slot "+v);
				// Worst per-vertex gap; anything at or above 0.001 means the altered pose leaked
				// into the portrait.
				float dist=0;for(int i=0;i<Mathf.Min(front.Count,combat.Count);i++)dist=Mathf.Max(dist,Vector3.Distance(front[i],combat[i]));
				Check(dist<.001f,"Pose de combate aparece en retrato slot "+v+" diferencia="+dist);
			}
			// Building the portrait must leave every live transform within 0.02 degrees of the
			// pose set above.
			foreach(var pair in catalogPose)Check(Quaternion.Angle(pair.Key.localRotation,pair.Value)<.02f,"Retrato modifica pose viva "+v+"/"+pair.Key.name);
			// Restore the combat rotations so the next slot starts from an untouched pose.
			foreach(KeyValuePair<Transform,Quaternion> pair in combatRotation)pair.Key.localRotation=pair.Value;
		}
		loadout.Select(slot);
		HangarOrbitView fresh=mode.GetComponent<HangarOrbitView>(); if(fresh==null)fresh=mode.gameObject.AddComponent<HangarOrbitView>();
		// The object cast tests for a real null reference instead of Unity's overloaded null
		// comparison.
		if((object)mode.GetComponent<HangarDisplayPortraits>()==null)mode.gameObject.AddComponent<HangarDisplayPortraits>();
		// All 13 views are turned and tilted off-centre so ReturnToWorkshop has something to
		// reset.
		for(int i=0;i<13;i++){fresh.Rotate(i,115);fresh.TiltBy(i,27);}
		mode.ReturnToWorkshop();
		for(int i=0;i<13;i++)Check(fresh.Angle(i)==0&&fresh.Tilt(i)==0,"Retorno no centra vista "+i);
		Check(typeof(HangarOrbitView).GetField("model",F).GetValue(fresh)==null,"Estudio viejo se conserva");
		Check(JsonUtility.ToJson(mode.Hangar)==before,"Cambia inventario o recursos");
		Check(loadout.SelectedSlot==slot,"Cambia mech de combate");
		// Captura después de que el tablón haya tenido frames para recuperar texturas y orientación.
		if(!Application.isBatchMode){yield return new WaitForSecondsRealtime(.8f);yield return new WaitForEndOfFrame();Texture2D img=ScreenCapture.CaptureScreenshotAsTexture();File.WriteAllBytes(output+".png",img.EncodeToPNG());Destroy(img);}
		File.WriteAllText(output,(errors.Count==0?"PASS":"FAIL")+"\nVersion: "+Application.version+"\nComprobaciones: "+checks+"\nErrores: "+errors.Count+"\n"+string.Join("\n",errors));
		// Exit code 1 on any failed check, 0 otherwise.
		Application.Quit(errors.Count!=0?1:0);
	}
}
