// Stand-in for Unity's MaterialPropertyBlock: per-renderer property overrides kept by name (nothing is drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>(StringComparer.Ordinal);
        readonly Dictionary<string, float> floats = new Dictionary<string, float>(StringComparer.Ordinal);
        readonly Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>(StringComparer.Ordinal);
        readonly Dictionary<string, Matrix4x4> matrices = new Dictionary<string, Matrix4x4>(StringComparer.Ordinal);

        public MaterialPropertyBlock() { }

        public bool isEmpty => colors.Count == 0 && floats.Count == 0 && vectors.Count == 0 && matrices.Count == 0;

        public void Clear()
        {
            colors.Clear(); floats.Clear(); vectors.Clear(); matrices.Clear();
        }

        public void SetColor(string name, Color value) => colors[name] = value;
        public void SetFloat(string name, float value) => floats[name] = value;
        public void SetVector(string name, Vector4 value) => vectors[name] = value;
        public void SetMatrix(string name, Matrix4x4 value) => matrices[name] = value;

        public Color GetColor(string name)
        {
            if (colors.TryGetValue(name, out var c)) return c;
            if (vectors.TryGetValue(name, out var v)) return new Color(v.x, v.y, v.z, v.w);
            return new Color(0, 0, 0, 0);
        }

        internal float Internal_GetFloat(string name) => floats.TryGetValue(name, out var f) ? f : 0f;
        internal bool Internal_Has(string name) =>
            colors.ContainsKey(name) || floats.ContainsKey(name) || vectors.ContainsKey(name) || matrices.ContainsKey(name);

        // Replaces this block's contents with a copy of another's (null: empties it).
        internal void Internal_CopyFrom(MaterialPropertyBlock other)
        {
            if (ReferenceEquals(other, this)) return;
            Clear();
            if (other == null) return;
            foreach (var kv in other.colors) colors[kv.Key] = kv.Value;
            foreach (var kv in other.floats) floats[kv.Key] = kv.Value;
            foreach (var kv in other.vectors) vectors[kv.Key] = kv.Value;
            foreach (var kv in other.matrices) matrices[kv.Key] = kv.Value;
        }
    }
}
