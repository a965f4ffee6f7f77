/*
 * Holds StarBreakerPorts, a plain array of launcher point transforms, and StarBreakerStatusIcon,
 * which shows a purple star on a mech while it carries Star Breaker nanobots. The icon is added
 * through Ensure or ApplyRemote. Each LateUpdate decides its visibility from either the local
 * effect timer or a remote deadline tied to a deployment id. Its quad and material are built
 * lazily and shared by all icons.
 */
using UnityEngine;

/// <summary>Puertos reales del lanzador.</summary>
public sealed class StarBreakerPorts : MonoBehaviour { public Transform[] Points; }

/// <summary>Indicador físico de nanobots en todos los clientes.</summary>
public sealed class StarBreakerStatusIcon : MonoBehaviour
{
    public bool IsVisible => icon != null && icon.gameObject.activeSelf;
    static Mesh sharedMesh;
    static Material sharedMaterial;
    PracticeTarget actor; CharacterController body; Transform icon; Camera view;
    bool remote; float remoteUntil; int deployment;
    public static StarBreakerStatusIcon Ensure(PracticeTarget target)
    {
        // Returns null when effects are not rendered, so callers must accept no icon.
        if (target==null || !ForjaProjectile.RenderEffects) return null;
        var existing=target.GetComponent<StarBreakerStatusIcon>();
        return existing!=null ? existing : target.gameObject.AddComponent<StarBreakerStatusIcon>();
    }
    public static void ApplyRemote(PracticeTarget target, float remaining)
    {
        var icon = target!=null ? target.GetComponent<StarBreakerStatusIcon>() : null;
        // An icon is created for a remote update only when time remains; a zero update on an
        // unmarked mech does nothing.
        if (icon==null && remaining>0f) icon=Ensure(target);
        if (icon==null) return;
        // Once set, remote stays true, so from then on only this unscaled-time deadline counts,
        // and only for the same deployment.
        icon.remote=true; icon.deployment=target.DeploymentId; icon.remoteUntil=Time.unscaledTime+Mathf.Max(0f,remaining);
    }
    void Awake() { actor=GetComponent<PracticeTarget>(); body=GetComponent<CharacterController>(); }
    void Create()
    {
        if (sharedMaterial==null)
        {
            var star=Resources.Load<Texture2D>("StarBreakerIndicator/StarPurple");
            var shader=Resources.Load<Shader>("OverheatIndicator/OverheatStatus");
            // Without both resources no icon is made, and LateUpdate retries every frame while the
            // effect is active.
            if (star==null || shader==null) return;
            sharedMaterial=new Material(shader){ mainTexture=star };
        }
        if (sharedMesh==null)
        {
            sharedMesh=new Mesh{ name="Star Breaker · indicador compartido" };
            sharedMesh.vertices=new[]{new Vector3(-.5f,-.5f,0), new Vector3(.5f,-.5f,0), new Vector3(.5f,.5f,0), new Vector3(-.5f,.5f,0)};
            sharedMesh.uv=new[]{Vector2.zero,Vector2.right,Vector2.one,Vector2.up};
            sharedMesh.triangles=new[]{0,2,1,0,3,2};
            // UploadMeshData(true) discards the CPU copy, so the shared quad can no longer be
            // edited.
            sharedMesh.RecalculateBounds(); sharedMesh.UploadMeshData(true);
        }
        var go=new GameObject("Indicador nanobots Star Breaker morado"){ layer=2 };
        icon=go.transform; icon.SetParent(transform,false); icon.localScale=Vector3.one*1.05f;
        go.AddComponent<MeshFilter>().sharedMesh=sharedMesh;
        var r=go.AddComponent<MeshRenderer>(); r.sharedMaterial=sharedMaterial; r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows=false;
        MechStatusIconLayout.Register(actor,MechStatusKind.StarBreaker,icon);
    }
    void LateUpdate()
    {
        // The icon is created only the first time the effect is active, then shown or hidden as
        // the state changes.
        bool active=actor!=null && actor.IsAlive && (remote ? deployment==actor.DeploymentId && Time.unscaledTime<remoteUntil : actor.StarBreakerEffectRemaining>0f);
        if (active && icon==null) Create();
        if (icon==null) return;
        if (icon.gameObject.activeSelf!=active) icon.gameObject.SetActive(active);
    }
}
