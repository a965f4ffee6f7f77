using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace LanneFen.Cortana
{
    /// <summary>Formato de linea del registro: campos separados por tabulador; tabulador,
    /// salto de linea y barra invertida se escapan dentro de un campo. Numeros invariantes.</summary>
    public static class Tsv
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// The "R" round-trip format writes enough digits for P to return the exact same float.
        /// </summary>
        public static string F(float v) { return v.ToString("R", Inv); }
        public static float P(string s) { return float.Parse(s, NumberStyles.Float, Inv); }
        public static int I(string s) { return int.Parse(s, NumberStyles.Integer, Inv); }

        public static string Line(params string[] fields)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < fields.Length; i++)
            {
                if (i > 0) sb.Append('\t');
                // A null field is written as empty, so it reads back as an empty string, not null.
                foreach (char c in fields[i] ?? "")
                {
                    if (c == '\\') sb.Append("\\\\");
                    else if (c == '\t') sb.Append("\\t");
                    else if (c == '\n') sb.Append("\\n");
                    else if (c == '\r') sb.Append("\\r");
                    else sb.Append(c);
                }
            }
            return sb.ToString();
        }

        public static string[] Parse(string line)
        {
            var fields = new List<string>();
            var sb = new StringBuilder();
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                // A tab ends the current field; an escaped tab never reaches this branch, because
                // the backslash branch consumes the character after it.
                if (c == '\t') { fields.Add(sb.ToString()); sb.Clear(); }
                else if (c == '\\' && i + 1 < line.Length)
                {
                    // An unknown escape keeps its character, so "\\\\" gives one backslash. A lone
                    // backslash at the very end fails the length test and is kept as written.
                    char n = line[++i];
                    sb.Append(n == 't' ? '\t' : n == 'n' ? '\n' : n == 'r' ? '\r' : n);
                }
                else sb.Append(c);
            }
            // The last field is added after the loop, so an empty line gives one empty field and
            // "a\t" gives two fields.
            fields.Add(sb.ToString());
            return fields.ToArray();
        }

        /// <summary>Escribe en un temporal y lo pone en su sitio: nunca queda un registro a medias.</summary>
        public static void WriteAtomic(string path, List<string> lines)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            string temp = path + ".tmp";
            File.WriteAllText(temp, string.Join("\n", lines) + "\n", new UTF8Encoding(false));
            // An existing file is swapped out in one step by File.Replace; with no file yet, the
            // temporary file is simply renamed.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
    }
}
