/*
 * Builds a 240 × 180 m desert map and, outside battle mode, runs a survey tool for placing typed
 * marks on it. BuildEnvironment sets the lighting and sky, generates the sand and bridge
 * materials, shapes the relief from the bundled plan, and places the buildings and their
 * decorations. It runs once, whether InitializeBattle or Start calls it first. In survey mode,
 * Start adds an inspection mech and a camera. Update then moves them, raycasts the aimed ground
 * point and adds or removes marks. Every change is snapshotted to the undo stack and saved to
 * JSON. The shared plan, signs and Relief tie the editing, drawing and persistence together.
 */
using System.IO;
using System.Collections.Generic;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;

public sealed class DesertSurvey : MonoBehaviour {
  /// <summary>
  /// The map is centred on the origin, so x runs from -120 to 120 and z from -90 to 90. A Cell of
  /// 20 gives 12 columns (A–L) and 9 rows.
  /// </summary>
  public const float Width=240, Depth=180, Cell=20;
  public DesertTeamSpawns Deployment { get; private set; }
  /// <summary>
  /// Indexed by a mark's kind. Kind 3 is treated as a beacon, Load converts kind 7 back to kind 4,
  /// and number keys 1–8 select kinds 0–7.
  /// </summary>
  public static readonly string[] Names={"Desnivel profundo","Subida","Bajada","Baliza","Zona plana","Puente (nivel de arena)","Escaleras","Duna"};
  /// <summary>
  /// Parallel to Names and indexed by the same kind, so both arrays must keep eight entries in the
  /// same order.
  /// </summary>
  static readonly Color[] Colors={new Color(1,.3f,.2f),new Color(.25f,1,.35f),new Color(1,.65f,.1f),new Color(.15f,.75f,1),Color.white,new Color(.65f,.4f,1),new Color(1,.5f,.8f),new Color(.95f,.85f,.3f)};
  public static string SavePath { get { return Path.Combine(Application.persistentDataPath,"MapaDesertico-Marcas.json"); } }
  /// <summary>
  /// The current mark set. BuildEnvironment, undo and Load replace it as a whole rather than
  /// editing it in place.
  /// </summary>
  DesertPlan plan=new DesertPlan();
  public DesertRelief Relief { get; private set; }
  Transform mech,visual;
  CharacterController mover;
  Camera view;
  GameObject grid;
  /// <summary>
  /// pitch starts at 18 and Update keeps it between 5 and 65. walk is the phase of the mech's
  /// bobbing, and fallSpeed is the mech's vertical speed.
  /// </summary>
  float yaw,pitch=18,walk,fallSpeed;
  int kind;
  DesertBuilding[] spawnBuildings;
  /// <summary>
  /// Unscaled time before which LateUpdate skips its embedded-controller check.
  /// </summary>
  float nextSpawnCheck;
  bool overview,help=true,unlocked,leaving,showMarks;
  /// <summary>
  /// The last ground point hit by the centre-screen ray. hasPoint is true only when that point lies
  /// inside the map.
  /// </summary>
  Vector3 point;
  bool hasPoint;
  /// <summary>
  /// JSON snapshots of plan taken before each change, popped by Ctrl+Z.
  /// </summary>
  readonly Stack<string> undo=new Stack<string>();
  /// <summary>
  /// Scene objects drawn for each mark, keyed by mark id, so Remove and Rebuild can find and
  /// destroy them.
  /// </summary>
  readonly Dictionary<int,GameObject> signs=new Dictionary<int,GameObject>();
  /// <summary>
  /// Textures and materials created here, registered through Own and destroyed in OnDestroy.
  /// </summary>
  readonly List<UnityEngine.Object> owned=new List<UnityEngine.Object>();
  readonly Dictionary<Color,Material> inks=new Dictionary<Color,Material>();
  string status="Marca el terreno con el botón izquierdo. Relieve según tus marcas.";
  float statusUntil;
  /// <summary>
  /// Column comes from the distance from the west edge and row from the distance from the north
  /// edge, both clamped. For (-115, 85): 5/20 floors to 0 for 'A', and 5/20 floors to row 0, giving
  /// "A1". x=120 gives 12, clamped to 11 ('L'), and z=-90 gives 9, clamped to 8 (row "9"), so the
  /// far edges stay in the last cell.
  /// </summary>
  public static string GridAt(float x,float z){char c=(char)('A'+Mathf.Clamp(Mathf.FloorToInt((x+Width/2)/Cell),0,11));int r=Mathf.Clamp(Mathf.FloorToInt((Depth/2f-z)/Cell),0,8);return c+(r+1).ToString();}
  /// <summary>
  /// The bounds are inclusive, so points exactly on the border count as inside.
  /// </summary>
  public static bool Inside(float x,float z){return Mathf.Abs(x)<=Width/2&&Mathf.Abs(z)<=Depth/2;}
  /// <summary>
  /// Rejects a plan with the wrong schema or size, more than 1000 marks, a null mark, an id below
  /// 1, a repeated id (HashSet.Add returns false), a kind outside Names, or a NaN or out-of-bounds
  /// coordinate. A null plan is rejected as well.
  /// </summary>
  public static bool Valid(DesertPlan p){if(p==null||p.schema!=1||p.width!=Width||p.depth!=Depth||p.marks==null||p.marks.Count>1000)return false;var ids=new HashSet<int>();foreach(var m in p.marks){if(m==null||m.id<1||!ids.Add(m.id)||m.kind<0||m.kind>=Names.Length||float.IsNaN(m.x)||float.IsNaN(m.z)||!Inside(m.x,m.z))return false;}return true;}
  /// <summary>
  /// Every plan read from JSON passes through here, so the relief, undo and Load only ever see
  /// plans that pass Valid.
  /// </summary>
  public static DesertPlan Decode(string json){var p=JsonUtility.FromJson<DesertPlan>(json);if(!Valid(p))throw new InvalidDataException("El archivo no corresponde a este mapa o contiene marcas inválidas.");return p;}
  public bool BattleOnly { get; private set; }

  /// <summary>
  /// BattleOnly must be set before BuildEnvironment so the beacons and grid are skipped. If this
  /// runs before Start, Start then returns without creating the mech or camera.
  /// </summary>
  public void InitializeBattle(){
    BattleOnly=true;
    BuildEnvironment();
  }

  /// <summary>
  /// Positions of the kind-3 marks in plan order, raised to the relief height. This is the same
  /// order BuildBeacons uses to assign the letters A, B, C and so on.
  /// </summary>
  public Vector3[] BattleBeaconPositions(){
    List<Vector3> beacons=new List<Vector3>();
    foreach(DesertMark m in plan.marks)
      if(m.kind==3) beacons.Add(new Vector3(m.x,Relief.Height(m.x,m.z),m.z));
    return beacons.ToArray();
  }

