/*
 * Scene marker components, one per map namespace, each with the same public fields and a
 * map-specific kind enum, plus two animation components for Estero del Sol. The markers have no
 * methods and only hold serialized values. DisallowMultipleComponent keeps each marker type to one
 * per GameObject. EsteroAgua scrolls the texture offset of a shared material every frame, and
 * EsteroGaviota places its object on an elliptical orbit with a vertical wave, computed by the
 * static Pose from elapsed time.
 */
using UnityEngine;

namespace PuebloEnTerrazas
{
    /// <summary>
    /// This kind set, shared by the Pt, Ob, Jv and Tc enums, has SpawnZoneExample and BaseExit
    /// where the others have Beacon, DeployZone and NavHint.
    /// </summary>
    public enum PtMarkerKind { Bounds, Spawn, SpawnZoneExample, RoutePoint, BaseExit }

    [DisallowMultipleComponent]
    public sealed class PtMarker : MonoBehaviour
    {
        public PtMarkerKind kind;
        public string id;          // estable; el nombre de la GameObject
        public int team;           // 0 neutro · 1/2 bando
        public float radius;
        public string group;
        public int order;
        public string note;
    }
}

namespace ObservatorioDelEclipse
{
    public enum ObMarkerKind { Bounds, Spawn, SpawnZoneExample, RoutePoint, BaseExit }

    [DisallowMultipleComponent]
    public sealed class ObMarker : MonoBehaviour
    {
        public ObMarkerKind kind;
        public string id;          // estable; el nombre de la GameObject
        public int team;           // 0 neutro · 1/2 bando
        public float radius;
        public string group;
        public int order;
        public string note;
    }
}

namespace Mina
{
    public enum MinaMarkerKind { Bounds, Beacon, Spawn, RoutePoint, ViewPost, DeployZone, NavHint }

    [DisallowMultipleComponent]
    public sealed class MinaMarker : MonoBehaviour
    {
        public MinaMarkerKind kind;
        public string id;          // estable; el nombre de la GameObject
        public int team;           // 0 neutro · 1/2 bando
        public float radius;
        public string group;
        public int order;
        public string note;
    }
}

namespace JardinDeVapor
{
    public enum JvMarkerKind { Bounds, Spawn, SpawnZoneExample, RoutePoint, BaseExit }

    [DisallowMultipleComponent]
    public sealed class JvMarker : MonoBehaviour
    {
        public JvMarkerKind kind;
        public string id;          // estable; el nombre de la GameObject
        public int team;           // 0 neutro · 1/2 bando
        public float radius;
        public string group;
        public int order;
        public string note;
    }
}

namespace FundicionAbandonada
{
    /// <summary>
    /// Gate takes the place that ViewPost has in the Mina, Concordia and Astillero kind sets.
    /// </summary>
    public enum FundMarkerKind { Bounds, Beacon, Spawn, RoutePoint, Gate, DeployZone, NavHint }

    [DisallowMultipleComponent]
    public sealed class FundMarker : MonoBehaviour
    {
        public FundMarkerKind kind;
        public string id;          // estable; el nombre de la GameObject
        public int team;           // 0 neutro · 1/2 bando
        public float radius;
        public string group;
        public int order;
        public string note;
    }
}

namespace EsteroDelSol
{
    public enum EsteroMarkerKind { Bounds, Beacon, Spawn, RoutePoint, Gate, DeployZone, NavHint }

    [DisallowMultipleComponent]
    public sealed class EsteroAgua : MonoBehaviour
    {
        /// <summary>
        /// Offset change per second in UV units; at 0.012 and 0.007 one full wrap takes about 83 s
        /// on x and 143 s on y.
        /// </summary>
        public Vector2 velocidad = new Vector2(0.012f, 0.007f);
        private Renderer rend;
        /// <summary>
        /// Each instance keeps its own offset but writes it to the shared material, so with several
        /// on one material the last to update each frame sets it.
        /// </summary>
        private Vector2 off;

        void Awake() { rend = GetComponent<Renderer>(); }

        void Update()
        {
            if (rend == null) return;
            off += velocidad * Time.deltaTime;
            // Wrapping to [0,1) keeps the offset small so float precision holds over long runs:
            // 1.25 becomes 0.25 and -0.25 becomes 0.75.
            off.x -= Mathf.Floor(off.x);
            off.y -= Mathf.Floor(off.y);
            // sharedMaterial: el agua es UN material compartido.
            rend.sharedMaterial.mainTextureOffset = off;
        }
    }

