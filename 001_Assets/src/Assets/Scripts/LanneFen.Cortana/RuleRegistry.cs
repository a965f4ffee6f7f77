/*
 * Holds one size reference per family, keyed case-insensitively, with a stack of replaced versions
 * per family for step-by-step undo. AddFamily creates version 1, UpdateFamily validates a copy
 * before pushing the current entry and installing the copy as the next version, and Revert pops
 * the stack back into place. Save writes only current entries, so undo history is lost across a
 * save and Load.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;

namespace LanneFen.Cortana
{
    /// <summary>
    /// Registro versionado de referencias de tamano por familia. Cada cambio
    /// conserva la version anterior y se puede revertir.
    /// </summary>
    public sealed class RuleRegistry
    {
        public const int Schema = 1;
        readonly Dictionary<string, SizeReference> _refs = new Dictionary<string, SizeReference>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, Stack<SizeReference>> _prev = new Dictionary<string, Stack<SizeReference>>(StringComparer.OrdinalIgnoreCase);

        public IEnumerable<SizeReference> All { get { return _refs.Values; } }
        /// <summary>
        /// Null is looked up as the empty string so TryGetValue does not throw; an unknown family
        /// gives null.
        /// </summary>
        public SizeReference Get(string family) { SizeReference r; return _refs.TryGetValue(family ?? "", out r) ? r : null; }

        /// <summary>
        /// Stored entries are copies, so later edits to the caller's object don't reach the
        /// registry.
        /// </summary>
        static SizeReference Clone(SizeReference r)
        {
            return new SizeReference
            {
                Family = r.Family, LengthM = r.LengthM, HeightM = r.HeightM, WidthM = r.WidthM, Status = r.Status, Tolerance = r.Tolerance,
                Version = r.Version, Author = r.Author, Basis = r.Basis
            };
        }

        public bool AddFamily(SizeReference r, out string why)
        {
            if (r == null || string.IsNullOrEmpty(r.Family)) { why = "Familia vacia"; return false; }
            if (_refs.ContainsKey(r.Family)) { why = "La familia ya existe; use UpdateFamily"; return false; }
            if (string.IsNullOrEmpty(r.Author) || string.IsNullOrEmpty(r.Basis)) { why = "Falta autor o fundamento"; return false; }
            // Zero or negative sizes are refused because SizeRule divides measured error by these
            // values.
            if (r.LengthM <= 0 || r.HeightM <= 0 || r.WidthM <= 0) { why = "Medidas invalidas"; return false; }
            var f = Clone(r); f.Version = 1;
            _refs[f.Family] = f; why = "ok"; return true;
        }

        /// <summary>Propone un cambio. Conserva la version anterior y exige prueba:
        /// una regla nueva que falla la validacion no se instala.</summary>
        public bool UpdateFamily(SizeReference cand, Func<SizeReference, bool> validation, out string why)
        {
            var cur = cand == null ? null : Get(cand.Family);
            if (cur == null) { why = "La familia no existe"; return false; }
            if (string.IsNullOrEmpty(cand.Author) || string.IsNullOrEmpty(cand.Basis)) { why = "Falta autor o fundamento"; return false; }
            // The copy takes the current version plus one, e.g. v3 becomes v4, and the validation
            // sees that numbered copy.
            var n = Clone(cand); n.Version = cur.Version + 1;
            bool pass;
            // A null validation passes; one that throws counts as a failure, leaving the current
            // version in place.
            try { pass = validation == null || validation(n); } catch (Exception) { pass = false; }
            if (!pass) { why = "La regla nueva fallo la prueba; se conserva la version " + cur.Version; return false; }
            Stack<SizeReference> st;
            if (!_prev.TryGetValue(cur.Family, out st)) { st = new Stack<SizeReference>(); _prev[cur.Family] = st; }
            // The replaced entry is pushed only after validation passes, so a failed update leaves
            // history untouched.
            st.Push(cur);
            _refs[n.Family] = n; why = "ok"; return true;
        }

        public bool Revert(string family)
        {
            Stack<SizeReference> st;
            if (!_prev.TryGetValue(family ?? "", out st) || st.Count == 0) return false;
            // The current entry is discarded, not pushed, so a revert can't be redone; after v1,
            // v2, v3, two reverts give v1 and a third returns false.
            _refs[family] = st.Pop(); return true;
        }

        public void Save(string path)
        {
            var lines = new List<string>();
            lines.Add(Tsv.Line("schema", Schema.ToString(CultureInfo.InvariantCulture)));
            foreach (var r in _refs.Values)
                lines.Add(Tsv.Line("ref", r.Family, Tsv.F(r.LengthM), Tsv.F(r.HeightM), Tsv.F(r.WidthM), ((int)r.Status).ToString(CultureInfo.InvariantCulture),
                    Tsv.F(r.Tolerance), r.Version.ToString(CultureInfo.InvariantCulture), r.Author, r.Basis));
            Tsv.WriteAtomic(path, lines);
        }

        public static RuleRegistry Load(string path)
        {
            var reg = new RuleRegistry();
            if (!File.Exists(path)) return reg;
            int schema = 0;
            foreach (var l in File.ReadAllLines(path))
            {
                if (l.Length == 0) continue;
                var f = Tsv.Parse(l);
                if (f[0] == "schema") schema = Tsv.I(f[1]);
                else if (f[0] == "ref")
                {
                    var r = new SizeReference { Family = f[1], LengthM = Tsv.P(f[2]), HeightM = Tsv.P(f[3]), WidthM = Tsv.P(f[4]), Status = (RefStatus)Tsv.I(f[5]) };
                    int i = 6;
                    // Fields are read in file order: ref lines before a schema line of 1 or more
                    // lack the tolerance field, so a full line has 10 fields and an older one 9.
                    if (schema >= 1) r.Tolerance = Tsv.P(f[i++]);
                    r.Version = Tsv.I(f[i++]); r.Author = f[i++]; r.Basis = f[i];
                    reg._refs[r.Family] = r;
                }
            }
            return reg;
        }
    }
}
