/*
 * Builds and animates a team barrier dome. Begin places it, builds the visuals and the collider
 * shell (each only once), refills HP and restarts the clock. Each frame Animate raises and spins a
 * violet crown over RiseSeconds. Over the next WeaveSeconds it reveals a hemisphere mesh and its
 * cyan silk lines from the top down. The sphere collider is switched on only once the weave
 * completes, and is off while the weave is incomplete or the component is disabled. HP lives on
 * the BarrierShield beside the shell; an HP drop pulses the surface, and at zero HP animation
 * stops.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class AracnidoDomeVisual : MonoBehaviour
{
    public const float RiseSeconds = 1.1f, WeaveSeconds = 0.65f, Height = 9f;
    private readonly List<LineRenderer> lines = new List<LineRenderer>();
    private Transform crown, canopy;
    private Material cyan, violet, surface, metal;
    private Mesh domeMesh;
    private Vector3[][] fullLines;
    /// <summary>
    /// lastWeave starts at -1 so the first Animate call, whose weave is at least 0, always rewrites
    /// the line positions.
    /// </summary>
    private float started, flash, lastWeave = -1;
    private BarrierShield shield;
    private SphereCollider shell;
    /// <summary>
    /// lastHP is the HP seen on the previous Animate; a lower current value counts as a hit and
    /// fires the pulse.
    /// </summary>
    private int team, lastHP;
    public int MaximumHP { get; private set; }
    public int CurrentHP => shield != null ? shield.HP : 0;
    /// <summary>
    /// True while no shield exists yet, so Animate does nothing until CreateShell has run.
    /// </summary>
    public bool Broken => shield == null || shield.HP <= 0;
    public bool Protected => !Broken && shell != null && shell.enabled;
    /// <summary>
    /// Reads crown directly, so it is only valid after Build.
    /// </summary>
    public float CrownHeight => crown.localPosition.y;
    public float CrownScale => crown.localScale.x;
    public static readonly Color Cyan = new Color(.12f, .85f, 1f);
    public static readonly Color Violet = new Color(.62f, .36f, 1f);

    public void Begin(Vector3 centre, int ownerTeam, int capacity)
    {
        // MaximumHP must be set before CreateShell, which copies it into a newly made shield.
        transform.position = centre; team = ownerTeam; MaximumHP = capacity;
        Build();
        if (shell == null) CreateShell();
        // Resetting started makes a reused dome replay its full rise and weave.
        shield.HP = capacity; lastHP = capacity; started = Time.time; flash = 0;
        gameObject.SetActive(true); Animate(0);
    }

    private Material Glow(Color c)
    {
        Material m = new Material(Shader.Find("Legacy Shaders/Particles/Additive"));
        m.SetColor("_TintColor", new Color(c.r, c.g, c.b, .8f));
        return m;
    }

    private void Build()
    {
        // Runs once per component; later Begin calls reuse the crown, canopy, lines and materials.
        if (crown != null) return;
        cyan = Glow(Cyan); violet = Glow(Violet);
        surface = new Material(Resources.Load<Shader>("AracnidoDome"));
        metal = new Material(Shader.Find("Standard")) { color = new Color(.1f,.12f,.19f) };
        metal.SetFloat("_Metallic", .7f);
        crown = new GameObject("Núcleo ascendente violeta").transform; crown.SetParent(transform, false);
        GameObject body = GameObject.CreatePrimitive(PrimitiveType.Cylinder); body.name = "Cuerpo del núcleo";
        body.transform.SetParent(crown, false); body.transform.localScale = new Vector3(1,.12f,1);
        // Destroy is deferred to the end of the frame, so the collider is disabled first to keep
        // it out of physics meanwhile.
        body.GetComponent<Collider>().enabled = false; Destroy(body.GetComponent<Collider>());
        body.GetComponent<Renderer>().sharedMaterial = metal;
        const int segments = 64; LineRenderer ring = MakeLine(crown, "Corona violeta", violet, .09f, segments + 1);
        // 65 positions for 64 segments; the last repeats the first to close a ring of radius 0.5.
        for (int i = 0; i <= segments; i++) { float a = i * Mathf.PI * 2 / segments; ring.SetPosition(i, new Vector3(Mathf.Sin(a)*.5f, .08f, Mathf.Cos(a)*.5f)); }

        canopy = new GameObject("Telaraña de campo de fuerza").transform; canopy.SetParent(transform, false);
        const int pl = 64, pm = 16;
        List<Vector3> points = new List<Vector3>(); List<int> tri = new List<int>();
        // Latitude runs 0 to π/2 (pole to rim) in pm steps and longitude 0 to 2π in pl steps,
        // giving 17 × 65 = 1105 vertices with a duplicated seam column.
        for (int l=0;l<=pm;l++) for (int m=0;m<=pl;m++)
        {
            float lat = l*Mathf.PI/(pm*2), lon = m*Mathf.PI/(pl/2);
            points.Add(new Vector3(Mathf.Sin(lat)*Mathf.Cos(lon), Mathf.Cos(lat), Mathf.Sin(lat)*Mathf.Sin(lon)) * Height);
        }
        for (int l=0;l<pm;l++) for (int m=0;m<pl;m++)
        {
            // Row stride is pl+1 because of the seam column; each quad becomes two triangles from
            // vertex a, the vertex below it (a+65) and their right neighbours.
            int a=l*(pl+1)+m;
            tri.AddRange(new[]{a,a+pl+1,a+1,a+1,a+pl+1,a+pl+2});
        }
        domeMesh = new Mesh { name = "Cúpula de Seda hemisferio" }; domeMesh.SetVertices(points); domeMesh.SetTriangles(tri,0); domeMesh.RecalculateNormals();
        canopy.gameObject.AddComponent<MeshFilter>().sharedMesh = domeMesh; canopy.gameObject.AddComponent<MeshRenderer>().sharedMaterial = surface;

        // Entries 0-7 of lines are meridian arcs, 41 points from pole to rim every 45°; Animate
        // rebuilds these by the same formula, so point count and spacing must stay in step with
        // it.
        for (int i=0;i<8;i++) { LineRenderer r = MakeLine(canopy, "Arco seda "+i, cyan, .065f, 41); for(int p=0;p<41;p++){float lat=p/40f*Mathf.PI/2,lon=i*Mathf.PI/4;r.SetPosition(p,new Vector3(Mathf.Sin(lat)*Mathf.Cos(lon),Mathf.Cos(lat),Mathf.Sin(lat)*Mathf.Sin(lon))*Height);} lines.Add(r); }
        // Entries 8-11 are latitude bands at 18°, 36°, 54° and 72° from the pole, wobbling ±0.025
        // rad eight times around.
        for (int band=1;band<=4;band++) { LineRenderer r=MakeLine(canopy,"Filamento transversal "+band,cyan,.023f,97); for(int p=0;p<97;p++){float lon=p*Mathf.PI/48f, lat=band*Mathf.PI/10f + .025f*Mathf.Sin(lon*8f); r.SetPosition(p,new Vector3(Mathf.Sin(lat)*Mathf.Cos(lon),Mathf.Cos(lat),Mathf.Sin(lat)*Mathf.Sin(lon))*Height);} lines.Add(r); }
        // The horizontal loop remains just above the real ground plane.
        for (int i=0;i<8;i++) { LineRenderer r=MakeLine(canopy,"Ondas de contacto "+i,cyan,.025f,49); float a=i*Mathf.PI/4; for(int p=0;p<49;p++){float o=p*Mathf.PI/24f;r.SetPosition(p,new Vector3(Mathf.Cos(a)*Height+Mathf.Cos(o)*.45f,.06f,Mathf.Sin(a)*Height+Mathf.Sin(o)*.45f));} lines.Add(r); }
        // Entries 20-27 are diagonal strands from pole to rim; together with the ground ripples
        // before them (12-19) they appear only at full weave.
        for (int i=0;i<8;i++) { LineRenderer r=MakeLine(canopy,"Seda diagonal "+i,cyan,.018f,65); float baseAzimuth=i*Mathf.PI/4; for(int p=0;p<65;p++){float lat=p*Mathf.PI/128f, lon=baseAzimuth+.22f*Mathf.Sin(lat*4f); r.SetPosition(p,new Vector3(Mathf.Sin(lat)*Mathf.Cos(lon),Mathf.Cos(lat),Mathf.Sin(lat)*Mathf.Sin(lon))*Height);} lines.Add(r); }
        // fullLines snapshots every line's built positions; Animate reads band start heights and
        // arc point counts from it.
        fullLines = new Vector3[lines.Count][]; for (int i=0;i<lines.Count;i++){ fullLines[i]=new Vector3[lines[i].positionCount]; lines[i].GetPositions(fullLines[i]); }
    }

    private void CreateShell()
    {
        GameObject root = new GameObject("Barrera aliada de Seda"); root.transform.SetParent(transform,false); root.layer=10;
        shell = root.AddComponent<SphereCollider>(); shell.radius=Height;
        shield = root.AddComponent<BarrierShield>(); shield.HP=MaximumHP; shield.Configure(team);
        // Existing PracticeTargets are excluded from colliding with the shell; Animate repeats
        // this on activation for targets present by then.
        foreach(PracticeTarget other in FindObjectsByType<PracticeTarget>()) { Collider c=other.GetComponent<Collider>(); if(c!=null) Physics.IgnoreCollision(shell,c,true); }
        shell.enabled=false;
    }

    private static LineRenderer MakeLine(Transform parent,string name,Material mat,float width,int count)
    {
        // Layer 2 is Unity's built-in Ignore Raycast layer; local space lets the lines follow the
        // canopy.
        GameObject go=new GameObject(name){layer=2}; go.transform.SetParent(parent,false);
        LineRenderer r=go.AddComponent<LineRenderer>(); r.sharedMaterial=mat; r.useWorldSpace=false; r.widthMultiplier=width; r.positionCount=count;
        r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows=false; return r;
    }

    public void Animate(float elapsed)
    {
        // Once broken, nothing below runs, including the shell toggling.
        if (Broken) return;
        float grow=Mathf.SmoothStep(0,1,elapsed/RiseSeconds);
        // Eased over RiseSeconds, the crown climbs from 2.8 to Height and grows from 0.12 to 1.2,
        // spinning 35° per second throughout.
        crown.localPosition=Vector3.up*Mathf.Lerp(2.8f,Height,grow); crown.localScale=Vector3.one*Mathf.Lerp(.12f,1.2f,grow); crown.localRotation=Quaternion.Euler(0,elapsed*35,0);
        // Weave stays 0 until RiseSeconds, then ramps to 1 at 1.75 s.
        float weave=Mathf.Clamp01((elapsed-RiseSeconds)/WeaveSeconds);
        canopy.gameObject.SetActive(weave>0); surface.SetFloat("_Reveal",weave);
        if (weave!=lastWeave) {
            // centerHeight is the reveal front, 9 at weave 0 and 0 at weave 1. Arc points are
            // clamped at latitude acos(1-weave), whose height 9·cos equals that front: at weave
            // 0.5 every point past 60° collapses onto the tip at y 4.5.
            for(int i=0;i<lines.Count;i++) { float centerHeight=Height*(1-weave);
                // A band shows once the front passes its start height 9·cos(band·π/10): band 1 at
                // 8.56 (weave ≈ 0.05), band 4 at 2.78 (weave ≈ 0.69).
                if(i>=8) lines[i].gameObject.SetActive(i>=12 ? weave>=1f : fullLines[i][0].y>=centerHeight);
                else for(int p=0;p<fullLines[i].Length;p++){float lat=Mathf.Min(p/40f*Mathf.PI/2,Mathf.Acos(1-weave)),lon=i*Mathf.PI/4;lines[i].SetPosition(p,new Vector3(Mathf.Sin(lat)*Mathf.Cos(lon),Mathf.Cos(lat),Mathf.Sin(lat)*Mathf.Sin(lon))*Height);} }
        }
        lastWeave=weave;
        // Reconfigures the shield's team and repeats the collision exclusion for targets spawned
        // since CreateShell.
        if (weave>=1 && !shell.enabled) { shell.enabled=true; shield.Configure(team); foreach(PracticeTarget other in FindObjectsByType<PracticeTarget>()) { Collider c=other.GetComponent<Collider>(); if(c!=null) Physics.IgnoreCollision(shell,c,true); } }
        else if(weave<1) shell.enabled=false;
        // Any HP drop sets flash to 1; it decays at 3 per second, fading in about a third of a
        // second.
        if (CurrentHP<lastHP) flash=1; lastHP=CurrentHP; flash=Mathf.MoveTowards(flash,0,Time.deltaTime*3); surface.SetFloat("_Pulse",flash);
    }

    private void Update() { Animate(Time.time-started); }
    private void OnDisable() { if (shell!=null) shell.enabled=false; }
    /// <summary>
    /// Releases the four materials and the mesh created in Build.
    /// </summary>
    private void OnDestroy() { foreach(Material m in new[]{cyan,violet,surface,metal}) if(m!=null)Destroy(m); if(domeMesh!=null)Destroy(domeMesh); }
}