  public Quaternion SpawnFacing(Vector3 spawn){return DesertSpawnFacing.Rotation(spawn);}
  bool environmentReady;
  /// <summary>
  /// The environmentReady guard is set before any work, so a second call from Start or
  /// InitializeBattle returns at once.
  /// </summary>
  void BuildEnvironment(){
    if(environmentReady) return;
    environmentReady=true;
    RenderSettings.fog=false;RenderSettings.ambientMode=UnityEngine.Rendering.AmbientMode.Trilight;RenderSettings.ambientSkyColor=new Color(.35f,.40f,.46f);RenderSettings.ambientEquatorColor=new Color(.30f,.28f,.24f);RenderSettings.ambientGroundColor=new Color(.34f,.26f,.17f);
    var sun=new GameObject("Sol - referencia 11 AM").AddComponent<Light>();sun.transform.SetParent(transform,false);sun.type=LightType.Directional;sun.color=new Color(1,.96f,.85f);sun.intensity=1.0f;sun.shadows=LightShadows.Soft;sun.shadowBias=.03f;sun.transform.rotation=Quaternion.Euler(62,-110,0);RenderSettings.sun=sun;
    var sky=Own(new Material(Shader.Find("Skybox/Procedural")));sky.SetColor("_SkyTint",new Color(.5f,.5f,.5f));sky.SetFloat("_AtmosphereThickness",.85f);sky.SetFloat("_SunSize",.035f);RenderSettings.skybox=sky;
    var bundled=Resources.Load<TextAsset>("DesertSurveyPlan");
    // If the resource is missing, the relief is built from a new empty DesertPlan. An invalid
    // bundled plan throws from Decode and stops the build at this point.
    var approved=bundled!=null?Decode(bundled.text):new DesertPlan();
    Relief=new DesertRelief(approved);
    var go=new GameObject("Arena con relieve 240 x 180 metros");go.transform.SetParent(transform,false);var filter=go.AddComponent<MeshFilter>();var mesh=go.AddComponent<MeshRenderer>();mesh.sharedMaterial=Sand();
    // The collider is registered with Relief before it has a mesh. The mesh is assigned once all
    // height passes are done.
    var collider=go.AddComponent<MeshCollider>();Relief.Surfaces.Add(collider);
    Material bridgeStone=BridgeStone();
    Relief.BuildCrossings(transform,bridgeStone);
    Relief.ApplyAdditionalDepths();
    Relief.ApplyLevelFloor();Relief.ApplyBridgeDrop();Relief.ApplyBridgeSupportDune();
    Relief.ApplyNoClimbDepths();Relief.ApplyNorthDune();
    Vector2[] buriedRoof={new Vector2(-72.2f,32.9f),new Vector2(-73.5f,55.3f),new Vector2(-81.3f,54.4f),new Vector2(-78.9f,35.1f)};
    // The roof height is sampled at one corner before the ground under the roof is cleared.
    // Building 18 later reuses this value for its base.
    float buriedHeight=Relief.Height(-73.5f,55.3f);
    Relief.ClearGroundUnderBuriedRoof(buriedRoof,buriedHeight);
    // The same mesh drives both rendering and collision. SyncTransforms lets physics queries made
    // in this frame see the new collider.
    filter.sharedMesh=Relief.BuildMesh();collider.sharedMesh=Relief.Mesh;Physics.SyncTransforms();
    DesertBuilding.Create(transform,Relief,null,"Edificio 01 - tres pisos - marcas 168, 172, 173, 174",true,null,11.15f);
    DesertBuilding.Create(transform,Relief,new[]{new Vector2(67.1f,15.8f),new Vector2(94.4f,13.3f),new Vector2(94.8f,41.3f),new Vector2(81.5f,41.8f),new Vector2(81.8f,30.1f),new Vector2(66.4f,29.9f)},"Edificio 02 - planta L - marcas 179 a 184",true,null,11.15f);
    DesertBuilding.Create(transform,Relief,new[]{new Vector2(27.9f,8.7f),new Vector2(50.1f,10.8f),new Vector2(50.2f,23.5f),new Vector2(35.2f,24.9f)},"Edificio recuperado - marcas 188, 181, 185, 186",false,null,11.15f);
    DesertBuilding.Create(transform,Relief,new[]{new Vector2(50.5f,-50.3f),new Vector2(51.4f,-61.1f),new Vector2(78.0f,-61.4f),new Vector2(78.7f,-51.6f)},"Edificio 04 - tres pisos - marcas 161 a 164",false,null,11.15f);
    DesertBuilding.Create(transform,Relief,new[]{new Vector2(10.9f,-89.9f),new Vector2(13.0f,-71.0f),new Vector2(.2f,-69.6f),new Vector2(1.5f,-31.2f),new Vector2(1.3f,-18.8f),new Vector2(-7.4f,-10.8f),new Vector2(-13.3f,-20.3f),new Vector2(-22.2f,-31.6f),new Vector2(-20.7f,-51.2f),new Vector2(-21.2f,-87.4f)},"Edificio 05 - tres pisos - contorno marcas 161 a 176",false,null,11.15f);
    DesertBuilding.Create(transform,Relief,new[]{new Vector2(-21.8f,-71.0f),new Vector2(-103.7f,-72.2f),new Vector2(-101.2f,7.5f),new Vector2(-118.2f,9.5f),new Vector2(-119.3f,-89.4f),new Vector2(-19.7f,-90.0f)},"Edificio 06 - tres pisos - marcas 161, 162, 163, 164, 167, 166",false,null,11.15f);
    DesertBuilding.Create(transform,Relief,new[]{new Vector2(-119.7f,9.1f),new Vector2(-107.9f,9.9f),new Vector2(-108.5f,78.2f),new Vector2(80.1f,77.5f),new Vector2(80.6f,89.8f),new Vector2(-119.4f,89.9f)},"Edificio 07 - tres pisos - marcas 168, 175, 174, 177, 176, 169",false,null,11.15f);
    DesertBuilding.Create(transform,Relief,new[]{new Vector2(112.4f,78.3f),new Vector2(112.8f,50.3f),new Vector2(115.0f,9.9f),new Vector2(115.2f,-51.3f),new Vector2(115.1f,-70.0f),new Vector2(100.2f,-70.3f),new Vector2(100.1f,-89.7f),new Vector2(119.6f,-89.9f),new Vector2(119.9f,-70.1f),new Vector2(119.8f,-50.9f),new Vector2(119.6f,10.4f),new Vector2(119.9f,89.5f),new Vector2(80.8f,90.0f),new Vector2(80.5f,77.5f)},"Edificio 08 - tres pisos - marcas nuevas 170 a 191",false,new Vector2(100f,84f),11.15f);
    DesertBuilding.Create(transform,Relief,new[]{new Vector2(10.9f,-89.7f),new Vector2(99.9f,-89.9f),new Vector2(99.8f,-82.3f),new Vector2(12.0f,-82.5f)},"Edificio 09 - tres pisos - marcas 192, 193, 196, 195",false,null,11.15f);
    DesertBuilding.Create(transform,Relief,new[]{new Vector2(17.5f,-25.6f),new Vector2(17.3f,-46.0f),new Vector2(32.4f,-45.8f),new Vector2(33.4f,-38.9f),new Vector2(49.0f,-39.5f),new Vector2(49.1f,-26.4f)},"Edificio 10 - cinco metros - musgo morado",false,null,5f,true);
    // The average terrain height under the first two outline corners, minus 5, which matches this
    // building's 5f height argument.
    float baseElevevation=(Relief.Height(57.1f,-31.1f)+Relief.Height(57.3f,-37.4f))*.5f-5f;
    DesertBuilding.Create(transform,Relief,new[]{new Vector2(57.1f,-31.1f),new Vector2(57.3f,-37.4f),new Vector2(91.6f,-36.4f),new Vector2(89.3f,-26.8f),new Vector2(80.0f,-19.6f),new Vector2(60.1f,-19.3f)},"Edificio 11 - cinco metros - base comun marcas 219 y 220",false,null,5f,true,baseElevevation);
    DesertBuilding.Create(transform,Relief,new[]{new Vector2(-26.3f,-8.1f),new Vector2(-50.6f,8.8f),new Vector2(-63.5f,-4.6f),new Vector2(-39.2f,-26.7f)},
      "Edificio 12 - cinco metros - musgo morado - marcas 222 a 225",
      false,null,5f,true);
    DesertBuilding.Create(transform,Relief,new[]{new Vector2(-60.2f,-60.4f),new Vector2(-70.0f,-60.5f),new Vector2(-71.1f,-71.7f),new Vector2(-60.2f,-71.6f)},"Edificio 13 - tres pisos - marcas 222 a 225",false,null,11.15f);
    DesertBuilding.Create(transform,Relief,new[]{new Vector2(-89.1f,5.6f),new Vector2(-89.6f,-3.4f),new Vector2(-78.3f,-4.0f),new Vector2(-77.8f,5.3f)},"Edificio 14 - tres pisos - marcas 226 a 229",false,null,11.15f);
    DesertBuilding.Create(transform,Relief,new[]{new Vector2(-65.2f,-39.1f),new Vector2(-82.8f,-39.4f),new Vector2(-83.1f,-46.6f),new Vector2(-66.1f,-46.8f)},"Edificio 15 - tres pisos - marcas 222 a 225",false,null,11.15f);
    DesertBuilding.Create(transform,Relief,new[]{new Vector2(-90.1f,-24.1f),new Vector2(-68.8f,-26.0f),new Vector2(-67.5f,-18.5f),new Vector2(-89.3f,-15.8f)},"Edificio 16 - tres pisos - ampliado marcas 229,233,236,237",false,null,11.15f);
    DesertBuilding.Create(transform,Relief,new[]{new Vector2(-34.9f,29.3f),new Vector2(-28.3f,39.7f),new Vector2(-50.5f,49.3f),new Vector2(-56.5f,36.1f)},"Edificio 17 - cinco metros - musgo morado - marcas 222,225,226,227",false,null,5f,true);
    // Five metres below the sampled roof height, matching the 5f height passed for the buried
    // building.
    float buriedBase=buriedHeight-5f;
    DesertBuilding.Create(transform,Relief,buriedRoof,"Edificio 18 - enterrado - azotea referencia plana 225",false,null,5f,true,buriedBase);
    DesertBuilding.Create(transform,Relief,new[]{new Vector2(-8.8f,58.1f),new Vector2(18.7f,53.8f),new Vector2(21.9f,63.1f),new Vector2(-7.3f,68.0f)},"Edificio 19 - tres pisos - marcas 223 a 226",false,null,11.15f);
    DesertBuilding.Create(transform,Relief,new[]{new Vector2(66.0f,65.4f),new Vector2(65.8f,56.4f),new Vector2(87.7f,56.0f),new Vector2(88.5f,66.2f)},"Edificio 20 - tres pisos - marcas 227 a 230",false,null,11.15f);
    DesertBuilding.Create(transform,Relief,new[]{new Vector2(37.2f,77.7f),new Vector2(36.5f,61.3f),new Vector2(50.3f,61.4f),new Vector2(50.9f,77.4f)},"Edificio 21 - tres pisos - marcas 226 a 229",false,null,11.15f);
    DesertBuilding.Create(transform,Relief,new[]{new Vector2(100.1f,61.0f),new Vector2(112.64714f,61.0f),new Vector2(112.41143f,77.5f),new Vector2(100.2f,77.5f)},"Edificio 22 - tres pisos - marcas 224 y 225 hasta borde este",false,null,11.15f);
    // The indices rely on the order GetComponentsInChildren returns the buildings. Adding or
    // reordering the Create calls above changes which building each detail is attached to. index+1
    // is passed as the station number.
    foreach(int index in new[]{3,14,15,19})
        DesertFacadeDetails.CreateStation(GetComponentsInChildren<DesertBuilding>()[index],index+1);
    DesertFacadeDetails.CreateCargo(GetComponentsInChildren<DesertBuilding>()[8]);
    DesertFacadeDetails.CreateCargoL(GetComponentsInChildren<DesertBuilding>()[5]);
    DesertAiMural.Create(GetComponentsInChildren<DesertBuilding>()[4]);
    DesertAiMural.CreatePresent(GetComponentsInChildren<DesertBuilding>()[4]);
    DesertAiMural.CreateFuture(GetComponentsInChildren<DesertBuilding>()[6]);
    DesertAiMural.CreateExpression(GetComponentsInChildren<DesertBuilding>()[6]);
    DesertAiMural.CreateMarsExpedition(GetComponentsInChildren<DesertBuilding>()[7]);
    DesertBlastWear.Create(GetComponentsInChildren<DesertBuilding>()[4]);
    DesertBlastWear.CreateAdditional(GetComponentsInChildren<DesertBuilding>()[0],GetComponentsInChildren<DesertBuilding>()[2]);
    if(!BattleOnly) BuildBeacons(approved);
    // The bundled plan becomes the working plan. In survey mode, Start's Load may then replace it
    // with the saved file.
    plan=approved;
    if(!BattleOnly){BuildGrid();}
    Physics.SyncTransforms();
    // Cached only after every building exists. Spawn searches and LateUpdate read this array.
    spawnBuildings=GetComponentsInChildren<DesertBuilding>();
    ResetTeamDeployments();
  }

