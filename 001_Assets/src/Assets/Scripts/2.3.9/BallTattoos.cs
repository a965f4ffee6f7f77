/*
 * Maps tattoo ids to cells of a 2×2 atlas: indices 0 and 1 fill the top row and 2 and 3 the
 * bottom. Any unknown id falls back to dragon, while "none" passes through unchanged.
 */
using UnityEngine;

/// <summary>Atlas 2×2 de tatuajes de Ball.</summary>
public static class BallTattoos
{
    public static readonly string[] Ids = new[] { "skull", "claws", "dragon", "reactor" };
    public static readonly string[] Names = new[] { "Calavera mecánica", "Garras de acero", "Dragón tribal", "Reactor de guerra" };
    public static Texture2D Atlas => Resources.Load<Texture2D>("BallTattooAtlas");
    public static string Normalize(string id) => id == "none" ? id : System.Array.IndexOf(Ids, id) < 0 ? "dragon" : id;

    public static Rect UV(string id)
    {
        // "none" is not in Ids, so it also lands on index 2.
        var index = System.Array.IndexOf(Ids, Normalize(id)); if (index < 0) index = 2;
        return new Rect((index % 2) * .5f, index < 2 ? .5f : 0f, .5f, .5f);
    }

    /// <summary>
    /// Packs the cell as scale in xy and offset in zw.
    /// </summary>
    public static Vector4 Tile(string id) { var uv = UV(id); return new Vector4(uv.width, uv.height, uv.x, uv.y); }
}
