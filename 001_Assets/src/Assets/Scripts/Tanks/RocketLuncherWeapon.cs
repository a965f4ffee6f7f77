/*
 * Runs a twin rocket launcher as two cooperating components. RocketLuncherVisual finds the cover
 * and round children of a launcher prefab and tints each round red or blue. It closes the covers
 * as the rack empties and clones rounds into two-sided, enlarged flight missiles.
 * RocketLuncherWeapon builds up to two launcher mounts from the pilot profile and keeps per-side
 * ammo, reload timers and burst state. Each Fire call launches at most one round per active side.
 * Initialize must run before Configure, and Configure before Fire, because later steps use the Rig
 * and visuals that earlier ones create.
 */
using System.Collections.Generic;
using UnityEngine;
public sealed class RocketLuncherVisual : MonoBehaviour
{
    public const int MagazineSize = 12;
    public const float LoadedMissileScale = 1.0f;
    /// <summary>
    /// RestoreLoaded divides a round's scale by this when it carries a RocketMissileScaled marker,
    /// then destroys the marker so the division happens once.
    /// </summary>
    public const float LegacyLoadedScale = 1.2f;
    public const float FlightMissileScale = 1.44f;
    /// <summary>
    /// Two materials shared by every launcher, created lazily in Paint from the first non-null
    /// material seen and reused for all later rounds whatever their source material.
    /// </summary>
    static Material firePaint, icePaint;
    public Transform BlueCover, RedCover;
    public Transform[] Rounds = new Transform[MagazineSize];
    /// <summary>
    /// The open poses are captured in Awake, and the travels are offsets in each cover's parent
    /// space that Close scales by the closure amount.
    /// </summary>
    Vector3 blueOpen, redOpen, blueTravel, redTravel, blueScale, redScale, blueClosedScale, redClosedScale;
    float closure;
    /// <summary>
    /// Keyed by source mesh and never cleared, so all flight clones of the same round mesh share
    /// one doubled mesh.
    /// </summary>
    static readonly Dictionary<Mesh,Mesh> flightMeshes=new Dictionary<Mesh,Mesh>();
    /// <summary>
    /// Builds a two-sided copy: the vertices are duplicated, the second half gets negated normals
    /// and flipped tangent w, and each triangle is repeated on those copies with reversed winding.
    /// With v=100, triangle (0,1,2) also yields (100,102,101).
    /// </summary>
    static Mesh FlightMesh(Mesh source)
    {
        if(source==null)return null;
        if(flightMeshes.TryGetValue(source,out Mesh existing))return existing;
        int v=source.vertexCount;
        var vertices=source.vertices;var normals=source.normals;var uv=source.uv;var tangents=source.tangents;
        var result=new Mesh{name=source.name+" · vuelo visible por ambos lados"};
        // Doubling can pass the 16-bit index limit, e.g. 40000 source vertices become 80000.
        if(v*2>ushort.MaxValue)result.indexFormat=UnityEngine.Rendering.IndexFormat.UInt32;
        var verticesCopy=new Vector3[v*2];System.Array.Copy(vertices,verticesCopy,v);System.Array.Copy(vertices,0,verticesCopy,v,v);result.vertices=verticesCopy;
        // An attribute is copied only when it has one entry per vertex; otherwise it is left unset
        // on the result.
        if(normals.Length==v)
        {
            var normalsCopy=new Vector3[v*2];
            for(int i=0;i<v;i++){normalsCopy[i]=normals[i];normalsCopy[i+v]=-normals[i];}
            result.normals=normalsCopy;
        }
        if(uv.Length==v)
        {
            var uvCopy=new Vector2[v*2];System.Array.Copy(uv,uvCopy,v);System.Array.Copy(uv,0,uvCopy,v,v);result.uv=uvCopy;
        }
        if(tangents.Length==v)
        {
            var tangentsCopy=new Vector4[v*2];
            for(int i=0;i<v;i++){tangentsCopy[i]=tangents[i];tangentsCopy[i+v]=new Vector4(tangents[i].x,tangents[i].y,tangents[i].z,-tangents[i].w);}
            result.tangents=tangentsCopy;
        }
        result.subMeshCount=source.subMeshCount;
        for(int submesh=0;submesh<source.subMeshCount;submesh++)
        {
            var triangles=source.GetTriangles(submesh);
            var doubled=new int[triangles.Length*2];System.Array.Copy(triangles,doubled,triangles.Length);
            for(int i=0;i<triangles.Length;i+=3)
            {
                doubled[triangles.Length+i]=triangles[i]+v;
                doubled[triangles.Length+i+1]=triangles[i+2]+v;
                doubled[triangles.Length+i+2]=triangles[i+1]+v;
            }
            result.SetTriangles(doubled,submesh);
        }
        // Without usable source normals, normals are computed from the doubled triangles instead.
        if(normals.Length!=v)result.RecalculateNormals();
        // The duplicated geometry occupies the same space, so the source bounds still fit.
        result.bounds=source.bounds;
        flightMeshes[source]=result;
        return result;
    }
    void Awake()
    {
        foreach(Transform child in GetComponentsInChildren<Transform>(true))
        {
            if(child.name=="CoverBlue")BlueCover=child;
            if(child.name=="CoverRed")RedCover=child;
            // "RocketRound" is 11 characters, so "RocketRound7" gives index 7; names with
            // non-numeric or out-of-range suffixes are ignored.
            if(child.name.StartsWith("RocketRound") && int.TryParse(child.name.Substring(11),out int index) && index>=0 && index<MagazineSize)Rounds[index]=child;
        }
        for(int i=0;i<MagazineSize;i++)if(Rounds[i]!=null)
        {
            RestoreLoaded(Rounds[i]);
            Paint(Rounds[i].gameObject,Ice(i));
        }
        if(BlueCover!=null&&RedCover!=null)
        {
            blueOpen=BlueCover.localPosition;redOpen=RedCover.localPosition;blueScale=BlueCover.localScale;redScale=RedCover.localScale;
            // LocalBounds needs every round present with a MeshFilter; the union is measured in
            // the launcher's own local space.
            Bounds all=LocalBounds(Rounds[0]);for(int i=1;i<MagazineSize;i++)all.Encapsulate(LocalBounds(Rounds[i]));float middle=all.center.y;
            // Blue spans from 0.11 below the rack's middle to 0.035 above its top, and red mirrors
            // it downward, so the closed covers overlap by 0.22 around the middle.
            Calibrate(BlueCover,middle-.11f,all.max.y+.035f,out blueClosedScale,out blueTravel);
            Calibrate(RedCover,all.min.y-.035f,middle+.11f,out redClosedScale,out redTravel);
            // Adds a 0.006 offset along the launcher's forward axis to blue's closed position,
            // converted into the cover parent's space.
            blueTravel+=BlueCover.parent.InverseTransformVector(transform.TransformVector(Vector3.forward*.006f));
        }
    }
    static void RestoreLoaded(Transform round)
    {
        var trappedScaleComponent = round.GetComponent<RocketMissileScaled>();
        if (trappedScaleComponent != null) { round.localScale /= LegacyLoadedScale; Destroy(trappedScaleComponent); }
        // Skipped while the scale is 1, since multiplying would change nothing.
        if (!Mathf.Approximately(LoadedMissileScale, 1.0f)) round.localScale *= LoadedMissileScale;
    }
    static readonly Color FireColor=new Color(.9f,.08f,.06f,1),IceColor=new Color(.1f,.38f,1,1);
    /// <summary>
    /// Every material slot is replaced by one shared untextured copy, and the colour goes into a
    /// per-slot property block, so one material can still show either tint. Particle, trail and
    /// line renderers keep their own materials.
    /// </summary>
    static void Paint(GameObject missile,bool ice)
    {
        Color tint=ice?IceColor:FireColor;var block=new MaterialPropertyBlock();
        foreach(var painted in missile.GetComponentsInChildren<Renderer>(true))
        {
            if(painted is ParticleSystemRenderer||painted is TrailRenderer||painted is LineRenderer) continue;
            var materials=painted.sharedMaterials;
            for(int i=0;i<materials.Length;i++)
            {
                var old=materials[i];if(old==null)continue;
                var paint=ice?icePaint:firePaint;
                if(paint==null)
                {
                    paint=new Material(old){name=ice?"Rocket209 azul completo":"Rocket209 rojo completo"};
                    if(paint.HasProperty("_MainTex")) paint.SetTexture("_MainTex",null);
                    if(paint.HasProperty("_BaseMap")) paint.SetTexture("_BaseMap",null);
                    if(ice)icePaint=paint;else firePaint=paint;
                }
                materials[i]=paint;
                painted.GetPropertyBlock(block,i);
                if(paint.HasProperty("_BaseColor"))block.SetColor("_BaseColor",tint);
                if(paint.HasProperty("_Color"))block.SetColor("_Color",tint);
                painted.SetPropertyBlock(block,i);
            }
            painted.sharedMaterials=materials;
        }
    }
    /// <summary>
    /// Moves the eight corners of the mesh bounds into the launcher's local space and encloses
    /// them; bits 1, 2 and 4 of i pick each axis sign, e.g. i=5 is (+x,-y,+z). A rotated part
    /// therefore gets a box larger than its mesh.
    /// </summary>
    Bounds LocalBounds(Transform part)
    {
        var mesh=part.GetComponent<MeshFilter>().sharedMesh.bounds;
        var result=new Bounds();bool first=true;
        for(int i=0;i<8;i++)
        {
            Vector3 c=mesh.center+Vector3.Scale(mesh.extents,new Vector3((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1));
            c=transform.InverseTransformPoint(part.TransformPoint(c));
            if(first){result=new Bounds(c,Vector3.zero);first=false;}else result.Encapsulate(c);
        }
        return result;
    }
    /// <summary>
    /// Picks the cover's local axis most aligned with the launcher's up and stretches it so the
    /// cover's launcher-space height equals top-bottom; height 0.5 for a 0.8 span gives factor 1.6.
    /// The travel moves the stretched centre to the span's midpoint, then the open scale is
    /// restored.
    /// </summary>
    void Calibrate(Transform cover,float bottom,float top,out Vector3 closedScale,out Vector3 travel)
    {
        var openScale=cover.localScale;var b=LocalBounds(cover);
        int axis=0;float best=0;
        for(int a=0;a<3;a++)
        {
            var direction=Vector3.zero;direction[a]=1;
            float alignment=Mathf.Abs(Vector3.Dot(cover.TransformDirection(direction),transform.up));
            if(alignment>best){best=alignment;axis=a;}
        }
        closedScale=openScale;
        closedScale[axis]*=(top-bottom)/Mathf.Max(.001f,b.size.y);
        cover.localScale=closedScale;b=LocalBounds(cover);
        travel=cover.parent.InverseTransformVector(transform.TransformVector(Vector3.up*((top+bottom)*.5f-b.center.y)));
        cover.localScale=openScale;
    }
    /// <summary>
    /// Rounds alternate in groups of three: 0-2 ice, 3-5 fire, 6-8 ice, 9-11 fire; index 7 gives
    /// 7/3=2, even, so ice.
    /// </summary>
    public static bool Ice(int index) => ((index / 3) % 2) == 0;
    public float Closure => closure;
    /// <summary>
    /// Closure 0 is the open pose and 1 the calibrated closed pose; 0.5 sets both position and
    /// scale halfway.
    /// </summary>
    public void Close(float amount)
    {
        closure=Mathf.Clamp01(amount);
        if(BlueCover!=null){BlueCover.localPosition=blueOpen+blueTravel*closure;BlueCover.localScale=Vector3.Lerp(blueScale,blueClosedScale,closure);}
        if(RedCover!=null){RedCover.localPosition=redOpen+redTravel*closure;RedCover.localScale=Vector3.Lerp(redScale,redClosedScale,closure);}
    }
    /// <summary>
    /// Shows the last count rounds: count 4 leaves indices 8-11 visible, so rounds disappear from
    /// index 0 upward as they are fired.
    /// </summary>
    public void Ammo(int count)
    {
        for(int i=0;i<MagazineSize;i++)if(Rounds[i]!=null)Rounds[i].gameObject.SetActive(i>=MagazineSize-count);
    }
    public bool RockBakedRoundOrigins { get; set; }
    /// <summary>
    /// The RocketFlightScaled marker makes repeat calls return early, so the 1.44 scale and the
    /// mesh swap are applied once per clone.
    /// </summary>
    public static void ApplyFlightScale(GameObject clone)
    {
        if (clone.GetComponent<RocketFlightScaled>()!=null) return;
        clone.transform.localScale *= FlightMissileScale;
        clone.AddComponent<RocketFlightScaled>();
        foreach (var shape in clone.GetComponentsInChildren<MeshFilter>(true)) shape.sharedMesh=FlightMesh(shape.sharedMesh);
        foreach (var trail in clone.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = trail.main;
            main.scalingMode = ParticleSystemScalingMode.Local;
        }
    }
    /// <summary>
    /// Returns null for an out-of-range index or a missing round. The clone copies the round's
    /// world pose, and because it has no parent, its lossy scale becomes its local scale; it is
    /// activated even when the round is hidden.
    /// </summary>
    public GameObject Shot(int index)
    {
        if(index<0||index>=MagazineSize||Rounds[index]==null)return null;
        var source=Rounds[index];
        var clone=Object.Instantiate(source.gameObject);clone.name=Ice(index)?"Misil de hielo · prueba visual":"Misil de fuego · prueba visual";
        clone.transform.SetPositionAndRotation(source.position,source.rotation);
        clone.transform.localScale=source.lossyScale;clone.SetActive(true);Paint(clone,Ice(index));
        ApplyFlightScale(clone);
        // Moves the spawn point to the front centre (maximum z) of the round's bounds in launcher
        // space.
        if(RockBakedRoundOrigins)
        {
            var bounds=LocalBounds(source);
            clone.transform.position=transform.TransformPoint(new Vector3(bounds.center.x,bounds.center.y,bounds.max.z));
        }
        return clone;
    }
}
public sealed class RocketMissileScaled : MonoBehaviour {}
public sealed class RocketFlightScaled : MonoBehaviour {}
/// <summary>
/// Side 0 is the left launcher and side 1 the right; every per-side array has two entries.
/// </summary>
public sealed class RocketLuncherWeapon : MonoBehaviour, IManualReloadWeapon
{
    PracticeTarget health;
    /// <summary>
    /// slot and builtEnergy record what the current mounts were built for; -1 forces a build on the
    /// first Configure.
    /// </summary>
    RocketLuncherVisual[] visuals=new RocketLuncherVisual[2];int slot=-1,builtEnergy=-1;
    public int SeriesEnergy { get; private set; } = 6;
    public const int Energy=6,MagazineSize=12;
    public const float Range=100,Reload=8,BlastRadius=3.5f,ShotInterval=0.2f,FlightSpeed=50f;
    readonly int[] ammo=new int[]{MagazineSize,MagazineSize};
    /// <summary>
    /// reload holds the Time.time at which an empty side may refill, and next the earliest time of
    /// its next shot.
    /// </summary>
    readonly float[] reload=new float[2],next=new float[2];
    /// <summary>
    /// burst keeps a side firing after the trigger is released until its magazine is empty.
    /// </summary>
    readonly bool[] held=new bool[2],firing=new bool[2],burst=new bool[2];
    public int Copies { get; private set; }
    public Transform Rig { get; private set; }
    /// <summary>
    /// Creates the inactive Rig that Configure fills and toggles.
    /// </summary>
    public void Initialize(Transform turret)
    {
        health=GetComponent<PracticeTarget>();
        Rig=new GameObject("Rocket Luncher · módulos").transform;Rig.SetParent(turret,false);Rig.gameObject.SetActive(false);
    }
    /// <summary>
    /// Hides the rig when there is no profile or the selection uses no rocket. Mounts are rebuilt
    /// only when the selection or energy changes, or nothing has been built yet. Selection 2 uses
    /// side-specific prefabs on seats; the others use RocketLuncher6. Ammo is reset on every call.
    /// </summary>
    public void Configure(int selected)
    {
        var profile=health?.Pilot?.Profile;bool rocket=profile!=null&&profile.UsesRocket(selected);
        Rig.gameObject.SetActive(rocket);if(!rocket)return;
        Copies=profile.RocketUnits(selected);
        SeriesEnergy=profile.RocketEnergy(selected);
        if(slot!=selected||builtEnergy!=SeriesEnergy||visuals[0]==null)
        {
            // Destroy is deferred to the end of the frame, so old mounts are deactivated first to
            // vanish at once.
            foreach(Transform old in Rig){old.gameObject.SetActive(false);Object.Destroy(old.gameObject);}
            for(int side=0;side<2;side++)
            {
                var mount=new GameObject(side==0?"Rocket Luncher izquierda":"Rocket Luncher derecha").transform;
                mount.SetParent(Rig,false);
                var box=Object.Instantiate(Resources.Load<GameObject>(
                    selected==2?(side==0?"RockApprovedRocket":"RockApprovedRocketRight"):"RocketLuncher6"),mount,false);
                box.transform.localPosition=Vector3.zero;box.transform.localScale=Vector3.one;
                mount.localPosition=WeaponMountAdapter.WeaponPosition(selected,side,Energy);
                mount.localScale=Vector3.one*WeaponVisualScale.ForEnergy(Energy);
                visuals[side]=box.GetComponent<RocketLuncherVisual>();
                // Overwrites the generic position and scale set just above with seat-based ones.
                if(selected==2)
                {
                    mount.localPosition=BallVisual.WeaponSeat(side);
                    mount.localScale=Vector3.one*RockApprovedVisual.RocketScale;
                    mount.gameObject.AddComponent<RockWeaponSeat>().Initialize(side);
                    visuals[side].RockBakedRoundOrigins=true;
                }
                else StarterWeaponMount.FitRocket(mount,selected,side);
                WeaponSizePolicy.ApplyMountedLength(mount,box.transform,new[]{box.transform},0.7f);
                foreach(var child in mount.GetComponentsInChildren<Transform>(true))child.gameObject.layer=8;
            }
            slot=selected;builtEnergy=SeriesEnergy;
        }
        // Copies 1 shows only the left mount; Copies 0 hides both.
        for(int side=0;side<2;side++)visuals[side].transform.parent.gameObject.SetActive(side<Copies);
        ResetWeapons();
    }
    public int Ammo(int side)=>side<Copies?ammo[side]:0;
    public float ReloadRemaining(int side)=>Mathf.Max(0,reload[side]-Time.time);
    public bool Firing(int side)=>side<Copies&&(firing[side]||burst[side]);
    void Refill(int side)
    {
        // Refills only an empty side whose timer has passed, always to the full 12.
        if(ammo[side]==0&&Time.time>=reload[side]){ammo[side]=MagazineSize;if(visuals[side]!=null)visuals[side].Ammo(MagazineSize);}
    }
    public bool ManualReload(int side)
    {
        // Returns false for an unused side, a full magazine or a reload already pending.
        if(side<0||side>=Copies)return false;
        Refill(side);
        if(ammo[side]>=MagazineSize||ReloadRemaining(side)>0)return false;
        // A deliberate reload complements the ordinary 8 s empty-magazine timer;
        // it cannot be canceled by continuing to hold the trigger.
        ammo[side]=0;reload[side]=Time.time+Reload;held[side]=firing[side]=burst[side]=false;
        if(visuals[side]!=null)visuals[side].Ammo(0);
        return true;
    }
    /// <summary>
    /// Fills both magazines, clears timers and burst state, and opens the covers instantly.
    /// </summary>
    public void ResetWeapons()
    {
        for(int i=0;i<2;i++){ammo[i]=MagazineSize;reload[i]=next[i]=0;held[i]=firing[i]=burst[i]=false;if(visuals[i]!=null){visuals[i].Ammo(MagazineSize);visuals[i].Close(0);}}
    }
    /// <summary>
    /// Empties both sides and starts their timers without touching the visuals; the next Fire call
    /// brings the rack display and covers up to date.
    /// </summary>
    public void EMP() { for (int i = 0; i < 2; i++) { ammo[i] = 0; reload[i] = Time.time + Reload; held[i] = firing[i] = burst[i] = false; } }
    /// <summary>
    /// Stops when there is no profile, the slot uses no rocket or the owner is dead. For each
    /// active side, a trigger press starts a burst. Being locked blocks starting a burst and firing
    /// a shot, but does not clear a burst already under way.
    /// </summary>
    public void Fire(bool left, bool right, Ray aim)
    {
        AngelMountPose.Sync(health);
        if (health?.Pilot?.Profile == null || !health.Pilot.Profile.UsesRocket(slot) || !health.IsAlive) return;
        int energy = health.Pilot.Profile.RocketEnergy(slot);
        int stars = health.Pilot.Profile.RocketStars(energy);
        bool maxed = health.Pilot.Profile.RocketMaxed(energy);
        float blast = HangarProfile.RocketBlastRadius(energy, stars, maxed);
        for (int i = 0; i < Copies; i++)
        {
            bool requested = i == 0 ? left : right;firing[i]=false;Refill(i);
            bool locked=health.IsStunned||PrismaOverheat.Blocked(this)||health.GetComponent<DeathAngelAbility>()?.Returning==true;
            if(!locked&&requested&&ammo[i]>0)burst[i]=true;
            if(!locked&&burst[i]&&ammo[i]>0&&Time.time>=next[i])
            {
                // The round index counts up as ammo falls: ammo 12 fires round 0, and ammo 5 fires
                // round 7.
                int number=MagazineSize-ammo[i];var shell=visuals[i].Shot(number);
                if(shell!=null)RocketLuncherProjectile.Launch(
                    shell,(CombatAim.Point(aim,health.Team)-shell.transform.position).normalized,health,
                    RocketLuncherVisual.Ice(number),HangarProfile.RocketRoundDamage(energy,stars,number,maxed),energy,blast);
                // The spacing starts from the 0.2 s ShotInterval and passes through
                // SpecterCurse.Delay.
                ammo[i]--;next[i]=Time.time+SpecterCurse.Delay(health,ShotInterval);firing[i]=true;
                // The last round ends the burst and starts the 8 s refill timer.
                if(ammo[i]==0){burst[i]=false;reload[i]=Time.time+Reload;}
            }
            held[i]=requested;visuals[i].Ammo(ammo[i]);
            // Moves the covers at 3 units per second, about a third of a second to close fully
            // once empty and to reopen after a refill.
            visuals[i].Close(Mathf.MoveTowards(visuals[i].Closure,ammo[i]==0?1:0,Time.deltaTime*3));
        }
    }
}
