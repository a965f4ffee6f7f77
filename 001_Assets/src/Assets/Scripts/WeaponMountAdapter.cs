/*
 * Builds and places the visible mounting hardware that joins a mech weapon to its chassis. Fit
 * routes slots 0, 1, 3 and 4 to other mounting code. For any other slot it adds or reuses this
 * component and calls Build only when slot, side, turret flag, scale or position changed. Build
 * measures the weapon's mesh bounds in chassis space, picks a chassis point and a housing point,
 * and lays lathe-turned pieces along the axis between them. WeaponPosition and Hardpoint give the
 * fixed chassis-space anchors each slot uses. Meshes and materials are static and shared by every
 * instance.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class WeaponMountAdapter : MonoBehaviour
{
    public Vector3 ChassisPoint, HousingPoint;
    public int MechSlot, Side;
    bool frameInTurret;
    Vector3 fittedScale, fittedPosition;
    Transform assembly,angelSocket;
    static Mesh turned, hex, race;
    static Material armor, steel, gasket;

    public static Vector3 WeaponPosition(int slot, int side, int energy)
    {
        float sign=side==0?-1:1;
        // Slot 3 shifts outward with energy: energy 11 gives InverseLerp 0.5, so x is ±1.58;
        // values outside 6..16 clamp to 1.52 or 1.64.
        if (!MechRoster.Added(slot)) {if (slot==3) return new Vector3(sign*Mathf.Lerp(1.52f,1.64f,Mathf.InverseLerp(6f,16f,energy)),.68f,.35f);
            if (slot==1 || slot==4) return new Vector3(sign*1.05f,1.02f,.25f);
            return new Vector3(sign*1.58f,-.18f,.3f); }
        // For added slots the height is measured against a 2.25 offset: slot 5 sits at y -1.07,
        // others at 0.03.
        float lx=slot==5?.52f:.88f, ly=slot==5?1.18f:2.28f;
        return new Vector3(sign*lx,ly-2.25f,.24f);
    }
    public static Vector3 Hardpoint(int slot, int side)
    {
        float sign=side==0?-1:1;
        if (!MechRoster.Added(slot)) {if (slot==1 || slot==4) return new Vector3(sign*.72f,1.02f,.1f);
            if (slot!=3) return slot==2?BallVisual.Socket(side):new Vector3(sign*1.58f,.75f,.03f);
            return new Vector3(sign*1.12f,.83f,.5f); }
        float lx=slot==5?.43f:.64f, ly=slot==5?1.18f:2.28f;
        return new Vector3(sign*lx,ly-2.25f,.24f);
    }
    public static void Fit(Transform weapon, int slot, int side, bool turretFrame=false)
    {
        if (weapon==null) return;
        if (slot==0) {JalvaTecModel.FitWeapon(weapon,side,false);return;}
        if (slot==1 || slot==4) {StarterWeaponMount.Fit(weapon,slot,side,6,true,1f,true,true,false);return;}
        if (slot==3)
        {var follow=weapon.GetComponent<StarterMountFollow>();if (follow!=null) {follow.Sync();return;} StarterWeaponMount.Fit(weapon,3,side,6,true,1f,true,false,false);return;}
        var adapter=weapon.GetComponent<WeaponMountAdapter>(); if(adapter==null)adapter=weapon.gameObject.AddComponent<WeaponMountAdapter>();
        // Skipping the rebuild when nothing changed keeps repeated Fit calls from destroying and
        // recreating the whole assembly.
        if (adapter.assembly!=null && adapter.fittedScale==weapon.localScale && adapter.fittedPosition==weapon.localPosition &&
            adapter.MechSlot==slot && adapter.Side==side && adapter.frameInTurret==turretFrame) return;
        adapter.frameInTurret=turretFrame;
        adapter.Build(slot,side);
    }

    void Build(int slot, int side)
    {
        // Deactivating first hides the old assembly at once, because Destroy only takes effect at
        // the end of the frame. Until then assembly still points at it, so the bounds loop below
        // can skip its renderers.
        if (assembly!=null) {assembly.gameObject.SetActive(false);Destroy(assembly.gameObject);}
        MechSlot=slot;Side=side;fittedScale=transform.localScale;fittedPosition=transform.localPosition;
        var chassis=transform.parent;
        Bounds local=new Bounds();bool started=true;
        // Collects the eight corners of every child mesh's local bounds, expressed in the parent
        // chassis's space, so the weapon's extent is known in the same space as the hardpoints.
        foreach (var renderer in GetComponentsInChildren<Renderer>(true))
        {
            if (assembly!=null && renderer.transform.IsChildOf(assembly)) continue;
            var filter=renderer.GetComponent<MeshFilter>(); var mesh=filter==null?null:filter.sharedMesh;
            if (mesh==null) continue;
            var corners=mesh.bounds;
            for (int i=0;i<8;i++)
            {
                Vector3 extent=Vector3.Scale(corners.extents,new Vector3((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1));
                Vector3 point=chassis.InverseTransformPoint(renderer.transform.TransformPoint(corners.center+extent));
                if (started) {local=new Bounds(point,Vector3.zero);started=false;} else local.Encapsulate(point);
            }
        }
        // With no mesh found there is nothing to measure, so no hardware is built.
        if (started) return;

        float sign=side==0?-1:1;
        bool turretMezcal=frameInTurret && slot==2, turretAvispa=frameInTurret && slot==3;
        ChassisPoint=turretMezcal?BallVisual.Socket(side)+new Vector3(0,-2.25f,0) :
            turretAvispa?new Vector3(sign*1.12f,.83f,.5f):Hardpoint(slot,side);
        // The housing point sits 0.10 inside the weapon's face nearest the chassis, and its y and
        // z are clamped 0.06 inside the bounds so the joint meets the weapon body.
        float x=(side==0?local.max.x:local.min.x)+sign*.10f;
        HousingPoint=new Vector3(x,Mathf.Clamp(ChassisPoint.y,local.min.y+.06f,local.max.y-.06f),
            Mathf.Clamp(ChassisPoint.z,local.min.z+.06f,local.max.z-.06f));
        if (slot==0)
        {
            // Raises the weapon until its top is 0.02 below the chassis point: with ChassisPoint.y
            // 1.02 and a top of 0.80, lift is 0.20.
            float lift=(ChassisPoint.y-.02f)-local.max.y;
            transform.localPosition+=Vector3.up*lift; local.center+=Vector3.up*lift; fittedPosition=transform.localPosition;
        }
        bool angel=slot==0;
        if (slot == 0)
            HousingPoint = new Vector3(Mathf.Clamp(ChassisPoint.x, local.min.x + 0.06f, local.max.x - 0.06f),
                local.max.y - 0.08f,
                Mathf.Clamp(ChassisPoint.z, local.min.z + 0.06f, local.max.z - 0.06f));
        // Both ends are pushed 0.10 and 0.08 past the points along x so the shaft overlaps the
        // chassis and the housing instead of stopping at their surfaces.
        Vector3 start=ChassisPoint-Vector3.right*sign*.10f;
        Vector3 end=HousingPoint+Vector3.right*sign*.08f;
        if (slot == 0) {start=ChassisPoint+Vector3.up*.1f; end=HousingPoint-Vector3.up*.06f;}
        assembly=new GameObject("Acople al chasis · bridas y junta hidráulica").transform;
        // Placing the assembly at the chassis origin with chassis rotation, and undoing the
        // weapon's x scale, lets chassis-space points be used directly as piece positions.
        assembly.SetParent(transform,false); assembly.position=chassis.TransformPoint(Vector3.zero);
        assembly.rotation=chassis.rotation;
        assembly.localScale=Vector3.one/Mathf.Max(.001f,transform.localScale.x);

        var axis=(end-start).normalized; float length=Vector3.Distance(start,end);
        // A near-zero span has no usable direction, so a 0.12 shaft pointing out from the chassis
        // is used instead.
        if (length<.05f) {axis=Vector3.right*sign;length=.12f;end=start+axis*length;}
        // The lathe mesh runs along local z, so LookRotation aligns each piece with the axis. The
        // vertical slot 0 axis would be parallel to up, so forward is used as the up hint there.
        var rot=Quaternion.LookRotation(axis,angel?Vector3.forward:Vector3.up);
        if (angel)
        {
            Piece("Alojamiento bajo hombrera",start-axis*.04f,rot,new Vector3(.48f,.48f,.13f),Armor);
            Piece("Sello del balero",start+axis*.065f,rot,new Vector3(.39f,.39f,.025f),Gasket);
            Piece("Balero integrado",start+axis*.08f,rot,new Vector3(.42f,.42f,.105f),Steel);
            if (race==null) race=BearingRing();
            // The bearing ring replaces the mesh of the last piece added, which is "Balero
            // integrado"; this depends on that Piece call staying immediately above.
            assembly.GetChild(assembly.childCount-1).GetComponent<MeshFilter>().sharedMesh=race;
            Piece("Pin del arma insertado",start+axis*.045f,rot,new Vector3(.235f,.235f,length),Steel);
            Piece("Seguro integrado en carcasa",end-axis*.06f,rot,new Vector3(.4f,.4f,.10f),Armor);
            for (int i=0;i<4;i++)
            {
                float a=i*Mathf.PI/2f; var o=rot*new Vector3(Mathf.Cos(a)*.175f,Mathf.Sin(a)*.175f,0);
                Piece("Seguro del balero "+i,start+axis*.065f+o,rot,new Vector3(.035f,.035f,.025f),Steel,true);
            }
            BindAngelSocket(chassis);
            return;
        }
        Piece("Brida del chasis",start-axis*.045f,rot,new Vector3(.48f,.48f,.14f),Armor);
        Piece("Casquillo interior oscuro",start+axis*.09f,rot,new Vector3(.34f,.34f,.095f),Gasket);
        Piece("Eje de acero biselado",start+axis*.06f,rot,new Vector3(.235f,.235f,Mathf.Max(.08f,length-.02f)),Steel);
        Piece("Brida de la carcasa",end-axis*.08f,rot,new Vector3(.40f,.40f,.13f),Armor);
        Piece("Junta de la carcasa",end-axis*.12f,rot,new Vector3(.33f,.33f,.045f),Gasket);
        for (int i=0;i<6;i++)
        {
            float a=i*Mathf.PI/3f; var o=rot*new Vector3(Mathf.Cos(a)*.177f,Mathf.Sin(a)*.177f,0);
            // Six hex bolts at 60-degree steps on a 0.177 circle around the chassis flange.
            Piece("Tornillo hexagonal del anclaje "+i,start-axis*.055f+o,rot,new Vector3(.052f,.052f,.045f),Steel,true);
        }
        if (slot==2)
        {
            var target=GetComponentInParent<PracticeTarget>();
            // The loop variable named transform hides this component's own transform inside the
            // loop.
            if (target!=null) foreach (var transform in target.GetComponentsInChildren<Transform>(true))
            if (transform.name==(side==0?"BallSocketLeft":"BallSocketRight")) {(TryGetComponent(out StarterMountFollow starterMountFollow) ? starterMountFollow : gameObject.AddComponent<StarterMountFollow>()).Bind(transform,assembly.Find("Brida del chasis"));break;}
        }
        for (int i=0;i<2;i++)
        {
            // Two guide rods run parallel to the shaft, 0.105 above and below it in the piece's
            // rotated frame.
            var off=rot*new Vector3(0,i==0?.105f:-.105f,0);
            Piece("Guía de pistón "+i,start+axis*.10f+off,rot,new Vector3(.035f,.035f,Mathf.Max(.06f,length-.13f)),Steel);
        }
    }

    void BindAngelSocket(Transform frame)
    {
        var target = GetComponentInParent<PracticeTarget>();
        if (target == null) return;
        HoverMotion hover = null;
        // Only the first HoverMotion with StabilizeAimPitch enabled is used.
        foreach (var current in target.GetComponentsInChildren<HoverMotion>(true)) if (current.StabilizeAimPitch) { hover = current; break; }
        if (hover == null) return;
        var housing = assembly.Find("Alojamiento bajo hombrera");
        if (housing == null) return;
        var controller = hover.transform;
        // This preserves the rest pose's socket offset from the motion pivot.
        var localOffset = controller.parent.InverseTransformPoint(housing.position) - hover.NeutralLocalPosition;
        // The socket lives under the hover controller rather than this object, so the previous one
        // must be removed explicitly.
        if (angelSocket != null) Destroy(angelSocket.gameObject);
        angelSocket = new GameObject("Angel shoulder socket " + Side).transform;
        angelSocket.SetParent(controller, false);
        angelSocket.localPosition = localOffset;
        hover.SyncAimPitch();
        (TryGetComponent(out StarterMountFollow starterMountFollow) ? starterMountFollow : gameObject.AddComponent<StarterMountFollow>()).Bind(angelSocket, housing);
    }
    /// <summary>
    /// The angel socket is parented outside this object, so it would otherwise outlive the weapon.
    /// </summary>
    void OnDestroy() { if (angelSocket!=null) Destroy(angelSocket.gameObject); }

    void Piece(string name, Vector3 point, Quaternion rotation, Vector3 scale, Material material, bool bolt=false)
    {
        // Each piece goes on layer 8; meshes are created once and shared, with the six-sided lathe
        // used for bolts.
        var go=new GameObject(name){layer=8}; go.transform.SetParent(assembly,false);
        go.transform.localPosition=point; go.transform.localRotation=rotation; go.transform.localScale=scale;
        if (turned==null) turned=Lathe(32);
        if (hex==null) hex=Lathe(6);
        go.AddComponent<MeshFilter>().sharedMesh=bolt?hex:turned;
        go.AddComponent<MeshRenderer>().sharedMaterial=material;
    }
    static Material Metal(string name,Color color,float smoothness)
    {
        // Each material uses the Standard shader with metallic 0.83 and the given smoothness, then
        // gets the shared weapon surface treatment.
        var material=new Material(Shader.Find("Standard")){name=name,color=color};
        material.SetFloat("_Metallic",.83f);material.SetFloat("_Glossiness",smoothness);
        WeaponMetalSurface.Apply(material); return material;
    }
    static Material Armor=>armor!=null?armor:(armor=Metal("Lanratix/NemesisArmor · acople estructural",new Color(.31f,.35f,.42f),.48f));
    static Material Steel=>steel!=null?steel:(steel=Metal("Acero mecanizado · tornillería protegida",new Color(.47f,.52f,.58f),.66f));
    static Material Gasket=>gasket!=null?gasket:(gasket=Metal("Acero azulado · junta del acople",new Color(.045f,.065f,.09f),.32f));

    static Mesh BearingRing()
    {
        var verts=new List<Vector3>();var tris=new List<int>();
        // The outline is a closed rectangle in radius and depth: inner radius 0.32, outer 0.50,
        // depth 0 to 1. Repeating the first point closes the inner wall.
        var outline=new Vector2[]{new Vector2(.32f,0),new Vector2(.50f,0),new Vector2(.50f,1),new Vector2(.32f,1),new Vector2(.32f,0)};
        for (int ring=0;ring<outline.Length;ring++) for (int i=0;i<=32;i++)
        {float a=i*2*Mathf.PI/32f;verts.Add(new Vector3(Mathf.Cos(a)*outline[ring].x,Mathf.Sin(a)*outline[ring].x,outline[ring].y));}
        for (int ring=0;ring<outline.Length-1;ring++) for (int i=0;i<32;i++)
        {int b=ring*33+i,n=b+33; tris.AddRange(new[]{b,n+1,n,b,b+1,n+1});}
        var mesh=new Mesh{name="Balero anular de acople"};mesh.SetVertices(verts);mesh.SetTriangles(tris,0);
        mesh.RecalculateNormals();mesh.RecalculateBounds();return mesh;
    }
    static Mesh Lathe(int count)
    {
        // The profile runs from the axis out to radius 0.44, bevels to 0.50 over 0.06, and mirrors
        // at the far end, giving a unit-length solid of diameter 1 with chamfered ends that Piece
        // scales to size.
        var profile=new[]{new Vector2(0,0),new Vector2(.44f,0),new Vector2(.50f,.06f),new Vector2(.50f,.94f),new Vector2(.44f,1),new Vector2(0,1)};
        var verts=new List<Vector3>();var uvs=new List<Vector2>();var tris=new List<int>();
        // Each ring has count+1 vertices so the seam carries both u = 0 and u = 1. With count 32
        // that is 198 vertices and 320 triangles; count 6 yields a hexagonal bolt.
        for (int p=0;p<profile.Length;p++) for (int i=0;i<=count;i++)
        {
            float a=i*2*Mathf.PI/count;verts.Add(new Vector3(Mathf.Cos(a)*profile[p].x,Mathf.Sin(a)*profile[p].x,profile[p].y));
            uvs.Add(new Vector2((float)i/count,profile[p].y));
        }
        for (int p=0;p<profile.Length-1;p++) for (int i=0;i<count;i++)
        {int a=p*(count+1)+i,b=a+count+1;tris.Add(a);tris.Add(b+1);tris.Add(b);tris.Add(a);tris.Add(a+1);tris.Add(b+1);}
        var mesh=new Mesh{name="Acople torneado con cantos biselados "+count};mesh.SetVertices(verts);mesh.SetUVs(0,uvs);mesh.SetTriangles(tris,0);mesh.RecalculateNormals();mesh.RecalculateBounds();return mesh;
    }
}