  /// <summary>
  /// In survey mode this builds the environment if InitializeBattle did not, then places the mech
  /// at team 0's deployment point. If no free point is found, it throws and the survey scene does
  /// not start.
  /// </summary>
  void Start(){
    if(BattleOnly) return;
    gameObject.AddComponent<DesertWorkshopMusic>();
    BuildEnvironment();
    mech=new GameObject("Mech de inspección - sin armas ni habilidades").transform;
    Vector3 deployment;
    if(!Deployment.TryFind(0,null,Relief,spawnBuildings,out deployment)) throw new InvalidOperationException("No hay punto libre en la base azul");
    mech.position=deployment;mech.gameObject.layer=8;
    // A height of 3.7 with the centre at 1.85 puts the capsule's bottom at the mech's pivot.
    mover=mech.gameObject.AddComponent<CharacterController>();mover.height=3.7f;mover.center=Vector3.up*1.85f;mover.radius=.8f;mover.stepOffset=.35f;mover.slopeLimit=38;
    GameObject prefab=Resources.Load<GameObject>("DeathAngel");
    if(prefab!=null){
      visual=UnityEngine.Object.Instantiate(prefab,mech,false).transform;
      var filter=visual.GetComponent<MeshFilter>();var body=Resources.Load<Mesh>("DeathAngelBody");
      if(filter!=null&&body!=null) filter.sharedMesh=body;
      // The visual's colliders are removed so only the CharacterController collides for the mech.
      foreach(var col in visual.GetComponentsInChildren<Collider>()) UnityEngine.Object.Destroy(col);
    } else {
      // Fallback capsule used when the DeathAngel prefab is not found. Its collider is removed for
      // the same reason.
      visual=GameObject.CreatePrimitive(PrimitiveType.Capsule).transform;visual.SetParent(mech,false);visual.localPosition=Vector3.up*1.75f;visual.localScale=new Vector3(1.5f,1.75f,1.5f);UnityEngine.Object.Destroy(visual.GetComponent<Collider>());
    }
    view=new GameObject("Cámara de inspección").AddComponent<Camera>();view.tag="MainCamera";view.fieldOfView=60;view.farClipPlane=700;view.nearClipPlane=.15f;view.gameObject.AddComponent<AudioListener>();
    // Rebuild draws the bundled marks first. Load(false) then silently swaps in the saved file if
    // one exists. Locking the cursor and positioning the camera before the first frame avoids a
    // frame drawn from the origin.
    Rebuild();Load(false);SetCursor(false);CameraStep();
  }

