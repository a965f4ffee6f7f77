namespace LanneFen.Cortana
{
    /// <summary>Medida de un arma en escena: que se midio, donde y como (Evidence).</summary>
    public sealed class Measurement
    {
        public string Family { get; set; }
        public int Energy { get; set; }
        public string Instance { get; set; }
        public string Mech { get; set; }
        public string Side { get; set; }
        public string Scene { get; set; }
        public float LengthM { get; set; }
        public float HeightM { get; set; }
        public float WidthM { get; set; }
        public string Evidence { get; set; }
    }
}
