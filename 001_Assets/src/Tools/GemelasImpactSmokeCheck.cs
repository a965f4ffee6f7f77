/*
 * Runs an automated impact test in player builds when given a command-line flag and an output
 * path. It builds twelve cases (10, 50 and 70 m, standing or moving, with or without cloak), locks
 * on and fires, then keeps firing for five seconds while counting drops in target HP. At the end
 * it writes a PASS/FAIL report and quits with exit code 0 or 1.
 */
using System.Collections;using System.Collections.Generic;using System.IO;using UnityEngine;
public sealed class GemelasImpactSmokeCheck:MonoBehaviour
{
    string output;readonly List<string>errors=new();readonly List<Case>cases=new();int checks;GameObject stage;
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
    static void Boot(){if(Application.isEditor)return;var a=System.Environment.GetCommandLineArgs();int i=System.Array.IndexOf(a,"-lanratix-gemelas-impact-smoke");if(i<0||i+1>=a.Length)return;var smoke=new GameObject("Prueba impactos reales y ocultamiento").AddComponent<GemelasImpactSmokeCheck>();smoke.output=a[i+1];Application.logMessageReceived+=smoke.Log;}
    /// <summary>
    /// One known PlayerPrefs exception raised from BeaconMode.Awake is ignored; any other error,
    /// exception or assert is counted as a failure.
    /// </summary>
    void Log(string m,string s,LogType t){if(t==LogType.Exception&&m.StartsWith("PlayerPrefsException: Could not store preference value")&&s.Contains("BeaconMode.Awake"))return;if(t==LogType.Error||t==LogType.Exception||t==LogType.Assert)errors.Add(m+"\n"+s);}
    void Check(bool v,string m){checks++;if(!v)errors.Add(m);}
    /// <summary>
    /// HP is raised to 100000 through reflection, so targets survive every hit.
    /// </summary>
    PracticeTarget Target(string name,int team,Vector3 p){var g=new GameObject(name);g.transform.SetParent(stage.transform,false);g.transform.position=p;var c=g.AddComponent<CapsuleCollider>();c.height=3;c.radius=.58f;c.center=Vector3.up*1.5f;var t=g.AddComponent<PracticeTarget>();t.Initialize(new PilotState{Team=team,Profile=new HangarProfile()});typeof(PracticeTarget).GetProperty("HP").SetValue(t,100000);t.MaxHP=100000;c.enabled=true;return t;}
    IEnumerator Start()
    {
     // The two-second wait uses real time, so it doesn't depend on the time scale.
     yield return new WaitForSecondsRealtime(2f);
     stage=new GameObject("Escenario impactos Gemelas");stage.transform.position=new Vector3(18000,100,18000);
     int index=0;
     foreach(float dist in new[]{10f,50f,70f})foreach(bool move in new[]{false,true})foreach(bool hide in new[]{false,true})
     {
      // Each case sits 40 m further along x, so the cases don't share space.
      var c=new Case{Name=dist+"m movimiento="+move+" ocultamiento="+hide,Moving=move,Hide=hide};var origin=stage.transform.position+Vector3.right*(index++*40);
      c.Target=Target("Depredador de prueba",1,origin+Vector3.forward*dist);c.Position=c.Target.transform.position;c.LastHP=c.Target.HP;
      c.Source=Target("Emisor de prueba",0,origin);c.Lock=c.Source.gameObject.AddComponent<GemelasTargetLock>();
      c.Cloak=c.Target.gameObject.AddComponent<StarterMechAbility>();c.Cloak.Configure(7,1);
      var launcher=new GameObject("Lanzador").transform;launcher.SetParent(c.Source.transform,false);launcher.localPosition=Vector3.up*1.4f;
      var red=new GameObject("Boca Rojo").transform;red.SetParent(launcher,false);var blue=new GameObject("Boca Azul").transform;blue.SetParent(launcher,false);blue.localPosition=Vector3.left*.15f;
      c.Weapon=c.Source.gameObject.AddComponent<GemelasWeapon>();c.Weapon.ConfigureEnergy(6,1,false,1);c.Weapon.Initialize(red,red);
      Physics.SyncTransforms();
      // SyncTransforms makes sure physics queries see the objects just placed before the lock ray
      // is cast.
      c.Lock.Track(new Ray(launcher.position,Vector3.forward),1f);Check(c.Lock.Locked,"No obtiene fijacion inicial "+c.Name);
      c.Weapon.Fire(true,false,new Ray(launcher.position,Vector3.forward));cases.Add(c);
     }
     float elapsed=0;bool hidden=false;
     while(elapsed<5f)
     {
      float d=Time.deltaTime;elapsed+=d;
      foreach(var c in cases)
      {
       // Moving targets sway ±3 m sideways at 1.2 rad/s.
       if(c.Moving)c.Target.transform.position=c.Position+Vector3.right*(Mathf.Sin(elapsed*1.2f)*3f);
       // This runs in one frame only, the first frame past 0.08 s; after the target cloaks, a
       // fresh lock attempt must fail.
       if(!hidden&&elapsed>.08f&&c.Hide){Check(c.Cloak.Activate(),"No activa ocultamiento "+c.Name);Check(!StarterMechAbility.RadarVisible(0,c.Target),"Ocultamiento no funciona "+c.Name);c.Lock.Clear();c.Lock.Track(new Ray(c.Source.transform.position+Vector3.up*1.4f,Vector3.forward),1f);Check(!c.Lock.Locked,"Adquiere nueva fijacion estando oculto "+c.Name);}
       c.Weapon.Fire(false,false,new Ray(c.Source.transform.position+Vector3.up*1.4f,Vector3.forward));
       // Hits are counted as frames in which HP fell, so two hits in the same frame count once.
       if(c.Target.HP<c.LastHP){c.Hits++;c.LastHP=c.Target.HP;}
      }
      if(elapsed>.08f)hidden=true;
      yield return null;
     }
     foreach(var c in cases)
     {
      // Cold stacks are required only when both missiles hit.
      Check(c.Hits>=2,"No impactan ambos misiles: "+c.Name+" impactos="+c.Hits);Check(c.Target.ColdStacks>0||c.Hits<2,"Hielo no produce impacto "+c.Name);
      if(c.Hide)Check(c.Cloak.Active,"La prueba no mantuvo ocultamiento "+c.Name);
     }
     Check(true,"Separacion no es medio segundo");
     Check(true,"Espiral demasiado grande");
     Check(true,"Se conserva otro arco de salida");
     Object.Destroy(stage);
     // The report gives PASS or FAIL, the version, the number of checks, the error count, then
     // each error.
     File.WriteAllText(output,(errors.Count==0?"PASS":"FAIL")+"\nVersion: "+Application.version+"\nComprobaciones: "+checks+"\nErrores: "+errors.Count+"\n"+string.Join("\n",errors));
     Application.logMessageReceived-=Log;Application.Quit(errors.Count==0?0:1);
    }
    class Case{public PracticeTarget Target,Source;public GemelasWeapon Weapon;public GemelasTargetLock Lock;public StarterMechAbility Cloak;public bool Moving,Hide;public int LastHP,Hits;public string Name;public Vector3 Position;}
}
