using UnityEngine;

/// <summary>Figura del espectro (manto, ojos blancos sin vida) que usan la condena de VIGÍA y las advertencias del
/// Ángel. Se instancia desde Resources «Specter/Espectro»; sin ese modelo se arma una figura mínima con las mismas
/// piezas nombradas, de unos 2 m de alto y centrada en su origen.</summary>
public static class SpecterAppearance
{
    public const string Resource = "Specter/Espectro";
    static GameObject prefab;
    static bool searched;

    static GameObject Prefab
    {
        get
        {
            if (!searched) { searched = true; prefab = Resources.Load<GameObject>(Resource); }
            return prefab;
        }
    }

    public static bool AssetsReady => Prefab != null && AbilityGlyph.SpecterFace != null;

    public static GameObject Body(string name)
    {
        var body = Prefab != null ? Object.Instantiate(Prefab) : Placeholder();
        body.name = name;
        if (body.GetComponent<Drift>() == null) body.AddComponent<Drift>();
        return body;
    }

    static GameObject Placeholder()
    {
        var body = new GameObject("Espectro");
        body.AddComponent<LODGroup>();
        var cloth = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        cloth.name = "Manto detallado";
        Object.Destroy(cloth.GetComponent<Collider>());
        cloth.transform.SetParent(body.transform, false);
        cloth.transform.localScale = new Vector3(.9f, 1f, .9f);
        var eyes = new GameObject("Ojo blanco sin vida").transform;
        eyes.SetParent(body.transform, false);
        eyes.localPosition = new Vector3(0f, .72f, .42f);
        for (int side = 0; side < 2; side++)
        {
            var eye = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            eye.name = "Ojo " + (side == 0 ? "izquierdo" : "derecho");
            Object.Destroy(eye.GetComponent<Collider>());
            eye.transform.SetParent(eyes, false);
            eye.transform.localPosition = Vector3.right * (side == 0 ? -.14f : .14f);
            eye.transform.localScale = Vector3.one * .09f;
        }
        return body;
    }

    /// <summary>El manto ondea sobre su eje vertical sin perder altura ni separarse del centro.</summary>
    public sealed class Drift : MonoBehaviour
    {
        Transform cloth;
        Quaternion rest;
        float seed;
        void Start()
        {
            cloth = transform.Find("Manto detallado");
            if (cloth != null) rest = cloth.localRotation;
            seed = Random.value * 10f;
        }
        void LateUpdate()
        {
            if (cloth == null) return;
            float t = Time.time + seed;
            cloth.localRotation = Quaternion.AngleAxis(Mathf.Sin(t * 1.7f) * 9f, Vector3.up) * rest;
        }
    }
}
