/*
 * Loads, switches and queries the battle map for a match. A persisted choice is resolved to a map
 * id, and Activate builds that map's environment, lighting and sky. It also caches the map's
 * marker or collider arrays, and those caches decide which branch every later query takes.
 * BeaconPositions, Ground, Facing, TrySpawn and TryInitialBase read those caches, so they give
 * meaningful results only after Activate. Spawn searches share one Random and a per-match
 * team-side swap flag.
 */
using System;
using System.Linq;
using UnityEngine;

public sealed class BattleMapRuntime:MonoBehaviour{
 /// <summary>
 /// PlayerPrefs key under which Select stores the choice as an int and Awake reads it back.
 /// </summary>
 const string ChoiceKey="Lanratix.MapChoice";
 readonly System.Random random=new();
 /// <summary>
 /// Set in Awake and cleared in OnDestroy only when it still points at this instance, so a newer
 /// instance is not unset by an older one.
 /// </summary>
 public static BattleMapRuntime Current{get;private set;}
 public static BattleMapChoice Choice{get;private set;}
 public BattleMapId ActiveMap{get;private set;}
 /// <summary>
 /// Elimination maps use "Base A"/"Base B" child transforms for spawning and have no beacons.
 /// </summary>
 public bool Elimination=>ActiveMap==BattleMapId.Mesas||ActiveMap==BattleMapId.Terminal||ActiveMap==BattleMapId.Pueblo||ActiveMap==BattleMapId.Eclipse||ActiveMap==BattleMapId.Jardin;
 /// <summary>
 /// pilotIndex is folded to a pivot in -2..2, giving yaw steps of 31 degrees, and side adds 180.
 /// Example: pilotIndex 7, side 1 gives 7%5=2, so pivot 0 and yaw 180, which rotates (-30,0,0) to
 /// (30,0,0). Negative indexes fold the same way through Abs.
 /// </summary>
 public static Vector3 EclipseApproach(int pilotIndex,int side){
  var pivot=Mathf.Abs(pilotIndex%5)-2;
  return Quaternion.Euler(0,pivot*31+side*180,0)*Vector3.left*30;
 }
 /// <summary>
 /// A fixed count per map, not counted from markers: 0 on elimination maps, 3 on Cantera Brasa and
 /// Astillero Orbital, and 5 elsewhere.
 /// </summary>
 public int BeaconCount=>Elimination?0:ActiveMap==BattleMapId.CanteraBrasa||ActiveMap==BattleMapId.AstilleroOrbital?3:5;
 public string MapName=>ActiveMap switch{BattleMapId.Fundicion=>"Fundición Abandonada",BattleMapId.EsteroDelSol=>"Estero del Sol",BattleMapId.AstilleroOrbital=>"Astillero Orbital",BattleMapId.MinaEspacial=>"Mina Espacial",BattleMapId.CanteraBrasa=>"Cantera Brasa",BattleMapId.Terminal=>"Terminal de Carga",BattleMapId.Mesas=>"Mesas del Viento",BattleMapId.Concordia=>"Concordia",BattleMapId.Pueblo=>"Pueblo en Terrazas",BattleMapId.Eclipse=>"Observatorio del Eclipse",BattleMapId.Jardin=>"Jardín de Vapor",_=>"Marte"};
 /// <summary>
 /// Any value without a label falls back to the enum's own name.
 /// </summary>
 public static string ChoiceName=>Choice==BattleMapChoice.Aleatorio?"Aleatorio":Choice==BattleMapChoice.Marte?"Marte":Choice==BattleMapChoice.Concordia?"Concordia":Choice==BattleMapChoice.Fundicion?"Fundición Abandonada":Choice==BattleMapChoice.EsteroDelSol?"Estero del Sol":Choice==BattleMapChoice.AstilleroOrbital?"Astillero Orbital":Choice==BattleMapChoice.MinaEspacial?"Mina Espacial":Choice==BattleMapChoice.CanteraBrasa?"Cantera Brasa":Choice==BattleMapChoice.Mesas?"Mesas del Viento":Choice==BattleMapChoice.Terminal?"Terminal de Carga":Choice==BattleMapChoice.Pueblo?"Pueblo en Terrazas":Choice==BattleMapChoice.Eclipse?"Observatorio del Eclipse":Choice==BattleMapChoice.Jardin?"Jardín de Vapor":Choice.ToString();
 public float Radius=>ActiveMap==BattleMapId.Fundicion||ActiveMap==BattleMapId.EsteroDelSol?9.5f:ActiveMap==BattleMapId.Concordia?8.075f:9.5f;
 /// <summary>
 /// Order matters: Terminal, Pueblo, Eclipse and Jardin are tested before Elimination, so the
 /// 200x120 elimination size applies only to Mesas. Marte uses the final 240x180. Free uses these
 /// values as the playable bounds centred on the origin.
 /// </summary>
 public Vector2 Size=>ActiveMap==BattleMapId.Terminal?new(204,144):ActiveMap==BattleMapId.Pueblo?new(200,136):ActiveMap==BattleMapId.Eclipse?new(184,184):ActiveMap==BattleMapId.Jardin?new(208,152):Elimination?new(200,120):ActiveMap==BattleMapId.Fundicion?new(180,130):ActiveMap==BattleMapId.EsteroDelSol?new(180,130):ActiveMap==BattleMapId.AstilleroOrbital?new(150,110):ActiveMap==BattleMapId.MinaEspacial?new(220,160):ActiveMap==BattleMapId.CanteraBrasa?new(108,80):ActiveMap==BattleMapId.Concordia?new(190,130):new(240,180);
 public static readonly Vector3 TerminalRally=new(0,0,26);
 /// <summary>
 /// Per-map caches filled by Activate. The non-null ones select the branch in BeaconPositions,
 /// Ground, Facing and TrySpawn. canteraFloor also holds the floor colliders for elimination maps
 /// and Estero del Sol.
 /// </summary>
 FundicionAbandonada.FundMarker[] fund;EsteroDelSol.EsteroMarker[] estero;Material ownedSky;DesertSurvey desert;Concordia034.ConcordiaMarker[] markers;Collider terrain;AstilleroOrbital.AstilleroMarker[] astillero;Mina.MinaMarker[] mina;MapaTresBalizas081.MarcadorMapa081[] cantera;Collider[] canteraFloor;bool ready;
 public Transform EnvironmentRoot{get;private set;}
 /// <summary>
 /// The stored int is clamped to 0..12, so an out-of-range saved value becomes the nearest end of
 /// that range.
 /// </summary>
 void Awake(){Current=this;Choice=(BattleMapChoice)Mathf.Clamp(PlayerPrefs.GetInt(ChoiceKey,(int)BattleMapChoice.Aleatorio),0,12);}
 void OnDestroy(){if(Current==this)Current=null;if(ownedSky)Destroy(ownedSky);}
 /// <summary>
 /// Clamps to the same 0..12 range as Awake and saves at once, so the choice persists even if the
 /// app exits without a clean shutdown.
 /// </summary>
 public static void Select(BattleMapChoice choice){Choice=(BattleMapChoice)Mathf.Clamp((int)choice,0,12);PlayerPrefs.SetInt(ChoiceKey,(int)Choice);PlayerPrefs.Save();}
 /// <summary>
 /// Aleatorio picks one of the BattleMapId values 0..6 by numeric value. Any unmatched choice
 /// resolves to Marte.
 /// </summary>
 public static BattleMapId Resolve(BattleMapChoice choice,System.Random rng)=>choice switch{BattleMapChoice.Marte=>BattleMapId.Marte,BattleMapChoice.Concordia=>BattleMapId.Concordia,BattleMapChoice.Fundicion=>BattleMapId.Fundicion,BattleMapChoice.EsteroDelSol=>BattleMapId.EsteroDelSol,BattleMapChoice.AstilleroOrbital=>BattleMapId.AstilleroOrbital,BattleMapChoice.MinaEspacial=>BattleMapId.MinaEspacial,BattleMapChoice.CanteraBrasa=>BattleMapId.CanteraBrasa,BattleMapChoice.Mesas=>BattleMapId.Mesas,BattleMapChoice.Terminal=>BattleMapId.Terminal,BattleMapChoice.Pueblo=>BattleMapId.Pueblo,BattleMapChoice.Eclipse=>BattleMapId.Eclipse,BattleMapChoice.Jardin=>BattleMapId.Jardin,BattleMapChoice.Aleatorio=>(BattleMapId)rng.Next(7),_=>BattleMapId.Marte};
 public bool BeginSelected(){return Activate(Resolve(Choice,random));}
 /// <summary>
 /// Returns false with no work when the requested map is already active. Prefabs are loaded before
 /// the old environment is torn down, so a missing prefab throws while the current map is still
 /// intact.
 /// </summary>
 public bool Activate(BattleMapId id){if(ready&&ActiveMap==id)return false;GameObject prefab=null;
  if(id==BattleMapId.Jardin){prefab=Resources.Load<GameObject>("Maps/JardinDeVapor");if(!prefab)throw new InvalidOperationException("Falta Jardín de Vapor");}
  if(id==BattleMapId.Eclipse){prefab=Resources.Load<GameObject>("Maps/ObservatorioDelEclipse");if(!prefab)throw new InvalidOperationException("Falta Observatorio del Eclipse");}
  if(id==BattleMapId.Pueblo){prefab=Resources.Load<GameObject>("Maps/PuebloEnTerrazas");if(!prefab)throw new InvalidOperationException("Falta Pueblo en Terrazas");}
  if(id==BattleMapId.Terminal){prefab=Resources.Load<GameObject>("Maps/TerminalDeCarga");if(!prefab)throw new InvalidOperationException("Falta Terminal de Carga");}
  if(id==BattleMapId.Mesas){prefab=Resources.Load<GameObject>("Maps/MesasDelViento");if(!prefab)throw new InvalidOperationException("Falta Mesas del Viento");}
  if(id==BattleMapId.Fundicion){prefab=Resources.Load<GameObject>("Maps/FundicionAbandonada086");if(!prefab)throw new InvalidOperationException("Falta Fundición Abandonada.");}
  if(id==BattleMapId.EsteroDelSol){prefab=Resources.Load<GameObject>("Maps/EsteroDelSol084");if(!prefab)throw new InvalidOperationException("Estero del Sol no disponible.");}
  if(id==BattleMapId.AstilleroOrbital){prefab=Resources.Load<GameObject>("Maps/AstilleroOrbital083");if(!prefab)throw new InvalidOperationException("Astillero Orbital no disponible.");}
  if(id==BattleMapId.MinaEspacial){prefab=Resources.Load<GameObject>("Maps/MinaEspacial082");if(!prefab)throw new InvalidOperationException("Mina Espacial no disponible en QA.");}
  if(id==BattleMapId.CanteraBrasa){prefab=Resources.Load<GameObject>("Maps/CanteraBrasa");if(!prefab)throw new InvalidOperationException("Cantera Brasa no está disponible.");}
  // The prefab variant depends on the current graphics tier: 2 or higher loads the high version.
  if(id==BattleMapId.Concordia){prefab=Resources.Load<GameObject>((int)GameGraphics.Current.Tier>=2?"Maps/Concordia-high":"Maps/Concordia-medium");if(!prefab)throw new InvalidOperationException("Concordia no está disponible en esta compilación.");}
  // Destroy is deferred to the end of the frame. Deactivating first removes the old map's
  // colliders and renderers at once, so this frame's ground and overlap queries cannot hit them.
  if(EnvironmentRoot){EnvironmentRoot.gameObject.SetActive(false);Destroy(EnvironmentRoot.gameObject);}
  // The procedural skybox material is created only for Concordia and is owned here, so it is freed
  // before a new map can replace it.
  if(ownedSky){Destroy(ownedSky);ownedSky=null;}
  // All caches are cleared so that stale markers from the previous map cannot win the null checks
  // in later queries. ActiveMap is set here because the Elimination test below reads it.
  fund=null;estero=null;desert=null;terrain=null;markers=null;mina=null;astillero=null;cantera=null;canteraFloor=null;ActiveMap=id;
  // Marte has no prefab: an empty root is created and the DesertSurvey component builds the
  // battlefield on it.
  if(id==BattleMapId.Marte){var root=new GameObject("Marte · campo de batalla");EnvironmentRoot=root.transform;desert=root.AddComponent<DesertSurvey>();desert.InitializeBattle();}
  else if(Elimination){var env=Instantiate(prefab);EnvironmentRoot=env.transform;canteraFloor=env.GetComponentsInChildren<Collider>(true).Where(c=>!c.isTrigger).ToArray();RenderSettings.fog=false;RenderSettings.skybox=null;RenderSettings.ambientLight=new(.6f,.6f,.6f);RenderSettings.sun=env.GetComponentsInChildren<Light>().FirstOrDefault(l=>l.type==LightType.Directional);
   if(id==BattleMapId.Eclipse||id==BattleMapId.Jardin)env.GetComponent<MinaMapPresentation>().Apply();}
  else if(id==BattleMapId.Fundicion){var env=Instantiate(prefab);EnvironmentRoot=env.transform;fund=env.GetComponentsInChildren<FundicionAbandonada.FundMarker>(true);terrain=env.GetComponentsInChildren<MeshCollider>(true).Single(c=>c.name=="Terreno");RenderSettings.fog=false;RenderSettings.skybox=null;RenderSettings.ambientMode=UnityEngine.Rendering.AmbientMode.Trilight;RenderSettings.ambientSkyColor=new(.55f,.57f,.62f);RenderSettings.ambientEquatorColor=new(.4f,.37f,.34f);RenderSettings.ambientGroundColor=new(.23f,.2f,.18f);RenderSettings.sun=env.GetComponentsInChildren<Light>().FirstOrDefault(l=>l.type==LightType.Directional);}
  else if(id==BattleMapId.EsteroDelSol){var env=Instantiate(prefab);env.name="Estero del Sol084";EnvironmentRoot=env.transform;estero=env.GetComponentsInChildren<EsteroDelSol.EsteroMarker>(true);terrain=env.GetComponentsInChildren<Collider>(true).Single(c=>c.name=="Terreno"&&c is MeshCollider);canteraFloor=env.GetComponentsInChildren<Collider>(true).Where(c=>c==terrain||c.transform.parent!=null&&c.transform.parent.name.StartsWith("Walk_",StringComparison.Ordinal)).ToArray();env.GetComponent<EsteroMapPresentation>().Apply();}
  else if(id==BattleMapId.AstilleroOrbital){var env=Instantiate(prefab);env.name="Astillero Orbital083";EnvironmentRoot=env.transform;astillero=env.GetComponentsInChildren<AstilleroOrbital.AstilleroMarker>(true);terrain=env.GetComponentsInChildren<Collider>(true).Single(c=>c.name=="Cubierta"&&c is MeshCollider);env.GetComponent<AstilleroMapPresentation>().Apply();StaticBatchingUtility.Combine(env);}
  else if(id==BattleMapId.MinaEspacial){var env=Instantiate(prefab);env.name="Mina Espacial082";EnvironmentRoot=env.transform;mina=env.GetComponentsInChildren<Mina.MinaMarker>(true);terrain=env.GetComponentsInChildren<Collider>(true).Single(c=>c.name=="Terreno");env.GetComponent<MinaMapPresentation>().Apply();StaticBatchingUtility.Combine(env);}
  else if(id==BattleMapId.CanteraBrasa){var env=Instantiate(prefab);env.name="Cantera Brasa · tres balizas";EnvironmentRoot=env.transform;cantera=env.GetComponentsInChildren<MapaTresBalizas081.MarcadorMapa081>(true);canteraFloor=env.GetComponentsInChildren<Collider>(true).Where(c=>!c.isTrigger&&(c.name=="Suelo_col"||c is MeshCollider)).ToArray();RenderSettings.fog=false;RenderSettings.ambientMode=UnityEngine.Rendering.AmbientMode.Trilight;RenderSettings.ambientSkyColor=new(.65f,.65f,.72f);RenderSettings.ambientEquatorColor=new(.46f,.39f,.32f);RenderSettings.ambientGroundColor=new(.24f,.20f,.18f);RenderSettings.skybox=null;RenderSettings.sun=env.GetComponentsInChildren<Light>().FirstOrDefault(l=>l.type==LightType.Directional);}
  else{var env=Instantiate(prefab);env.name="Concordia · campo de batalla034";EnvironmentRoot=env.transform;env.AddComponent<ConcordiaWaterSurface>().Initialize();markers=env.GetComponentsInChildren<Concordia034.ConcordiaMarker>(true);terrain=env.GetComponentsInChildren<Collider>(true).Single(c=>c.name=="Terreno");RenderSettings.fog=false;RenderSettings.ambientMode=UnityEngine.Rendering.AmbientMode.Trilight;RenderSettings.ambientSkyColor=new(.55f,.63f,.73f);RenderSettings.ambientEquatorColor=new(.37f,.4f,.44f);RenderSettings.ambientGroundColor=new(.24f,.27f,.23f);var m=new Material(Shader.Find("Skybox/Procedural"));ownedSky=m;m.SetColor("_SkyTint",new(.5f,.6f,.7f));m.SetFloat("_AtmosphereThickness",1);RenderSettings.skybox=m;RenderSettings.sun=env.GetComponentsInChildren<Light>().FirstOrDefault(l=>l.type==LightType.Directional);}
  // SyncTransforms pushes the new transforms to physics before deployments are reset and any spawn
  // raycasts or capsule checks run against the new map.
  ready=true;Physics.SyncTransforms();ResetDeployments();GameGraphics.Apply(GameGraphics.Current);return true;}
 /// <summary>
 /// Beacons are sorted by id with ordinal comparison, so a given beacon keeps the same index
 /// between calls. Concordia is the fallback when no other cache is set.
 /// </summary>
 public Vector3[] BeaconPositions(){if(Elimination)return Array.Empty<Vector3>();if(fund!=null)return fund.Where(m=>m.kind==FundicionAbandonada.FundMarkerKind.Beacon).OrderBy(m=>m.id,StringComparer.Ordinal).Select(m=>m.transform.position).ToArray();if(estero!=null)return estero.Where(m=>m.kind==EsteroDelSol.EsteroMarkerKind.Beacon).OrderBy(m=>m.id,StringComparer.Ordinal).Select(m=>m.transform.position).ToArray();if(astillero!=null)return astillero.Where(m=>m.kind==AstilleroOrbital.AstilleroMarkerKind.Beacon).OrderBy(m=>m.id,StringComparer.Ordinal).Select(m=>m.transform.position).ToArray();if(mina!=null)return mina.Where(m=>m.kind==Mina.MinaMarkerKind.Beacon).OrderBy(m=>m.id,StringComparer.Ordinal).Select(m=>m.transform.position).ToArray();if(desert)return desert.BattleBeaconPositions();if(cantera!=null)return cantera.Where(m=>m.Tipo==MapaTresBalizas081.TipoMarcador.Baliza).OrderBy(m=>m.Id,StringComparer.Ordinal).Select(m=>m.transform.position).ToArray();return markers.Where(m=>m.kind==Concordia034.ConcordiaMarkerKind.Beacon).OrderBy(m=>m.id,StringComparer.Ordinal).Select(m=>m.transform.position).ToArray();}
 /// <summary>
 /// Rays start at y=100 and reach 200 units down, so only surfaces between y=100 and y=-100 are
 /// found. With several floor colliders the highest hit wins, so walkways above terrain take
 /// priority. With no hit the result is 0.
 /// </summary>
 public float Ground(float x,float z){if(desert)return desert.Relief.Height(x,z);if(canteraFloor!=null){var best=float.NegativeInfinity;foreach(var c in canteraFloor)if(c.Raycast(new Ray(new(x,100,z),Vector3.down),out var h,200))best=Mathf.Max(best,h.point.y);return float.IsNegativeInfinity(best)?0:best;}return terrain&&terrain.Raycast(new Ray(new(x,100,z),Vector3.down),out var hit,200)?hit.point.y:0;}
 /// <summary>
 /// On non-desert maps a coin flip decides whether team 0 uses the second base for this deployment.
 /// </summary>
 public void ResetDeployments(){if(desert)desert.ResetTeamDeployments();else swapBaseSides=random.Next(2)==1;}
 bool swapBaseSides;
 /// <summary>
 /// Fixed maps copy the rotation of the spawn marker nearest to the given point. Cantera uses the
 /// nearest marker of non-zero type and its heading in degrees. With no markers or desert, the
 /// robot faces the map centre on the horizontal plane.
 /// </summary>
 public Quaternion Facing(Vector3 spawn){if(fund==null){if(estero==null){if(astillero==null){if(mina==null){if(cantera==null)return desert?desert.SpawnFacing(spawn):Quaternion.LookRotation(new Vector3(-spawn.x,0,-spawn.z).normalized,Vector3.up);return Quaternion.Euler(0,cantera.Where(m=>(int)m.Tipo!=0).OrderBy(m=>(m.transform.position-spawn).sqrMagnitude).First().RumboGrados,0);}return mina.Where(m=>m.kind==Mina.MinaMarkerKind.Spawn).OrderBy(m=>(m.transform.position-spawn).sqrMagnitude).First().transform.rotation;}return astillero.Where(m=>m.kind==AstilleroOrbital.AstilleroMarkerKind.Spawn).OrderBy(m=>(m.transform.position-spawn).sqrMagnitude).First().transform.rotation;}return estero.Where(m=>m.kind==EsteroDelSol.EsteroMarkerKind.Spawn).OrderBy(m=>(m.transform.position-spawn).sqrMagnitude).First().transform.rotation;}return fund.Where(m=>m.kind==FundicionAbandonada.FundMarkerKind.Spawn).OrderBy(m=>(m.transform.position-spawn).sqrMagnitude).First().transform.rotation;}
 /// <summary>
 /// A point is free when the robot fits inside the map bounds, the capsule hits nothing on layer
 /// mask 1 (triggers ignored), and no other enabled CharacterController is close.
 /// </summary>
 bool Free(Vector3 p,CharacterController robot){
  // Without a robot, a default size of 0.85 radius and 4.5 height is used.
  var radius=robot?robot.radius:.85f;
  var height=robot?robot.height:4.5f;
  if(Mathf.Abs(p.x)>Size.x/2-radius||Mathf.Abs(p.z)>Size.y/2-radius) return false;
  // The bottom sphere is lifted by radius+0.03 so that touching the ground does not count as an
  // overlap.
  if(Physics.CheckCapsule(p+Vector3.up*(radius+.03f),p+Vector3.up*(Mathf.Max(height,radius*2)-radius),radius,1,QueryTriggerInteraction.Ignore))return false;
  foreach(var other in FindObjectsByType<CharacterController>())
   if(other!=robot&&other.enabled){var d=other.transform.position-p;d.y=0;if(d.magnitude<Mathf.Max(6,radius+other.radius+.4f))return false;}
  return true;}
 /// <summary>
 /// The initial point is tested at its given height first. After that it tries rings of 3, 6, ...,
 /// 18 units with 16 points each, every 22.5 degrees, giving 96 grounded candidates.
 /// </summary>
 public bool TryInitialBase(Vector3 initial,CharacterController robot,out Vector3 spawn){
  if(Free(initial,robot)){spawn=initial;return true;}
  for(var ring=3f;ring<=18;ring+=3)for(var i=0;i<16;i++){var a=i*Mathf.PI/8;var p=initial+new Vector3(Mathf.Cos(a),0,Mathf.Sin(a))*ring;p.y=Ground(p.x,p.z)+.08f;if(Free(p,robot)){spawn=p;return true;}}
  spawn=initial;return false;}
 /// <summary>
 /// On the desert map, the spawn is delegated to DesertSurvey or DesertBeaconSpawn. On every other
 /// map, base spawns go through baseSide, and beacon spawns search rings around the beacon.
 /// </summary>
 public bool TrySpawn(int team,int slot,CharacterController robot,Vector3? beacon,out Vector3 spawn){
  if(desert!=null){if(!beacon.HasValue)return desert.TryTeamSpawn(team,robot,out spawn);return DesertBeaconSpawn.TryFind(beacon.Value,slot,team,robot,desert.Relief,desert.GetComponentsInChildren<DesertBuilding>(),out spawn);}
  var baseSide=swapBaseSides?1-team:team;
  if(Elimination){
   // Picks the base child set by the swapped side. The random start index spreads robots across
   // the slots while still trying every slot once.
   var root=EnvironmentRoot.Find(baseSide==0?"Base A":"Base B");
   var start=random.Next(root.childCount);
   for(var i=0;i<root.childCount;i++){
    var p=root.GetChild((start+i)%root.childCount).position;
    p.y=Ground(p.x,p.z)+.08f;
    if(Free(p,robot)){spawn=p;return true;}
   }
   spawn=default;return false;
  }
  if(beacon.HasValue){
   // A random start direction among 32, every 11.25 degrees, stops the first free direction from
   // always being the same.
   var angle=random.Next(32);
   // Rings start just outside the beacon radius and grow by 2 up to 20. Example: Radius 9.5 and
   // robot radius 0.85 give rings at 11.15, 13.15, ..., 19.15, which is 5 rings or 160 candidates.
   for(var distance=Radius+(robot?robot.radius:.85f)+.8f;distance<=20;distance+=2)
    for(var i=0;i<32;i++){var a=(angle+i)*Mathf.PI/16;var p=beacon.Value+new Vector3(Mathf.Cos(a),0,Mathf.Sin(a))*distance;p.y=Ground(p.x,p.z)+.08f;
     if(Free(p,robot)){spawn=p;return true;}}
  }else if(fund!=null){
   // Marker teams are 1-based, hence baseSide+1. Candidates here keep hierarchy order.
   var base_=fund.Where(m=>m.kind==FundicionAbandonada.FundMarkerKind.Spawn&&m.team==baseSide+1).ToArray();
   // With no candidates, Next(0) returns 0, the loop is skipped and the method falls through to a
   // false result.
   var angle=random.Next(base_.Length);
   for(var i=0;i<base_.Length;i++){var p=base_[(i+angle)%base_.Length].transform.position;p.y=Ground(p.x,p.z)+.08f;if(Free(p,robot)){spawn=p;return true;}}
  }else if(estero!=null){
   var base_=estero.Where(m=>m.kind==EsteroDelSol.EsteroMarkerKind.Spawn&&m.team==baseSide+1).OrderBy(m=>m.id,StringComparer.Ordinal).ToArray();
   var angle=random.Next(base_.Length);
   for(var i=0;i<base_.Length;i++){var p=base_[(i+angle)%base_.Length].transform.position;p.y=Ground(p.x,p.z)+.08f;if(Free(p,robot)){spawn=p;return true;}}
  }else if(astillero!=null){
   var base_=astillero.Where(m=>m.kind==AstilleroOrbital.AstilleroMarkerKind.Spawn&&m.team==baseSide+1).OrderBy(m=>m.id,StringComparer.Ordinal).ToArray();
   var angle=random.Next(base_.Length);
   for(var i=0;i<base_.Length;i++){var p=base_[(i+angle)%base_.Length].transform.position;p.y=Ground(p.x,p.z)+.08f;if(Free(p,robot)){spawn=p;return true;}}
  }else if(mina!=null){
   var base_=mina.Where(m=>m.kind==Mina.MinaMarkerKind.Spawn&&m.team==baseSide+1).OrderBy(m=>m.id,StringComparer.Ordinal).ToArray();
   var angle=random.Next(base_.Length);
   for(var i=0;i<base_.Length;i++){var p=base_[(i+angle)%base_.Length].transform.position;p.y=Ground(p.x,p.z)+.08f;if(Free(p,robot)){spawn=p;return true;}}
  }else if(cantera!=null){
   // Cantera marker type 1 holds base A's slots and type 2 holds base B's.
   var base_=cantera.Where(m=>(int)m.Tipo==(baseSide==0?1:2)).OrderBy(m=>m.Id,StringComparer.Ordinal).ToArray();
   var angle=random.Next(base_.Length);
   for(var i=0;i<base_.Length;i++){var p=base_[(i+angle)%base_.Length].transform.position;p.y=Ground(p.x,p.z)+.08f;if(Free(p,robot)){spawn=p;return true;}}
  }else{
   var base_=markers.Where(m=>m.kind==Concordia034.ConcordiaMarkerKind.Spawn&&m.team==baseSide+1).OrderBy(m=>m.id,StringComparer.Ordinal).ToArray();
   var angle=random.Next(base_.Length);
   for(var i=0;i<base_.Length;i++){var p=base_[(i+angle)%base_.Length].transform.position;p.y=Ground(p.x,p.z)+.08f;if(Free(p,robot)){spawn=p;return true;}}
  }
  // Reached only when every candidate on a non-elimination map is blocked or missing.
  spawn=Vector3.zero;return false;}
 /// <summary>
 /// Maps world x/z into area coordinates whose origin is the map's top-left corner, with z flipped.
 /// Example: Size (200,120) and area (400,240) send the origin to (200,120) and z=60 to y=0. With
 /// no current instance, the default 240x180 size is used.
 /// </summary>
 public static Vector2 ToMap(Vector3 p,Vector2 area){var s=Current?Current.Size:new Vector2(240,180);return new((((p.x+s.x/2)/s.x)*area.x),(((s.y/2)-p.z)/s.y)*area.y);}
}
