/*
 * Builds a hovering mech from generated meshes and Unity primitives, then animates its shell.
 * Build keeps the caller's materials in static fields and makes silver and eye materials. It puts
 * most parts under a FloatingShell child that carries HoverMotion, and Plate, Cylinder and Ring
 * each add one child object with a renderer. All plates share one faceted mesh made once by
 * ArmorMesh, while each Ring call builds its own torus mesh. HoverMotion then bobs the shell and
 * leans it each frame from the root's CharacterController velocity.
 */
using UnityEngine;
using System.Collections.Generic;

public static class FloatingMechModel
{
    /// <summary>
    /// Overwritten on every Build call, so these hold the most recent call's materials; silver is
    /// replaced by a new material each time.
    /// </summary>
    private static Material alloy,black,silver,gold,energy;
    /// <summary>
    /// Shared by every plate of every mech; Plate creates it on first use and it is never rebuilt.
    /// </summary>
    private static Mesh plate;
    /// <summary>
    /// Always returns true. The enemy flag only switches the eye colour between red and blue.
    /// </summary>
    public static bool Build(Transform root, Material armor, Material trim, Material dark, Material glow, bool enemy = false)
    {
        alloy=armor;black=dark;gold=trim;energy=glow;
        silver=new Material(Shader.Find("Standard"));silver.color=new Color(.30f,.40f,.52f);silver.SetFloat("_Metallic",.9f);silver.SetFloat("_Glossiness",.65f);VisualSurfaces.Apply(silver,true,1);
        // Parts under this shell follow HoverMotion's bob and lean; parts parented straight to
        // root do not.
        var floating=new GameObject("FloatingShell").transform;floating.SetParent(root,false);floating.gameObject.AddComponent<HoverMotion>();
        // Tall armored body, head, and integrated cockpit are one protected spectral unit.
        Plate("Bastidor suspendido",floating,new Vector3(0,2.38f,0),new Vector3(1.9f,1.75f,1.25f),black);
        Plate("Coraza central",floating,new Vector3(0,2.52f,.28f),new Vector3(1.68f,1.64f,.94f),alloy);
        Plate("Armadura frontal",floating,new Vector3(0,2.5f,.83f),new Vector3(1.35f,1.25f,.2f),silver);
        Plate("Marco del nucleo",floating,new Vector3(0,2.46f,.97f),new Vector3(.68f,.85f,.13f),black);
        Plate("Nucleo energetico",floating,new Vector3(0,2.46f,1.06f),new Vector3(.4f,.62f,.06f),energy);
        Plate("Corona de mando",floating,new Vector3(0,3.50f,.02f),new Vector3(.9f,.58f,.72f),alloy);
        Plate("Visor protegido",floating,new Vector3(0,3.52f,.42f),new Vector3(.7f,.28f,.10f),black);
        var eye=new Material(Shader.Find("Standard")); Color ec=enemy ? new Color(1f,.035f,.025f):new Color(.04f,.55f,1f);
        // Emission is three times the base colour so the eyes glow; the _EMISSION keyword has to
        // be on for the Standard shader to use it.
        eye.color=ec; eye.EnableKeyword("_EMISSION"); eye.SetColor("_EmissionColor",ec*3f);
        // An intelligent robotic face: recessed eyes, armored cheeks, visible jaw.
        for(int side=-1;side<=1;side+=2)
        {
            // side is -1 and then +1, so each face part is mirrored in x and its z tilt flips
            // sign.
            Plate("Ojo robot "+side,floating,new Vector3(side*.18f,3.54f,.49f),new Vector3(.17f,.10f,.04f),eye,Quaternion.Euler(0,0,side*12));
            Plate("Ceja blindada "+side,floating,new Vector3(side*.20f,3.65f,.49f),new Vector3(.29f,.075f,.08f),silver,Quaternion.Euler(0,0,side*12));
            Plate("Mejilla robot "+side,floating,new Vector3(side*.31f,3.39f,.42f),new Vector3(.13f,.22f,.16f),alloy,Quaternion.Euler(0,0,side*-15));
        }
        Plate("Puente de nariz",floating,new Vector3(0,3.48f,.51f),new Vector3(.09f,.18f,.10f),silver);
        Plate("Mandibula robot",floating,new Vector3(0,3.29f,.39f),new Vector3(.42f,.16f,.20f),alloy);
        // s runs -1, 0, 1, giving three grille slats at x = -0.095, 0 and 0.095.
        for(int s=-1;s<=1;s++)Plate("Rejilla facial",floating,new Vector3(s*.095f,3.32f,.50f),new Vector3(.040f,.065f,.025f),black);
        // A prominent levitation keel unifies the legs and makes the mech feel suspended.
        Plate("Quilla antigravedad",floating,new Vector3(0,1.30f,.04f),new Vector3(.84f,.84f,.74f),gold);
        Plate("Punta de quilla",floating,new Vector3(0,.90f,.06f),new Vector3(.45f,.50f,.45f),black);
        // Ring builds its torus flat in the local XZ plane, so identity rotation lays this one
        // horizontal around the keel.
        Ring("Anillo gravitacional",floating,new Vector3(0,1.05f,0),1.05f,.045f,energy,Quaternion.identity);
        for(int side=-1;side<=1;side+=2)
        {
            // Large articulated armored wings bend outward before flowing back.
            Plate("Ala de armadura",floating,new Vector3(side*1.12f,2.93f,-.18f),new Vector3(.86f,1.14f,.90f),silver,Quaternion.Euler(0,0,side*-27));
            Plate("Borde de ala",floating,new Vector3(side*1.42f,3.06f,-.16f),new Vector3(.28f,.9f,.96f),gold,Quaternion.Euler(0,0,side*-27));
            // halfLength becomes the y scale of a 2-unit cylinder, so 0.35 gives a length of 0.7;
            // rotating 90 degrees about z lays it along x.
            Cylinder("Articulacion magnetica",floating,new Vector3(side*1.28f,2.55f,.04f),.32f,.35f,black,Quaternion.Euler(0,0,90));
            Ring("Aro articulacion",floating,new Vector3(side*1.48f,2.55f,.04f),.27f,.035f,gold,Quaternion.Euler(0,0,90));
            // Broad thruster pods with practical plasma outlets.
            Plate("Pod propulsor",floating,new Vector3(side*.87f,1.58f,-.6f),new Vector3(.62f,.92f,.74f),alloy,Quaternion.Euler(0,0,side*-13));
            Cylinder("Tobera inferior",floating,new Vector3(side*.87f,1.08f,-.6f),.22f,.16f,black,Quaternion.identity);
            Ring("Boca de plasma",floating,new Vector3(side*.87f,.93f,-.6f),.18f,.035f,energy,Quaternion.identity);
            Cylinder("Columna de energia",floating,new Vector3(side*.87f,.72f,-.6f),.08f,.18f,energy,Quaternion.identity);
            CombatParticles.Thruster(floating,new Vector3(side*.87f,.9f,-.6f),Quaternion.Euler(90,0,0));
            // Upper reactor nacelles angle backward rather than imitating nose jets.
            Cylinder("Tobera dorsal",floating,new Vector3(side*.54f,2.48f,-.85f),.26f,.22f,black,Quaternion.Euler(90,0,0));
            Ring("Reactor dorsal",floating,new Vector3(side*.54f,2.48f,-1.08f),.22f,.045f,energy,Quaternion.Euler(90,0,0));
            CombatParticles.Thruster(floating,new Vector3(side*.54f,2.48f,-1.10f),Quaternion.Euler(0,180,0));
            // High silver fin ribs frame the wings.
            for(int i=0;i<5;i++)
                Plate("Lama dorsal",floating,new Vector3(side*.54f,2.94f+i*.09f,-.8f),new Vector3(.45f,.045f,.17f),silver);
            string sideName=side<0 ? "izquierda":"derecha";
            // Star Breaker armored twin rack.
            Plate("Star Breaker "+sideName,floating,new Vector3(side*1.70f,2.27f,.68f),new Vector3(1.02f,1.62f,1),black);
            Plate("Escudo superior rack",floating,new Vector3(side*1.70f,3.08f,.65f),new Vector3(1.20f,.28f,1.18f),alloy);
            Plate("Escudo inferior rack",floating,new Vector3(side*1.70f,1.48f,.65f),new Vector3(1.17f,.24f,1.13f),gold);
            Plate("Carcasa rack",floating,new Vector3(side*2.22f,2.28f,.66f),new Vector3(.14f,1.40f,.95f),silver);
            // Exactly eight visible missile muzzles per Star Breaker.
            for(int i=0;i<8;i++)
            {
                // Even i sits left of the rack centre and odd i right; i/2 picks one of four rows
                // 0.35 apart. For i = 5 on the left side: x = -1.7 + 0.23 = -1.47 and y = 1.74 +
                // 2*0.35 = 2.44.
                float x=side*1.7f+(i%2==0 ? -.23f:.23f),y=1.74f+(i/2)*.35f;
                Cylinder("Tubo misil "+sideName+" "+i,floating,new Vector3(x,y,1.20f),.16f,.19f,silver,Quaternion.Euler(90,0,0));
                Cylinder("Interior tubo",floating,new Vector3(x,y,1.40f),.128f,.035f,black,Quaternion.Euler(90,0,0));
                Plate("Misil visible "+sideName+" "+i,root,new Vector3(x,y,1.45f),new Vector3(.16f,.16f,.14f),gold);
            }
            // Armored ribs frame the rack without covering the eight visible muzzles.
            for(int i=0;i<5;i++)
                Plate("Rejilla del rack",floating,new Vector3(side*2.3f,1.94f+i*.16f,.64f),new Vector3(.035f,.055f,.60f),black);
            // Launch anchor for each rack.
            var tip=new GameObject("Boca "+sideName).transform;tip.SetParent(root,false);tip.localPosition=new Vector3(side*1.7f,2.27f,1.55f);
        }
        return true;
    }
    /// <summary>
    /// A null rotation means identity. Because the shared mesh spans about one unit on each axis,
    /// scale alone sets the plate's size.
    /// </summary>
    static Transform Plate(string name,Transform parent,Vector3 p,Vector3 scale,Material mat,Quaternion? rotation=null)
    {
        if(plate==null)plate=ArmorMesh();
        var g=new GameObject(name);g.transform.SetParent(parent,false);
        g.transform.localPosition=p;g.transform.localScale=scale;g.transform.localRotation=rotation ?? Quaternion.identity;
        g.AddComponent<MeshFilter>().sharedMesh=plate;g.AddComponent<MeshRenderer>().sharedMaterial=mat;return g.transform;
    }
    static Mesh ArmorMesh()
    {
        // Octagonal outline within ±0.5 in x and y. It is narrower at the bottom edge (±0.17) than
        // at the top edge (±0.26).
        var points=new[]{new Vector2(-.26f,.5f),new Vector2(.26f,.5f),new Vector2(.5f,.26f),new Vector2(.43f,-.28f),new Vector2(.17f,-.5f),new Vector2(-.17f,-.5f),new Vector2(-.43f,-.28f),new Vector2(-.5f,.26f)};
        // add appends three new vertices per triangle with none shared, so RecalculateNormals
        // later gives each facet flat normals. UVs are x and y shifted into 0..1.
        var v=new List<Vector3>();var triangles=new List<int>();var uv=new List<Vector2>();System.Action<Vector3,Vector3,Vector3> add=(a,b,c)=>{int i=v.Count;v.Add(a);v.Add(b);v.Add(c);triangles.Add(i);triangles.Add(i+1);triangles.Add(i+2);uv.Add(new Vector2(a.x+.5f,a.y+.5f));uv.Add(new Vector2(b.x+.5f,b.y+.5f));uv.Add(new Vector2(c.x+.5f,c.y+.5f));};
        for(int i=0;i<8;i++){
            // For the edge from point i to next, wrapping 7 to 0: a rim edge at z 0.35, an inner
            // edge scaled to 82% at z 0.5 built from the swapped endpoints, and the same outline
            // edge at z -0.5.
            int next=(i+1)%8;var outA=new Vector3(points[i].x,points[i].y,.35f);var outB=new Vector3(points[next].x,points[next].y,.35f);var inA=new Vector3(outB.x*.82f,outB.y*.82f,.50f);var inB=new Vector3(outA.x*.82f,outA.y*.82f,.50f);
            var frontA=new Vector3(outA.x,outA.y,-.50f);var frontB=new Vector3(outB.x,outB.y,-.50f);
            // Six triangles per edge: a fan to the centre of the z 0.5 face, two bevel triangles,
            // two side-wall triangles and a fan to the centre of the z -0.5 face. Eight edges give
            // 48 triangles and 144 vertices.
            add(Vector3.forward*.5f,inA,inB);add(outA,outB,inA);add(outA,inA,inB);add(outA,frontA,frontB);add(outA,frontB,outB);add(Vector3.back*.5f,frontA,frontB);}
        var m=new Mesh{name="Armadura facetada Centinela espectral"};m.SetVertices(v);m.SetTriangles(triangles,0);m.SetUVs(0,uv);m.RecalculateNormals();m.RecalculateBounds();return m;
    }
    static void Cylinder(string name, Transform parent, Vector3 p, float radius, float halfLength, Material m, Quaternion rotation)
    {
        var go=GameObject.CreatePrimitive(PrimitiveType.Cylinder);go.name=name;go.transform.SetParent(parent,false);
        // The primitive is 1 unit wide and 2 tall. An x and z scale of radius*2 gives that radius,
        // and a y scale of halfLength gives a total length of twice halfLength.
        go.transform.localPosition=p;go.transform.localScale=new Vector3(radius*2,halfLength,radius*2);go.transform.localRotation=rotation;
        // The collider is disabled first because Object.Destroy only removes it at the end of the
        // frame.
        go.GetComponent<Renderer>().sharedMaterial=m;go.GetComponent<Collider>().enabled=false;Object.Destroy(go.GetComponent<Collider>());
    }
    static void Ring(string name, Transform parent, Vector3 p, float radius, float thickness, Material m, Quaternion rotation)
    {
        var g=new GameObject(name);g.transform.SetParent(parent,false);g.transform.localPosition=p;g.transform.localRotation=rotation;
        // 48 segments around the ring times 6 around the tube give 288 vertices and 576 triangles,
        // in a new mesh for every ring.
        var vertices=new List<Vector3>();var triangles=new List<int>();int ringSegments=48,tubeSegments=6;
        for(int ring=0;ring<ringSegments;ring++)
        {
            for(int tube=0;tube<tubeSegments;tube++)
            {
                // a is the angle around the ring and v the angle around the tube; dist is the
                // vertex's distance from the ring's axis.
                float a=ring*Mathf.PI*2f/ringSegments,v=tube*Mathf.PI*2f/tubeSegments,dist=radius+Mathf.Cos(v)*thickness;
                vertices.Add(new Vector3(Mathf.Cos(a)*dist,Mathf.Sin(v)*thickness,Mathf.Sin(a)*dist));
                // Vertex index is ring*6 + tube. The modulo wraps the last ring and tube segments
                // back to the first, so no seam vertices are duplicated.
                int current=ring*tubeSegments+tube,next=((ring+1)%ringSegments)*tubeSegments+tube,currentSide=ring*tubeSegments+(tube+1)%tubeSegments,nextSide=((ring+1)%ringSegments)*tubeSegments+(tube+1)%tubeSegments;
                triangles.AddRange(new[]{current,next,nextSide,current,nextSide,currentSide});
            }
        }
        var mesh=new Mesh();mesh.SetVertices(vertices);mesh.SetTriangles(triangles,0);mesh.RecalculateNormals();
        g.AddComponent<MeshFilter>().sharedMesh=mesh;g.AddComponent<MeshRenderer>().sharedMaterial=m;
    }
}
/// <summary>
/// Start records the local position as the rest point and reads the CharacterController on the root
/// object.
/// </summary>
public class HoverMotion : MonoBehaviour
{
    /// <summary>
    /// stableLean keeps the smoothed lean between frames so SyncAimPitch can apply it again.
    /// </summary>
    private Vector3 rest;private bool restCaptured;private float phase;private CharacterController movement;private Quaternion stableLean=Quaternion.identity;
    public bool StabilizeAimPitch;
    /// <summary>
    /// Until Start has run, this falls back to the current local position.
    /// </summary>
    public Vector3 NeutralLocalPosition{get{return restCaptured ? rest:transform.localPosition;}}
    public void NeutralizeForPortrait(){transform.localPosition=NeutralLocalPosition;transform.localRotation=Quaternion.identity;}
    /// <summary>
    /// Phase comes from the root's x position, so mechs at different x bob out of step.
    /// </summary>
    void Start(){rest=transform.localPosition;restCaptured=true;phase=transform.root.position.x*.4f;movement=transform.root.GetComponent<CharacterController>();}
    /// <summary>
    /// Applies the level aim and the last smoothed lean at once, without waiting for LateUpdate; it
    /// does nothing unless StabilizeAimPitch is on.
    /// </summary>
    public void SyncAimPitch()
    {
        if(!StabilizeAimPitch||transform.parent==null)return;
        // The parent's forward is flattened onto the ground plane. If it points nearly straight up
        // or down, the result is near zero and world forward is used.
        Vector3 look=Vector3.ProjectOnPlane(transform.parent.forward,Vector3.up);if(look.sqrMagnitude<.0001f)look=Vector3.forward;transform.rotation=Quaternion.LookRotation(look.normalized,Vector3.up)*stableLean;
    }
    void LateUpdate()
    {
        // Bobs ±0.065 around the rest point at 2.4 radians per second, about 2.6 seconds per
        // cycle.
        transform.localPosition=rest+Vector3.up*Mathf.Sin(Time.time*2.4f+phase)*.065f;
        if(StabilizeAimPitch)
        {
            Vector3 look=Vector3.ProjectOnPlane(transform.parent.forward,Vector3.up);if(look.sqrMagnitude<.0001f)look=Vector3.forward;
            Quaternion aim=Quaternion.LookRotation(look.normalized,Vector3.up);
            Vector3 localVelocity=movement!=null ? Quaternion.Inverse(aim)*movement.velocity:Vector3.zero;
            // Pitch comes from forward speed and roll from sideways speed, in degrees. A forward
            // speed of 4 gives 2.8, and 10 is clamped to 5; a sideways speed of 5 gives a roll of
            // -5.5.
            Quaternion lean=Quaternion.Euler(Mathf.Clamp(localVelocity.z*.7f,-5f,5f),0,Mathf.Clamp(-localVelocity.x*1.1f,-7f,7f));
            // Each frame moves a deltaTime*5 share of the way, about 8% at 60 fps, so the lean
            // eases in.
            stableLean=Quaternion.Slerp(stableLean,lean,Time.deltaTime*5f);
            transform.rotation=aim*stableLean;
            return;
        }
        // Without stabilisation only the local rotation is set, from velocity in the parent's
        // space, so the shell still follows the parent's pitch. Without a CharacterController the
        // rotation is left as it is.
        if(movement!=null){Vector3 lv=transform.parent.InverseTransformDirection(movement.velocity);Quaternion l=Quaternion.Euler(Mathf.Clamp(lv.z*.7f,-5,5),0,Mathf.Clamp(-lv.x*1.1f,-7,7));transform.localRotation=Quaternion.Slerp(transform.localRotation,l,Time.deltaTime*5);}
    }
}