  /// <summary>
  /// Letters are assigned in plan order, counting only kind-3 marks, so the third beacon gets 'C'
  /// no matter how many other marks come before it.
  /// </summary>
  void BuildBeacons(DesertPlan approved){
    int beaconIndex=0;
    foreach(var mark in approved.marks){
      if(mark.kind!=3) continue;
      Vector3 p=new Vector3(mark.x,Relief.Height(mark.x,mark.z),mark.z);
      string letter=((char)('A'+beaconIndex++)).ToString();
      var beacon=BeaconVisuals.Create(p,letter,9.5f);
      beacon.transform.SetParent(transform,true);
      beacon.SetState(-1,-1,0,false);
      var line=beacon.Boundary;
      // El círculo de la baliza sigue el relieve del terreno.
      for(int i=0;i<line.positionCount;i++){
        Vector3 local=line.GetPosition(i);
        // Ring points are offsets from the beacon centre. Each one is set to the terrain height at
        // its own position, relative to the centre's height, plus 0.16 m, so the ring neither
        // floats nor sinks on slopes.
        local.y=Relief.Height(p.x+local.x,p.z+local.z)-p.y+.16f;
        line.SetPosition(i,local);
      }
      // Label adds the terrain height, so this sits 0.6 m above the ground and 3 m south of the
      // beacon, lying flat.
      Label(beacon.transform,"BALIZA "+letter,new Vector3(mark.x,.6f,mark.z-3),.15f,Color.white,Quaternion.Euler(90,0,0));
    }
  }
  /// <summary>
  /// Registers an object for destruction in OnDestroy and returns it so the call can wrap a
  /// constructor.
  /// </summary>
  T Own<T>(T o) where T:UnityEngine.Object{owned.Add(o);return o;}
  Material Sand(){
    int n=512;
    var tex=Own(new Texture2D(n,n,TextureFormat.RGB24,true));
    tex.wrapMode=TextureWrapMode.Repeat;
    tex.anisoLevel=8;
    var normalMap=Own(new Texture2D(n,n,TextureFormat.RGBA32,true,true));
    normalMap.wrapMode=TextureWrapMode.Repeat;
    normalMap.anisoLevel=8;
    Color[] pixels=new Color[n*n];
    var normals=new Color[n*n];
    // meter = v*32 puts 32 ripple stripes down the texture, and the sine term bends them with 3
    // cycles across it. Perlin noise in ±0.5 shifts the brightness by ±0.045, and the ripple adds
    // ±0.022. At u=0, v=0, phase is 0, so the texel has only the noise term.
    for(int z=0;z<n;z++)for(int x=0;x<n;x++){
      float u=x/(float)n,v=z/(float)n;
      float meter=v*32+.16f*Mathf.Sin(u*Mathf.PI*2f*3);
      float phase=2*Mathf.PI*meter;
      float aperiodic=Mathf.PerlinNoise(x*.37f+13,z*.37f+7)-.5f;
      float height=Mathf.Sin(phase);
      float light=1+aperiodic*.09f+height*.022f;
      pixels[z*n+x]=new Color(.54f*light,.41f*light,.25f*light);
      // El mapa de normales repite exactamente la onda visible.
      Vector3 normal=new Vector3(-.035f*Mathf.Cos(phase)*Mathf.Cos(u*Mathf.PI*2f*3),-.17f*Mathf.Cos(phase)+aperiodic*.13f,1).normalized;
      // Normals are remapped from -1..1 to 0..1. The texture was created with the linear flag, so
      // these values are not gamma-converted. x is written to both red and alpha.
      normals[z*n+x]=new Color(normal.x*.5f+.5f,normal.y*.5f+.5f,normal.z*.5f+.5f,normal.x*.5f+.5f);
    }
    tex.SetPixels(pixels);tex.Apply();
    normalMap.SetPixels(normals);normalMap.Apply();
    // The tiling ratio 30:22.5 equals the map's 240:180. The bump map reuses the same scale so the
    // shading lines up with the visible ripples.
    var mat=Own(new Material(Shader.Find("Standard")));mat.color=Color.white;mat.mainTexture=tex;mat.mainTextureScale=new Vector2(30,22.5f);
    mat.SetTexture("_BumpMap",normalMap);mat.SetTextureScale("_BumpMap",mat.mainTextureScale);mat.EnableKeyword("_NORMALMAP");mat.SetFloat("_BumpScale",.55f);mat.SetFloat("_Glossiness",.08f);
    return mat;
  }

