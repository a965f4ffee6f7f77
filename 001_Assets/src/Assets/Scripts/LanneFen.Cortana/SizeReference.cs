namespace LanneFen.Cortana
{
    /// <summary>Referencia de tamano de una familia de armas (largo x alto x ancho en metros,
    /// ejes propios), con su estado, tolerancia relativa, version, autor y fundamento.</summary>
    public sealed class SizeReference
    {
        public string Family { get; set; }
        public float LengthM { get; set; }
        public float HeightM { get; set; }
        public float WidthM { get; set; }
        public RefStatus Status { get; set; }
        public float Tolerance { get; set; } = 0.02f;
        public int Version { get; set; }
        public string Author { get; set; }
        public string Basis { get; set; }
    }
}
