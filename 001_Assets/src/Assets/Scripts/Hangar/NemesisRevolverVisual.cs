using UnityEngine;

/// <summary>
/// Tambor giratorio del lanzador Némesis: seis recámaras con su dardo cargado. Cada disparo gira el tambor
/// un sexto de vuelta y sale por la recámara siguiente; la munición visible sigue al cargador.
/// </summary>
public sealed class NemesisRevolverVisual : MonoBehaviour
{
    public Transform Cylinder;
    public Transform[] Chambers;
    const float Radius = .09f;
    GameObject[] darts;
    int next;

    void Awake() => Prepare();

    void Prepare()
    {
        if (darts != null) return;
        if (Cylinder == null)
        {
            Cylinder = new GameObject("Tambor").transform;
            Cylinder.SetParent(transform, false);
        }
        if (Chambers == null || Chambers.Length == 0)
        {
            Chambers = new Transform[NemesisDartMagazine.Capacity];
            for (int i = 0; i < Chambers.Length; i++)
            {
                float angle = i * Mathf.PI * 2f / Chambers.Length;
                Chambers[i] = new GameObject("Recámara " + i).transform;
                Chambers[i].SetParent(Cylinder, false);
                Chambers[i].localPosition = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0) * Radius + Vector3.forward * .12f;
            }
        }
        darts = new GameObject[Chambers.Length];
        for (int i = 0; i < Chambers.Length; i++)
        {
            if (Chambers[i] == null) continue;
            var dart = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            dart.name = "Dardo cargado " + i; dart.layer = gameObject.layer;
            var collider = dart.GetComponent<Collider>(); collider.enabled = false; Destroy(collider);
            dart.GetComponent<Renderer>().sharedMaterial = NemesisDartEffects.Glow;
            dart.transform.SetParent(Chambers[i], false);
            dart.transform.localRotation = Quaternion.Euler(90, 0, 0);
            dart.transform.localScale = new Vector3(.035f, .06f, .035f);
            darts[i] = dart;
        }
    }

    /// <summary>Gira a la recámara siguiente, vacía su dardo y devuelve su boca.</summary>
    public Transform Discharge()
    {
        Prepare();
        if (Chambers.Length == 0) return null;
        int chamber = next % Chambers.Length;
        next = chamber + 1;
        if (darts[chamber] != null) darts[chamber].SetActive(false);
        Cylinder.localRotation *= Quaternion.Euler(0, 0, 360f / Chambers.Length);
        return Chambers[chamber];
    }

    public void SyncAmmo(int ammo)
    {
        Prepare();
        ammo = Mathf.Clamp(ammo, 0, Chambers.Length);
        // Con el tambor lleno se empieza de nuevo por la primera recámara.
        if (ammo == Chambers.Length) next = 0;
        for (int i = 0; i < darts.Length; i++)
            if (darts[i] != null) darts[i].SetActive(ammo == Chambers.Length || (i >= next && i < next + ammo));
    }
}
