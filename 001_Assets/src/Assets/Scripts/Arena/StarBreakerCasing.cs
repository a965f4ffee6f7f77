using UnityEngine;

/// <summary>Carcasa del lanzador Star Breaker: el modelo JalvaTec del lado al que pertenecen sus salidas.</summary>
public static class StarBreakerCasing
{
    public static GameObject Create(Transform parent, Vector3[] ports)
    {
        int side = ports != null && ports == AngelEspectroR7Model.Data.portsR ? 1 : 0;
        GameObject casing = JalvaTecModel.Create(parent, true, side);
        casing.name = side == 0 ? "Star Breaker · carcasa izquierda" : "Star Breaker · carcasa derecha";
        return casing;
    }
}