    [DisallowMultipleComponent]
    public sealed class EsteroGaviota : MonoBehaviour
    {
        public Vector3 centro = Vector3.zero;
        public float radioX = 60f;
        public float radioZ = 40f;
        public float altura = 30f;
        public float velocidadAngular = 0.1f;
        public float ondulacion = 1.5f;
        public float fase;

        // Pose y velocidad de la orbita. Metodo estatico para que el mismo calculo
        // se pueda usar fuera de la escena.
        public static Vector3 Pose(Vector3 c, float rx, float rz, float h, float w,
            float fase, float ond, float t, out Vector3 vel)
        {
            // Angle grows linearly with time; with w = 0.1 rad/s a lap takes 2π/0.1 ≈ 62.8 s, and
            // sin(3a) gives three vertical waves per lap.
            float a = fase + w * t;
            Vector3 p = new Vector3(
                c.x + Mathf.Cos(a) * rx,
                c.y + h + Mathf.Sin(a * 3f) * ond,
                c.z + Mathf.Sin(a) * rz
            );
            // vel is the time derivative of p, so it points along the path; e.g. cos(a)·rx
            // differentiates to −sin(a)·rx·w.
            vel = new Vector3(-Mathf.Sin(a) * rx * w,
                               Mathf.Cos(a * 3f) * 3f * w * ond,
                               Mathf.Cos(a) * rz * w);
            return p;
        }

        void Update()
        {
            Vector3 vel;
            // Pose depends only on Time.time, so birds with equal parameters overlap exactly; a
            // different fase spreads them along the orbit.
            Vector3 p = Pose(centro, radioX, radioZ, altura,
                velocidadAngular, fase, ondulacion, Time.time, out vel);
            transform.position = p;
            // LookRotation needs a non-zero direction, so a still bird, e.g. w = 0, keeps its last
            // rotation; otherwise it faces its velocity and rolls −12° about its own forward axis.
            if (vel.sqrMagnitude > 0.0001f)
                transform.rotation = Quaternion.LookRotation(vel.normalized, Vector3.up)
                    * Quaternion.Euler(0f, 0f, -12f);
        }
    }

    [DisallowMultipleComponent]
    public sealed class EsteroMarker : MonoBehaviour
    {
        public EsteroMarkerKind kind;
        public string id;          // estable; el nombre de la GameObject
        public int team;           // 0 neutro · 1/2 bando
        public float radius;
        public string group;
        public int order;
        public string note;
    }
}

namespace Concordia
{
    public enum ConcordiaMarkerKind { Bounds, Beacon, Spawn, RoutePoint, ViewPost, DeployZone, NavHint }

    [DisallowMultipleComponent]
    public sealed class ConcordiaMarker : MonoBehaviour
    {
        public ConcordiaMarkerKind kind;
        public string id;          // estable; el nombre de la GameObject
        public int team;           // 0 neutro · 1/2 bando
        public float radius;
        public string group;
        public int order;
        public string note;
    }
}

namespace Concordia034
{
    /// <summary>
    /// These names repeat Concordia's; importing both namespaces in one file makes them ambiguous.
    /// </summary>
    public enum ConcordiaMarkerKind { Bounds, Beacon, Spawn, RoutePoint, ViewPost, DeployZone, NavHint }

    [DisallowMultipleComponent]
    public sealed class ConcordiaMarker : MonoBehaviour
    {
        public ConcordiaMarkerKind kind;
        public string id;          // estable; el nombre de la GameObject
        public int team;           // 0 neutro · 1/2 bando
        public float radius;
        public string group;
        public int order;
        public string note;
    }
}

namespace AstilleroOrbital
{
    public enum AstilleroMarkerKind { Bounds, Beacon, Spawn, RoutePoint, ViewPost, DeployZone, NavHint }

    [DisallowMultipleComponent]
    public sealed class AstilleroMarker : MonoBehaviour
    {
        public AstilleroMarkerKind kind;
        public string id;          // estable; el nombre de la GameObject
        public int team;           // 0 neutro · 1/2 bando
        public float radius;
        public string group;
        public int order;
        public string note;
    }
}

namespace TerminalDeCarga
{
    public enum TcMarkerKind { Bounds, Spawn, SpawnZoneExample, RoutePoint, BaseExit }
}
