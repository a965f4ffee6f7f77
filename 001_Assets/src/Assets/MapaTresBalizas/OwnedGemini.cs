using System;

/// <summary>Un arma comprada de una colección del hangar: energía, estrellas y marca de máximo.</summary>
[Serializable]
public class OwnedGemini
{
    public int Energy;
    public int Stars = 1;
    public bool Maxed;
}
