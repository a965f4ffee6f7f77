/*
 * Fits a weapon anchor onto its socket. It mirrors a right-side LegionBarrelHeat, replaces the
 * previous pin, and optionally rescales. It aligns the anchor to its parent and seats its rendered
 * bounds just above the socket. It then builds a steel bearing and pin and binds
 * StarterMountFollow. Repeat calls are handled: a marker stops double mirroring and the old pin is
 * found by name and removed.
 */
using UnityEngine;

/// <summary>
/// Marks a LegionBarrelHeat already mirrored for the right side.
/// </summary>
public sealed class AracnidoRightLegion : MonoBehaviour { }

public static class AracnidoMount
{
    public static void Fit(Transform anchor, int side, int energy, float multiplier, bool preserve)
    {
        Transform socket=StarterWeaponMount.FindSocket(anchor,8,side); if(socket==null) throw new System.InvalidOperationException("Falta anclaje Arácnido");
        LegionBarrelHeat heat=anchor.GetComponentInChildren<LegionBarrelHeat>(true); if(side==1 && heat!=null && heat.GetComponent<AracnidoRightLegion>()==null) { heat.transform.localScale=Vector3.Scale(heat.transform.localScale,new Vector3(-1,1,1)); heat.gameObject.AddComponent<AracnidoRightLegion>(); }
        // Destroy only works in play mode, so the editor uses DestroyImmediate; deactivating first
        // hides the old pin until the deferred Destroy runs.
        Transform oldPin=anchor.Find("Pin y balero integrado"); if(oldPin!=null) { oldPin.gameObject.SetActive(false); if(Application.isPlaying) Object.Destroy(oldPin.gameObject); else Object.DestroyImmediate(oldPin.gameObject); }
        if(anchor.GetComponentInChildren<NemesisRevolverVisual>(true)!=null) foreach(Transform child in anchor.GetComponentsInChildren<Transform>(true)) if(child.name=="FixedMount") child.gameObject.SetActive(false);
        // Scale factor is 0.85·multiplier over LongestMetres, both guarded from zero: multiplier 1
        // and 1.7 gives 0.5. The rotation assignment sits outside the if and always runs.
        if(!preserve) anchor.localScale*=0.85f*Mathf.Max(0.01f,multiplier)/Mathf.Max(0.001f,WeaponSizePolicy.LongestMetres(anchor,null)); anchor.rotation=anchor.parent.rotation;
        MeshRenderer[] renderers=anchor.GetComponentsInChildren<MeshRenderer>(true); Bounds bounds=new Bounds(); bool first=true;
        Quaternion inverse=Quaternion.Inverse(anchor.rotation);
        // Bounds are gathered in the anchor's rotation frame at world scale from mesh-bound
        // corners. Hidden FixedMount parts and anything under StarterMountMaterial are skipped,
        // which covers an old pin still awaiting deferred Destroy.
        foreach(MeshRenderer renderer in renderers) { if(renderer.name=="FixedMount" && !renderer.gameObject.activeSelf) continue; if(renderer.GetComponentInParent<StarterMountMaterial>()!=null) continue; Mesh mesh=renderer.GetComponent<MeshFilter>()?.sharedMesh; if(mesh==null) continue; Bounds local=mesh.bounds; for(int corner=0;corner<8;corner++){Vector3 p=local.center+Vector3.Scale(local.extents,new Vector3((corner&1)==0?-1:1,(corner&2)==0?-1:1,(corner&4)==0?-1:1)); Vector3 q=inverse*(renderer.transform.TransformPoint(p)-anchor.position); if(first){bounds=new Bounds(q,Vector3.zero);first=false;}else bounds.Encapsulate(q);} }
        // Afterwards the bounds centre sits at socket + up·(extents.y + 0.02), so the lowest point
        // is 2 cm above the socket.
        anchor.position+=socket.position+anchor.up*(bounds.extents.y+.02f)-(anchor.position+anchor.rotation*bounds.center);
        Transform pin=new GameObject("Pin y balero integrado").transform; pin.SetParent(anchor,true); pin.position=socket.position; pin.rotation=anchor.rotation;
        Material steel=new Material(Shader.Find("Standard")){color=new Color(.18f,.22f,.25f)};
        steel.SetFloat("_Metallic",.85f);
        void Straight(string name,Vector3 centre,float d,float h)
        {
            GameObject c=GameObject.CreatePrimitive(PrimitiveType.Cylinder); c.name=name;c.layer=8;
            Collider collider=c.GetComponent<Collider>(); collider.enabled=false; if(Application.isPlaying) Object.Destroy(collider); else Object.DestroyImmediate(collider);
            // Unity's cylinder primitive is 2 units tall and 1 wide, so scale (d, h/2, d) gives
            // diameter d and height h; parenting keeps the world transform.
            c.transform.position=centre; c.transform.rotation=pin.rotation; c.transform.localScale=new Vector3(d,h*.5f,d); c.transform.SetParent(pin,true); c.GetComponent<Renderer>().sharedMaterial=steel;
        }
        // Owned hands the material to StarterMountMaterial, whose presence also keeps this pin out
        // of later bounds passes.
        pin.gameObject.AddComponent<StarterMountMaterial>().Owned=steel;
        Straight("Balero Arácnido sobre unión del torso",socket.position,.36f,.1f);
        // The pin stands 3.5 cm above the bearing's centre.
        Straight("Pin Arácnido retenido",socket.position+anchor.up*.035f,.2f,.16f);
        (anchor.TryGetComponent(out StarterMountFollow starterMountFollow) ? starterMountFollow : anchor.gameObject.AddComponent<StarterMountFollow>()).Bind(socket,pin);
    }
}
