using UnityEngine;

/// <summary>Misiles visibles en las salidas del lanzador Star Breaker: cada lanzamiento vacía una salida y la recarga los repone.</summary>
public sealed class StarBreakerLoadedMissiles : MonoBehaviour
{
    public Transform[] Missiles = new Transform[0];
    float refillAt = -1f;

    public void Launched(int round, float reloadSeconds)
    {
        if (Missiles.Length == 0) return;
        var missile = Missiles[round % Missiles.Length];
        if (missile != null) missile.gameObject.SetActive(false);
        refillAt = Time.time + Mathf.Max(0f, reloadSeconds);
    }

    void Update()
    {
        if (refillAt < 0f || Time.time < refillAt) return;
        refillAt = -1f;
        foreach (var missile in Missiles) if (missile != null) missile.gameObject.SetActive(true);
    }

    void OnDisable()
    {
        refillAt = -1f;
        foreach (var missile in Missiles) if (missile != null) missile.gameObject.SetActive(true);
    }
}
