// Stand-in for Unity's Shader: a named handle that Shader.Find returns for Unity's built-in names and the game's placeholder shaders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        static readonly Dictionary<string, Shader> known = new Dictionary<string, Shader>(StringComparer.Ordinal);

        // Families of Unity's built-in shaders (a name equal to one of these, or under "<family>/", is accepted).
        static readonly string[] builtInFamilies =
        {
            "Standard", "Standard (Specular setup)", "Standard (Roughness setup)", "Unlit", "Sprites", "Skybox", "Hidden",
            "Particles", "Legacy Shaders", "Mobile", "Universal Render Pipeline", "UI", "GUI", "Nature", "Autodesk Interactive",
            "Diffuse", "Specular", "VertexLit", "Bumped Diffuse", "Bumped Specular", "Transparent", "Self-Illumin", "Reflective",
            "FX", "Shader Graphs", "Sprite-Lit-Default", "Sprite-Unlit-Default", "TextMeshPro",
        };

        internal int Internal_RenderQueue = 2000;
        internal bool Internal_IsUrp;
        internal bool Internal_IsBuiltIn;
        readonly HashSet<string> properties = new HashSet<string>(StringComparer.Ordinal);

        Shader(string shaderName) { name = shaderName; }

        /// <summary>
        /// Always true here, whereas Unity gives false for a shader that the current hardware can't
        /// run.
        /// </summary>
        public bool isSupported => true;

        /// <summary>
        /// Unity returns null for a shader it can't find, but here any name equal to or under a
        /// built-in family, such as "Unlit/Anything", gives a shader, as do names passed to
        /// Internal_Register.
        /// </summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (known)
            {
                if (known.TryGetValue(name, out var found) && !found.IsDestroyed) return found;
                if (!IsBuiltInName(name)) return null;
                var shader = Create(name, true);
                known[name] = shader;
                return shader;
            }
        }

        // Called by the Resources loader for each placeholder .shader file (`Shader "Name" {}`); Find then knows the name.
        internal static Shader Internal_Register(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (known)
            {
                if (known.TryGetValue(name, out var found) && !found.IsDestroyed) return found;
                var shader = Create(name, IsBuiltInName(name));
                known[name] = shader;
                return shader;
            }
        }

        internal bool Internal_HasProperty(string property) => properties.Contains(property);

        static bool IsBuiltInName(string name)
        {
            foreach (var family in builtInFamilies)
                if (name == family || name.StartsWith(family + "/", StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Unity reads a shader's properties and queue from its source, but here both come from
        /// fixed lists chosen by name, so a placeholder shader gets only its family's defaults.
        /// </summary>
        static Shader Create(string name, bool builtIn)
        {
            var shader = new Shader(name) { Internal_IsBuiltIn = builtIn };
            var p = shader.properties;
            bool Under(string family) => name == family || name.StartsWith(family + "/", StringComparison.Ordinal);
            if (Under("Universal Render Pipeline") || Under("Shader Graphs"))
            {
                shader.Internal_IsUrp = true;
                Add(p, "_BaseColor", "_BaseMap", "_Color", "_MainTex", "_EmissionColor", "_EmissionMap", "_Cutoff", "_Surface",
                    "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite", "_Cull", "_Smoothness", "_Metallic", "_BumpMap", "_BumpScale",
                    "_QueueOffset");
                if (name.Contains("Particles")) shader.Internal_RenderQueue = 3000;
            }
            else if (name.StartsWith("Standard", StringComparison.Ordinal) || name == "Autodesk Interactive")
            {
                Add(p, "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_GlossMapScale", "_Metallic", "_MetallicGlossMap",
                    "_BumpScale", "_BumpMap", "_Parallax", "_ParallaxMap", "_OcclusionStrength", "_OcclusionMap", "_EmissionColor",
                    "_EmissionMap", "_DetailMask", "_DetailAlbedoMap", "_DetailNormalMapScale", "_DetailNormalMap", "_Mode",
                    "_SrcBlend", "_DstBlend", "_ZWrite", "_SpecColor", "_SpecGlossMap");
            }
            else if (Under("Skybox"))
            {
                shader.Internal_RenderQueue = 1000;
                Add(p, "_SkyTint", "_GroundColor", "_Exposure", "_SunSize", "_SunSizeConvergence", "_AtmosphereThickness", "_Tint",
                    "_Rotation", "_MainTex", "_Tex");
            }
            else if (Under("Legacy Shaders/Particles") || Under("Mobile/Particles"))
            {
                shader.Internal_RenderQueue = 3000;
                Add(p, "_TintColor", "_MainTex", "_InvFade");
            }
            else if (Under("Particles"))
            {
                shader.Internal_RenderQueue = 3000;
                Add(p, "_Color", "_MainTex", "_Cutoff", "_EmissionColor", "_EmissionMap", "_Mode", "_ColorMode", "_SrcBlend",
                    "_DstBlend", "_ZWrite", "_Cull", "_SoftParticlesEnabled", "_CameraFadingEnabled", "_DistortionEnabled");
            }
            else if (Under("Hidden/Internal-Colored"))
            {
                Add(p, "_Color", "_SrcBlend", "_DstBlend", "_Cull", "_ZWrite", "_ZTest", "_ZBias");
            }
            else if (Under("Unlit/Color"))
            {
                Add(p, "_Color");
            }
            else if (Under("Unlit/Texture"))
            {
                Add(p, "_MainTex");
            }
            else if (Under("Unlit/Transparent"))
            {
                shader.Internal_RenderQueue = 3000;
                Add(p, "_MainTex");
            }
            else if (Under("Sprites") || Under("UI") || Under("GUI") || Under("TextMeshPro") || Under("Transparent")
                     || name.StartsWith("Sprite-", StringComparison.Ordinal))
            {
                shader.Internal_RenderQueue = 3000;
                Add(p, "_Color", "_MainTex");
            }
            else
            {
                if (name.Contains("Transparent")) shader.Internal_RenderQueue = 3000;
                Add(p, "_Color", "_MainTex");
            }
            return shader;
        }

        static void Add(HashSet<string> set, params string[] names)
        {
            foreach (var n in names) set.Add(n);
        }
    }
}
