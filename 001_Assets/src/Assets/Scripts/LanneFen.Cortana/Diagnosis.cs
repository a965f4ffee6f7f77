namespace LanneFen.Cortana
{
    /// <summary>Resultado de una regla: veredicto, regla aplicada, si es definitivo
    /// (referencia aprobada) y el texto para Ixtetro.</summary>
    public sealed class Diagnosis
    {
        public Verdict Verdict { get; set; }
        public string Rule { get; set; }
        public bool Definitive { get; set; }
        public string Text { get; set; }
    }
}