  Material BridgeStone(){
    // Piedra gris cálido y no reflectante. El falso sombreado simula dovelas y
    // su relieve genera una normal procedimental.
    int n=512;
    var tex=Own(new Texture2D(n,n,TextureFormat.RGB24,true));
    var normalMap=Own(new Texture2D(n,n,TextureFormat.RGBA32,true,true));
    tex.wrapMode=normalMap.wrapMode=TextureWrapMode.Repeat;
    tex.anisoLevel=normalMap.anisoLevel=8;
    Color[] pixels=new Color[n*n];
    var heights=new float[n*n];
    var normals=new Color[n*n];
    for(int z=0;z<n;z++) for(int x=0;x<n;x++){
      // Bricks are 128 px squares, giving 4 × 4 per tile, and every odd row is shifted by 64 px.
      // edge is the distance to the nearest brick border. The joint blend is 0 within 2 px of the
      // border and reaches 1 at 7 px. For inBrick=4 and vertical=60, edge=4, and (4-2)/5=0.4
      // before smoothing.
      int row=z/128;
      float along=Mathf.Repeat(x+(row%2)*64f,n);
      float inBrick=Mathf.Repeat(along,128);
      float vertical=z%128;
      float edge=Mathf.Min(Mathf.Min(inBrick,128-inBrick),Mathf.Min(vertical,128-vertical));
      float joint=Mathf.SmoothStep(0,1,Mathf.Clamp01((edge-2)/5f));
      // Sampled once per brick column and row, so each brick gets a single tone.
      float brickLight=Mathf.PerlinNoise(Mathf.Floor(along/128)*3.7f+4,row*5.3f+2)-.5f;
      float grain=Mathf.PerlinNoise(x*.19f+18,z*.19f+7)-.5f;
      float light=1+brickLight*.24f+grain*.13f;
      Color stone=new Color(.48f,.455f,.415f)*light;
      pixels[z*n+x]=Color.Lerp(new Color(.23f,.215f,.19f),stone,joint);
      heights[z*n+x]=joint*.5f+grain*.055f;
    }
    // Central differences with wrap-around, so the normals tile seamlessly like the texture.
    for(int z=0;z<n;z++) for(int x=0;x<n;x++){
      float dx=heights[z*n+(x+1)%n]-heights[z*n+(x+n-1)%n];
      float dz=heights[((z+1)%n)*n+x]-heights[((z+n-1)%n)*n+x];
      Vector3 nrm=new Vector3(-dx*2f,-dz*2f,1f).normalized;
      normals[z*n+x]=new Color(nrm.x*.5f+.5f,nrm.y*.5f+.5f,nrm.z*.5f+.5f,nrm.x*.5f+.5f);
    }
    tex.SetPixels(pixels);tex.Apply();
    normalMap.SetPixels(normals);normalMap.Apply();
    var mat=Own(new Material(Shader.Find("Standard")));
    mat.name="Piedra gris cálido - puentes";
    mat.mainTexture=tex;
    mat.SetTexture("_BumpMap",normalMap);mat.EnableKeyword("_NORMALMAP");
    mat.SetFloat("_BumpScale",.65f);mat.SetFloat("_Glossiness",.10f);
    return mat;
  }
  /// <summary>
  /// Cached by Color value, so repeated line colours share one material.
  /// </summary>
  Material Ink(Color color){Material mat;if(inks.TryGetValue(color,out mat)) return mat;mat=Own(new Material(Shader.Find("Sprites/Default")));mat.color=color;inks[color]=mat;return mat;}
  /// <summary>
  /// Uses world-space positions, so the parent only groups the line in the hierarchy.
  /// </summary>
  void Line(Transform parent,string name,Vector3 a,Vector3 b,Color color,float width=.045f){
    var go=new GameObject(name);go.transform.SetParent(parent,false);var line=go.AddComponent<LineRenderer>();line.useWorldSpace=true;line.positionCount=2;line.SetPositions(new[]{a,b});line.startWidth=line.endWidth=width;line.sharedMaterial=Ink(color);
  }
  // Las guías siguen las pendientes del terreno: no se hunden al subir ni vuelan al bajar.
  void GroundLine(Transform parent,string name,Vector3 a,Vector3 b,Color color){
    Line(parent,name,a,b,color);
    var line=parent.Find(name).GetComponent<LineRenderer>();
    int points=Mathf.CeilToInt(Vector3.Distance(a,b))+1;
    line.positionCount=points;
    for(int i=0;i<points;i++){Vector3 p=Vector3.Lerp(a,b,i/(float)(points-1));p.y=Relief.Height(p.x,p.z)+.05f;line.SetPosition(i,p);}
  }
  /// <summary>
  /// p.y is treated as a height above the terrain, not as an absolute height.
  /// </summary>
  void Label(Transform parent,string value,Vector3 p,float size,Color color,Quaternion? rotation=null){
    var go=new GameObject(value);go.transform.SetParent(parent,false);
    p.y+=Relief.Height(p.x,p.z);go.transform.position=p;go.transform.rotation=rotation??Quaternion.identity;var text=go.AddComponent<TextMesh>();text.text=value;text.fontSize=48;text.characterSize=size;text.anchor=TextAnchor.MiddleCenter;text.alignment=TextAlignment.Center;text.color=color;
  }
  /// <summary>
  /// Draws 13 column lines and 10 row lines at 20 m spacing. Each cell is labelled at its centre,
  /// for example (-110, 80), which GridAt reads as A1.
  /// </summary>
  void BuildGrid(){
    grid=new GameObject("Cuadrícula de 20 metros");Color c=new Color(.34f,.29f,.16f,.50f);
    for(int i=0;i<=12;i++)GroundLine(grid.transform,"Columna "+i,new Vector3(-120+i*Cell,.025f,-90),new Vector3(-120+i*Cell,.025f,90),c);
    for(int j=0;j<=9;j++)GroundLine(grid.transform,"Fila "+j,new Vector3(-120,.025f,-90+j*Cell),new Vector3(120,.025f,-90+j*Cell),c);
    for(int x=0;x<12;x++)for(int z=0;z<9;z++)Label(grid.transform,GridAt(-110+x*20,80-z*20),new Vector3(-110+x*20,.035f,80-z*20),.35f,c,Quaternion.Euler(90,0,0));
    // The border lines use plain Line at a fixed y of 0.05 rather than GroundLine, so they do not
    // follow the relief.
    var marks=transform;var boundary=new Color(.80f,.35f,.10f);
    Line(marks,"Límite norte",new Vector3(-120,.05f,90),new Vector3(120,.05f,90),boundary,.20f);
    Line(marks,"Límite sur",new Vector3(-120,.05f,-90),new Vector3(120,.05f,-90),boundary,.20f);
    Line(marks,"Límite este",new Vector3(120,.05f,-90),new Vector3(120,.05f,90),boundary,.20f);
    Line(marks,"Límite oeste",new Vector3(-120,.05f,-90),new Vector3(-120,.05f,90),boundary,.20f);
    Label(marks,"NORTE",new Vector3(0,.05f,84),1.4f,Color.blue,Quaternion.Euler(90,0,0));Label(marks,"SUR",new Vector3(0,.05f,-84),1.4f,Color.blue,Quaternion.Euler(90,0,0));Label(marks,"ESTE",new Vector3(113,.05f,0),1.0f,Color.blue,Quaternion.Euler(90,0,0));Label(marks,"OESTE",new Vector3(-113,.05f,0),1.0f,Color.blue,Quaternion.Euler(90,0,0));
  }
  void SetCursor(bool free){unlocked=free;Cursor.lockState=free?CursorLockMode.None:CursorLockMode.Locked;Cursor.visible=free;}
  /// <summary>
  /// view is only created in Start's survey path, so this does nothing in battle mode. Escape
  /// leaves the scene only if Save succeeds. A failed save keeps the player here with the error
  /// message on screen.
  /// </summary>
  void Update(){
    if(leaving||view==null)return;
    if(GameInput.GetKeyDown(KeyCode.Escape)){if(!Save())return;leaving=true;SetCursor(true);SceneManager.LoadScene(0);return;}
    if(GameInput.GetKeyDown(KeyCode.Tab))SetCursor(!unlocked);
    if(GameInput.GetKeyDown(KeyCode.F1))help=!help;
    if(GameInput.GetKeyDown(KeyCode.G))grid.SetActive(!grid.activeSelf);
    if(GameInput.GetKeyDown(KeyCode.H)){showMarks=!showMarks;foreach(var sign in signs.Values)sign.SetActive(showMarks);}
    if(GameInput.GetKeyDown(KeyCode.M))overview=!overview;
    if(GameInput.GetKeyDown(KeyCode.F5))Save();
    if(GameInput.GetKeyDown(KeyCode.F9))Load(true);
    // Restores the previous snapshot, redraws all marks and saves, so the file on disk matches the
    // undone state.
    if((GameInput.GetKey(KeyCode.LeftControl)||GameInput.GetKey(KeyCode.RightControl))&&GameInput.GetKeyDown(KeyCode.Z)&&undo.Count>0){plan=Decode(undo.Pop());Rebuild();Save();}
    // KeyCode.Alpha1 to Alpha8 are consecutive values, so i maps straight to kinds 0–7.
    for(int i=0;i<8;i++)if(GameInput.GetKeyDown(KeyCode.Alpha1+i))kind=i;
    // Movement and mouse-look are paused while the cursor is free or the overhead plan is shown.
    if(!unlocked&&!overview){
      yaw+=GameInput.GetAxis("Mouse X")*2;pitch=Mathf.Clamp(pitch-GameInput.GetAxis("Mouse Y")*1.5f,5,65);
      Vector3 dir=Quaternion.Euler(0,yaw,0)*new Vector3(GameInput.GetAxisRaw("Horizontal"),0,GameInput.GetAxisRaw("Vertical")).normalized;
      // While grounded, a small -2 keeps the controller pressed to the ground. In the air, gravity
      // builds up to a limit of -30.
      fallSpeed=mover.isGrounded?-2:Mathf.Max(-30f,fallSpeed+Physics.gravity.y*Time.deltaTime);
      // Shift raises the speed from 7 to 12 m/s.
      mover.Move((dir*(GameInput.GetKey(KeyCode.LeftShift)?12:7)+Vector3.up*fallSpeed)*Time.deltaTime);
      // El inspector queda como mínimo a 1 m del borde del mapa.
      Vector3 inspectorPoint=mech.position;
      inspectorPoint.x=Mathf.Clamp(inspectorPoint.x,-119f,119f);
      inspectorPoint.z=Mathf.Clamp(inspectorPoint.z,-89f,89f);
      mech.position=inspectorPoint;
      if(dir.sqrMagnitude>.01f){mech.rotation=Quaternion.Slerp(mech.rotation,Quaternion.LookRotation(dir),Time.deltaTime*8);walk+=Time.deltaTime*4;}
      if(visual!=null)visual.localPosition=Vector3.up*(.035f+Mathf.Sin(walk)*.025f);
    }
    CameraStep();
    hasPoint=false;
    // The ray goes through the screen centre, where the "+" crosshair is drawn, with a reach of
    // 350 m. A hit outside the map leaves hasPoint false.
    if(!overview){Ray sight=view.ViewportPointToRay(new Vector3(.5f,.5f,0));RaycastHit hit;if(Relief.Raycast(sight,out hit,350)){point=hit.point;hasPoint=Inside(point.x,point.z);}}
    if(!unlocked&&!overview&&hasPoint){
      if(GameInput.GetMouseButtonDown(0))Add();
      if(GameInput.GetMouseButtonDown(1))Remove();
    }
  }
  /// <summary>
  /// Draws one random bool from a freshly seeded generator and passes it to DesertTeamSpawns.
  /// </summary>
  public void ResetTeamDeployments(){System.Random seed=new System.Random(Guid.NewGuid().GetHashCode());Deployment=new DesertTeamSpawns(seed.Next(2)==0);}
  public bool TryTeamSpawn(int team,CharacterController robot,out Vector3 spawn){return Deployment.TryFind(team,robot,Relief,spawnBuildings,out spawn);}
  /// <summary>
  /// Runs at most every 0.25 s of unscaled time and checks every CharacterController in the scene.
  /// Disabling the controller around the position write keeps it from overriding the teleport.
  /// Resetting the fall motion, or fallSpeed for the mech, stops the old velocity from carrying
  /// over.
  /// </summary>
  void LateUpdate(){
    // Defensa último recurso: recoloca en un acceso seguro a cualquier CharacterController que
    // (por aplastamiento, spawn incrustado, etc.) haya quedado dentro de un edificio.
    if(Relief==null||spawnBuildings==null||Time.unscaledTime<nextSpawnCheck) return;
    nextSpawnCheck=Time.unscaledTime+.25f;
    foreach(CharacterController robot in FindObjectsByType<CharacterController>())
      if(robot.enabled && DesertSpawnSafety.Embedded(robot.transform.position,robot.height,spawnBuildings)){
        Vector3 safe=DesertSpawnSafety.Find(robot.transform.position,robot.radius,robot.height,Relief,spawnBuildings);
        robot.enabled=false;robot.transform.position=safe;robot.enabled=true;
        MechFallMotion fall=robot.GetComponent<MechFallMotion>();
        if(fall!=null) fall.ResetMotion();
        if(robot==mover) fallSpeed=0;
      }
  }
  /// <summary>
  /// In overview, the orthographic half-height is at least 100, and for aspects below 1.3 it is
  /// 130/aspect. At 16:9, 130/1.78 is about 73, so 100 is used, showing 200 m of depth and about
  /// 356 m of width. The top-down camera sits at y = Width, which is 240.
  /// </summary>
  void CameraStep(){
    if(overview){view.orthographic=true;view.orthographicSize=Mathf.Max(100,130/view.aspect);view.transform.SetPositionAndRotation(new Vector3(0,Width,0),Quaternion.Euler(90,0,0));return;}
    view.orthographic=false;
    Quaternion rotation=Quaternion.Euler(pitch,yaw,0);
    Vector3 focus=mech.position+Vector3.up*3;
    // Over-the-shoulder offset: 2.8 m to the right of and 8 m behind a focus point 3 m above the
    // mech.
    Vector3 desired=focus+rotation*Vector3.right*2.8f-rotation*Vector3.forward*8;
    Vector3 delta=desired-focus;RaycastHit hit;
    // If relief lies between the focus and the desired position, the camera moves to 0.4 m in
    // front of the hit so it does not clip into slopes or buildings.
    if(Relief.Raycast(new Ray(focus,delta.normalized),out hit,delta.magnitude+.4f))desired=hit.point-delta.normalized*.4f;
    view.transform.SetPositionAndRotation(desired,rotation);
  }
  /// <summary>
  /// The cap matches Valid's 1000 limit, so a saved plan always decodes again. The new id is one
  /// more than the largest existing id: with ids 2 and 5 it is 6, and with no marks it is 1.
  /// Coordinates are rounded to 0.1 m.
  /// </summary>
  void Add(){if(plan.marks.Count>=1000){Tell("Límite de 1000 marcas alcanzado.");return;}undo.Push(JsonUtility.ToJson(plan));int id=1;foreach(var m in plan.marks)id=Math.Max(id,m.id+1);
    var mark=new DesertMark{id=id,kind=kind,x=(float)Math.Round(point.x,1),z=(float)Math.Round(point.z,1)};
    plan.marks.Add(mark);Show(mark);Save();Tell("Marca "+id+": "+Names[kind]+" · "+GridAt(mark.x,mark.z));
  }
  /// <summary>
  /// Picks the nearest mark strictly closer than 5 m in the XZ plane. The snapshot is pushed only
  /// when a mark is actually removed.
  /// </summary>
  void Remove(){
    DesertMark near=null;float best=5;
    foreach(var m in plan.marks){float d=Vector2.Distance(new Vector2(m.x,m.z),new Vector2(point.x,point.z));if(d<best){best=d;near=m;}}
    if(near==null){Tell("Apunta a menos de 5 m de una marca para borrarla.");return;}
    undo.Push(JsonUtility.ToJson(plan));plan.marks.Remove(near);if(signs.TryGetValue(near.id,out GameObject go)){Destroy(go);signs.Remove(near.id);}Save();Tell("Marca eliminada. Ctrl+Z para deshacer.");
  }
  /// <summary>
  /// Each mark gets a 4 m post and a ring of 24 segments with a 1.5 m radius (24 × π/12 = 2π). The
  /// whole sign follows the H toggle.
  /// </summary>
  void Show(DesertMark mark){
    var go=new GameObject("Marca "+mark.id);go.transform.SetParent(transform);signs[mark.id]=go;go.SetActive(showMarks);
    Vector3 p=new Vector3(mark.x,Relief.Height(mark.x,mark.z),mark.z);
    Line(go.transform,"Poste",p,p+Vector3.up*4,Colors[mark.kind],.12f);
    for(int i=0;i<24;i++){float a0=i*Mathf.PI/12,a1=(i+1)*Mathf.PI/12;Line(go.transform,"Aro",p+new Vector3(Mathf.Cos(a0)*1.5f,.07f,Mathf.Sin(a0)*1.5f),p+new Vector3(Mathf.Cos(a1)*1.5f,.07f,Mathf.Sin(a1)*1.5f),Colors[mark.kind],.09f);}
  }
  /// <summary>
  /// Destroys and redraws every sign from the current plan. It is used after any wholesale plan
  /// replacement.
  /// </summary>
  void Rebuild(){foreach(var g in signs.Values)Destroy(g);signs.Clear();foreach(var m in plan.marks)Show(m);}
  /// <summary>
  /// The message stays on screen for 7 s of unscaled time.
  /// </summary>
  void Tell(string text){status=text;statusUntil=Time.unscaledTime+7;}
  /// <summary>
  /// The JSON is written to a .tmp file first. If a save already exists, it is copied to .bak
  /// before the temp file replaces it. The first save just moves the temp file into place. Any
  /// exception returns false and shows the reason.
  /// </summary>
  public bool Save(){
    try{Directory.CreateDirectory(Application.persistentDataPath);string json=JsonUtility.ToJson(plan,true);string tmp=SavePath+".tmp";File.WriteAllText(tmp,json);
      if(File.Exists(SavePath)){File.Copy(SavePath,SavePath+".bak",true);File.Copy(tmp,SavePath,true);File.Delete(tmp);}else File.Move(tmp,SavePath);
      Tell("Guardado: "+plan.marks.Count+" marcas. Fichero: MapaDesertico-Marcas.json");return true;}
    catch(Exception e){Tell("NO se pudo guardar: "+e.Message);return false;}
  }
  /// <summary>
  /// A missing file is reported only when loading by hand. Kind-7 marks that match a bundled kind-4
  /// mark in id and within 0.1 m on both axes are turned back into kind 4. An exception at any step
  /// leaves plan unchanged, because the assignment comes last. A manual load pushes a snapshot, so
  /// F9 can be undone.
  /// </summary>
  void Load(bool manual){
    try{if(!File.Exists(SavePath)){if(manual)Tell("Todavía no existe un archivo de marcas.");return;}
      DesertPlan loaded=Decode(File.ReadAllText(SavePath));
      TextAsset bundled=Resources.Load<TextAsset>("DesertSurveyPlan");
      if(bundled!=null){DesertPlan baseline=Decode(bundled.text);
        foreach(var userMark in loaded.marks)
          if(userMark.kind==7)
            foreach(var official in baseline.marks)if(official.id==userMark.id&&official.kind==4&&Mathf.Abs(official.x-userMark.x)<.1f&&Mathf.Abs(official.z-userMark.z)<.1f){userMark.kind=4;break;}}
      if(manual)undo.Push(JsonUtility.ToJson(plan));plan=loaded;Rebuild();Tell("Cargadas "+plan.marks.Count+" marcas.");
    }catch(Exception e){Tell("No se cargaron las marcas: "+e.Message);}
  }
  /// <summary>
  /// Saves only when view exists, which means only in survey mode.
  /// </summary>
  void OnApplicationPause(bool paused){if(paused&&view!=null)Save();}
  void OnApplicationQuit(){if(view!=null)Save();}
  void OnDestroy(){Relief?.Dispose();foreach(var o in owned)if(o!=null)Destroy(o);}
  /// <summary>
  /// Layout uses a 1280 × 720 virtual canvas, and the matrix scales it to the real screen. The
  /// previous matrix is restored at the end.
  /// </summary>
  void OnGUI(){
    if(view==null)return;
    Matrix4x4 old=GUI.matrix;GUI.matrix=Matrix4x4.Scale(new Vector3(Screen.width/1280f,Screen.height/720f,1));
    var style=new GUIStyle(GUI.skin.label){fontSize=17,fontStyle=FontStyle.Bold};style.normal.textColor=Color.white;
    Panel(new Rect(10,10,1260,66));GUI.Label(new Rect(24,15,960,25),"TALLER DESIERTO · 240 × 180 m · RELIEVE DE PRUEBA · SOL 11:00 AM",style);
    GUI.Label(new Rect(24,42,1200,25),"Posición "+GridAt(mech.position.x,mech.position.z)+"  X "+mech.position.x.ToString("F1")+" · Z "+mech.position.z.ToString("F1")+" m     NORTE +Z · SUR −Z · ESTE +X · OESTE −X",style);
    if(!overview){
      GUI.Label(new Rect(20,92,1100,28),"Marcador "+(kind+1)+": "+Names[kind]+(hasPoint?"  → "+GridAt(point.x,point.z)+" · X "+point.x.ToString("F1")+" / Z "+point.z.ToString("F1"):" · Apunta al suelo dentro del límite"),style);
      GUI.Label(new Rect(627,343,40,40),"+",style);
      // Skips marks behind the camera, off screen, or more than 35 m from the mech, measured to
      // the mark at y=0. The viewport y is flipped because GUI coordinates start at the top.
      if(showMarks)foreach(var m in plan.marks){Vector3 screen=view.WorldToViewportPoint(new Vector3(m.x,Relief.Height(m.x,m.z)+4.2f,m.z));if(screen.z<=0||screen.x<0||screen.x>1||screen.y<0||screen.y>1||Vector3.Distance(mech.position,new Vector3(m.x,0,m.z))>35)continue;Rect r=new Rect(screen.x*1280-110,(1-screen.y)*720-12,250,28);Panel(r);style.normal.textColor=Colors[m.kind];GUI.Label(r,"#"+m.id+" "+Names[m.kind]+" · "+GridAt(m.x,m.z),style);}
      style.normal.textColor=Color.white;
    }else DrawPlan(style);
    Panel(new Rect(10,628,1260,82));style.fontSize=15;
    GUI.Label(new Rect(23,633,1230,24),"WASD mover · Ratón mirar · Shift rápido · Clic izq. colocar · Clic der. borrar cerca · Ctrl+Z deshacer",style);
    GUI.Label(new Rect(23,656,1230,24),"1 Profundo · 2 Subida · 3 Bajada · 4 Baliza · 5 Plano · 6 Puente plano · 7 Escaleras · 8 Duna",style);
    GUI.Label(new Rect(23,679,1230,24),"G cuadrícula · H letreros · M plano · F1 ayuda · F5 guardar · F9 recargar · Tab ratón · Esc guardar y volver",style);
    if(help&&!overview){Panel(new Rect(840,132,425,156));style.fontSize=16;GUI.Label(new Rect(853,143,400,140),"CUADRÍCULA: cuadrados de 20 × 20 m\nA–L de oeste a este; 1–9 de norte a sur.\nTerreno actualizado según tus marcas.\nNuevas marcas indican cambios futuros.\nG oculta las líneas para evaluar la arena.\nF1 oculta esta ayuda.",style);}
    if(Time.unscaledTime<statusUntil){Panel(new Rect(20,590,1240,30));GUI.Label(new Rect(30,593,1220,27),status,style);}
    GUI.matrix=old;
  }
  void DrawPlan(GUIStyle s){
    // The map is 570 px wide and 427.5 px tall (570 × 180/240). A mark at (-120, 90) lands at the
    // map's top-left corner and one at (0, 0) at its centre.
    Rect map=new Rect(355,150,570,570*Depth/Width);Panel(new Rect(325,110,650,510));
    GUI.Label(new Rect(560,115,200,30),"NORTE ↑",s);GUI.Label(new Rect(570,584,200,30),"SUR ↓",s);GUI.Label(new Rect(260,350,100,30),"OESTE",s);GUI.Label(new Rect(935,350,100,30),"ESTE",s);
    for(int i=0;i<=12;i++)GUI.DrawTexture(new Rect(map.x+i*map.width/12,map.y,1,map.height),Texture2D.whiteTexture);
    for(int j=0;j<=9;j++)GUI.DrawTexture(new Rect(map.x,map.y+j*map.height/9,map.width,1),Texture2D.whiteTexture);
    for(int x=0;x<12;x++)for(int z=0;z<9;z++){s.fontSize=12;GUI.Label(new Rect(map.x+x*map.width/12+3,map.y+z*map.height/9,44,Cell),""+(char)('A'+x)+(z+1),s);}
    if(showMarks)foreach(var m in plan.marks){s.normal.textColor=Colors[m.kind];s.fontSize=17;GUI.Label(new Rect(map.x+(m.x+Width/2)/Width*map.width-7,map.y+(Depth/2f-m.z)/Depth*map.height-10,50,24),"●"+m.id,s);}
    s.normal.textColor=Color.white;s.fontSize=19;GUI.Label(new Rect(map.x+(mech.position.x+Width/2)/Width*map.width-7,map.y+(Depth/2f-mech.position.z)/Depth*map.height-10,30,25),"▲",s);
  }
  /// <summary>
  /// Fills the rectangle with a translucent dark blue as a backdrop for text.
  /// </summary>
  static void Panel(Rect r){GUI.DrawTexture(r,Texture2D.whiteTexture,ScaleMode.StretchToFill,true,0,new Color(.025f,.055f,.09f,.86f),0,0);}
}
