using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Ilustraciones de las tarjetas de armas del HUD, cargadas una sola vez por clave.</summary>
public static class WeaponHudArtwork
{
    static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();

    /// <summary>La tarjeta Némesis usa la misma ilustración que su entrada de la armería.</summary>
    public static string NemesisKey(int energy) => new ArmoryEntry { Family = ArmoryFamily.Nemesis, Energy = energy }.PreviewResource;

    public static IEnumerator Preload()
    {
        foreach (int energy in NemesisCatalog.Energies)
        {
            string key = NemesisKey(energy);
            if (cache.ContainsKey(key)) continue;
            var request = Resources.LoadAsync<Texture2D>(key);
            yield return request;
            cache[key] = request.asset as Texture2D;
        }
    }

    public static bool Draw(Rect r, string key)
    {
        if (string.IsNullOrEmpty(key)) return false;
        if (!cache.TryGetValue(key, out var texture)) cache[key] = texture = Resources.Load<Texture2D>(key);
        if (texture == null) return false;
        Color old = GUI.color; GUI.color = Color.white;
        GUI.DrawTexture(r, texture, ScaleMode.ScaleToFit, true);
        GUI.color = old;
        return true;
    }
}
