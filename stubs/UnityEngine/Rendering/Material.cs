// Stand-in for Unity's Material: keeps its shader, render queue, keywords and the colors, floats, vectors and textures set by name.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        Shader shaderRef;
        int renderQueueValue = -1;   // -1: the shader's queue
        Dictionary<string, Color> colors = new Dictionary<string, Color>(StringComparer.Ordinal);
        Dictionary<string, float> floats = new Dictionary<string, float>(StringComparer.Ordinal);
        Dictionary<string, Vector4> vectors = new Dictionary<string, Vector4>(StringComparer.Ordinal);
        Dictionary<string, Texture> textures = new Dictionary<string, Texture>(StringComparer.Ordinal);
        Dictionary<string, Vector2> textureScales = new Dictionary<string, Vector2>(StringComparer.Ordinal);
        Dictionary<string, Vector2> textureOffsets = new Dictionary<string, Vector2>(StringComparer.Ordinal);
        HashSet<string> keywords = new HashSet<string>(StringComparer.Ordinal);

        public Material(Shader shader)
        {
            shaderRef = shader;
            name = "";
        }

        public Material(Material source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            name = source.name;
            CopyFrom(source);
        }

        void CopyFrom(Material source)
        {
            shaderRef = source.shaderRef;
            renderQueueValue = source.renderQueueValue;
            colors = new Dictionary<string, Color>(source.colors, StringComparer.Ordinal);
            floats = new Dictionary<string, float>(source.floats, StringComparer.Ordinal);
            vectors = new Dictionary<string, Vector4>(source.vectors, StringComparer.Ordinal);
            textures = new Dictionary<string, Texture>(source.textures, StringComparer.Ordinal);
            textureScales = new Dictionary<string, Vector2>(source.textureScales, StringComparer.Ordinal);
            textureOffsets = new Dictionary<string, Vector2>(source.textureOffsets, StringComparer.Ordinal);
            keywords = new HashSet<string>(source.keywords, StringComparer.Ordinal);
        }

        internal override void Internal_AfterClone()
        {
            base.Internal_AfterClone();
            CopyFrom(this);
        }

        public Shader shader
        {
            get => shaderRef;
            set => shaderRef = value;
        }

        public int renderQueue
        {
            get => renderQueueValue >= 0 ? renderQueueValue : (shaderRef != null ? shaderRef.Internal_RenderQueue : 2000);
            set => renderQueueValue = value < 0 ? -1 : value;
        }

        bool IsUrp => shaderRef != null && shaderRef.Internal_IsUrp;
        string MainColorName => IsUrp && !colors.ContainsKey("_Color") ? "_BaseColor" : "_Color";
        string MainTextureName => IsUrp && !textures.ContainsKey("_MainTex") ? "_BaseMap" : "_MainTex";

        public Color color
        {
            get => Internal_GetColor(MainColorName);
            // Unity writes only the shader's main color property, while this stub always writes
            // _Color, and writes _BaseColor too for a URP shader or once that name is set.
            set
            {
                colors["_Color"] = value;
                if (IsUrp || colors.ContainsKey("_BaseColor")) colors["_BaseColor"] = value;
            }
        }

        public Texture mainTexture
        {
            get => GetTexture(MainTextureName);
            // Likewise writes _MainTex always and _BaseMap too, where Unity writes only the main
            // texture property.
            set
            {
                textures["_MainTex"] = value;
                if (IsUrp || textures.ContainsKey("_BaseMap")) textures["_BaseMap"] = value;
            }
        }

        public Vector2 mainTextureScale
        {
            get => textureScales.TryGetValue(MainTextureName, out var v) ? v : Vector2.one;
            set { SetTextureScale("_MainTex", value); if (IsUrp) SetTextureScale("_BaseMap", value); }
        }

        public Vector2 mainTextureOffset
        {
            get => textureOffsets.TryGetValue(MainTextureName, out var v) ? v : Vector2.zero;
            set { textureOffsets["_MainTex"] = value; if (IsUrp) textureOffsets["_BaseMap"] = value; }
        }

        public bool HasProperty(string name)
        {
            if (name == null) return false;
            return colors.ContainsKey(name) || floats.ContainsKey(name) || vectors.ContainsKey(name) || textures.ContainsKey(name)
                   || (shaderRef != null && shaderRef.Internal_HasProperty(name));
        }

        public void SetColor(string name, Color value) => colors[name] = value;
        public void SetFloat(string name, float value) => floats[name] = value;
        public void SetInt(string name, int value) => floats[name] = value;
        public void SetVector(string name, Vector4 value) => vectors[name] = value;
        public void SetTexture(string name, Texture value) => textures[name] = value;
        public void SetTextureScale(string name, Vector2 value) => textureScales[name] = value;

        public float GetFloat(string name) => floats.TryGetValue(name, out var v) ? v : 0f;

        public Texture GetTexture(string name)
        {
            if (!textures.TryGetValue(name, out var t)) return null;
            return t == null ? null : t;   // a destroyed texture reads back as null
        }

        public void EnableKeyword(string keyword) { if (keyword != null) keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { if (keyword != null) keywords.Remove(keyword); }

        // Helpers for the rest of the stand-in and the tests.
        internal Color Internal_GetColor(string name)
        {
            if (colors.TryGetValue(name, out var c)) return c;
            if (vectors.TryGetValue(name, out var v)) return new Color(v.x, v.y, v.z, v.w);
            return name == "_Color" || name == "_BaseColor" || name == "_TintColor" ? Color.white : new Color(0, 0, 0, 0);
        }
        internal bool Internal_IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        internal IEnumerable<string> Internal_Keywords => keywords;
        internal Vector4 Internal_GetVector(string name) =>
            vectors.TryGetValue(name, out var v) ? v : colors.TryGetValue(name, out var c) ? new Vector4(c.r, c.g, c.b, c.a) : Vector4.zero;
    }
}
