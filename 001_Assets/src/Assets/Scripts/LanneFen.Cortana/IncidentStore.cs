using System.Text.RegularExpressions;

namespace LanneFen.Cortana
{
    /// <summary>Lo que Cortana guarda de una conversacion. Nada secreto se guarda ni se envia:
    /// contrasenas, claves, tokens y codigos de autenticacion se ocultan antes.</summary>
    public static class IncidentStore
    {
        public const string Hidden = "[oculto]";
        static readonly Regex Labelled = new Regex(@"\b(contraseña|contrasena|password|clave|token|secreto|secret|api[ _-]?key|c[oó]digo|code|otp|totp)(\s*(?:=|:|\s(?:es|is)\s)\s*)(\S+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex Bearer = new Regex(@"\bBearer\s+\S+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        static readonly Regex LongKey = new Regex(@"\b[A-Za-z0-9_\-+/=]{32,}");
        static readonly Regex AuthCode = new Regex(@"(?<!\d)\d{3}[ -]?\d{3}(?!\d)");

        public static string Redact(string text)
        {
            if (string.IsNullOrEmpty(text)) return text ?? "";
            string s = Bearer.Replace(text, "Bearer " + Hidden);
            s = Labelled.Replace(s, m => m.Groups[3].Value == Hidden ? m.Value : m.Groups[1].Value + m.Groups[2].Value + Hidden);
            s = LongKey.Replace(s, Hidden);
            return AuthCode.Replace(s, Hidden);
        }
    }
}
