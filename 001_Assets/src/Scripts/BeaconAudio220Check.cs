/*
 * Runs an automated check of the beacon capture audio in a built player when launched with a
 * specific command-line switch followed by an output path. After a two-second real-time wait it
 * loads two clips, checks their length, channel count and peak level, then drives a
 * BeaconCaptureAudio component through several progress states and checks its two audio sources.
 * The result is written as PASS or FAIL with the check count and error messages, and the process
 * exits with code 0 or 1.
 */
using System.Collections.Generic;
using System.IO;
using System.Collections;
using UnityEngine;
public sealed class BeaconAudio220Check:MonoBehaviour{
 string output;int checks;
 List<string> errors=new List<string>();
 [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]static void Boot(){if(Application.isEditor)return;var a=System.Environment.GetCommandLineArgs();int i=System.Array.IndexOf(a,"-lanratix-beaconaudio220");if(i>=0&&i+1<a.Length){new GameObject("Beacon D audio QA").AddComponent<BeaconAudio220Check>().output=a[i+1];}}
 /// <summary>
 /// Every check is counted whether it passes or not.
 /// </summary>
 void Check(bool ok,string text){checks++;if(!ok)errors.Add(text);}
 /// <summary>
 /// Exceptions, such as a null reference when a clip fails to load, become errors, so a FAIL file
 /// is still written before quitting.
 /// </summary>
 IEnumerator Start(){yield return new WaitForSecondsRealtime(2);try{Run();}catch(System.Exception e){errors.Add(e.ToString());}File.WriteAllText(output,(errors.Count==0?"PASS":"FAIL")+" Checks="+checks+"\n"+string.Join("\n",errors));Application.Quit(errors.Count==0?0:1);}
 void Run(){
  var loop=Resources.Load<AudioClip>("Audio/Beacons/CaptureTripleAlert");var victory=Resources.Load<AudioClip>("Audio/Beacons/CaptureConfirmed");
  Check(loop && victory,"Approved clips imported");
  Check(Mathf.Abs(loop.length-1.15f)<.03f,"D loop length");
  Check(Mathf.Abs(victory.length-.9f)<.03f,"D confirmation length");
  Check(loop.channels==1&&victory.channels==1,"Mono clips");
  foreach(var clip in new[]{loop,victory}){
   clip.LoadAudioData();float[] data=new float[clip.samples*clip.channels];
   Check(clip.GetData(data,0),"Decoded clip "+clip.name);float peak=0;foreach(float v in data)peak=Mathf.Max(peak,Mathf.Abs(v));
   // The peak must be above .25 and no higher than 1.
   Check(peak>.25f&&peak<=1,"Audible without clipped samples "+clip.name);
  }
  // Placed far from the origin so distance attenuation would be audible if spatial blend were left
  // at 1.
  var source=new GameObject("Beacon QA source");source.transform.position=new Vector3(19000,100,19000);
  var audio=source.AddComponent<BeaconCaptureAudio>();audio.Configure(source.transform.position);
  var sources=source.GetComponents<AudioSource>();Check(sources.Length==2,"Separate loop and completion");
  Check(sources[0].clip==loop&&sources[0].loop,"Approved loop replaces old siren");
  // Team members hear the shared alert without any attenuation.
  audio.Progress(1,false,false,true);Check(sources[0].spatialBlend==0&&sources[1].spatialBlend==0,"Team alert not attenuated by distance");
  audio.Progress(1,true,false,true);Check(!sources[0].isPlaying,"Contested pauses capture alert");
  audio.Progress(1,false,false,false);Check(sources[0].spatialBlend==1&&sources[1].spatialBlend==1,"Unrelated capture keeps local audio");
  audio.Progress(0,false,false,false);Check(!sources[0].isPlaying,"Cancelled capture stops");
  audio.Progress(1,false,false,true);audio.Progress(0,false,true,true);Check(!sources[0].isPlaying,"Completion stops loop");
  Object.Destroy(source);
 }
}
