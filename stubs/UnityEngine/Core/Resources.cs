// Stand-in for Unity's Resources and TextAsset: loads the files of the game's Resources folders, and prefabs from the
// plain placeholder format `<name>.prefab.json` (name, position, rotation, scale, active, layer, tag, components, children).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public sealed class TextAsset : Object
    {
        internal byte[] Bytes = Array.Empty<byte>();
        public string text => Encoding.UTF8.GetString(Bytes).TrimStart('\uFEFF');
    }

    public static class Resources
    {
        static readonly Dictionary<string, List<string>> index = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>(StringComparer.Ordinal);

        static readonly (string Extension, Type Type)[] kinds =
        {
            (".prefab.json", typeof(GameObject)), (".mesh.json", typeof(Mesh)), (".mat.json", typeof(Material)),
            (".anim.json", typeof(AnimationClip)), (".png", typeof(Texture2D)), (".wav", typeof(AudioClip)),
            (".shader", typeof(Shader)), (".ttf", typeof(Font)), (".otf", typeof(Font)), (".json", typeof(TextAsset)),
            (".txt", typeof(TextAsset)), (".tsv", typeof(TextAsset)), (".bytes", typeof(TextAsset)), (".csv", typeof(TextAsset)),
        };

        // Called by the player with every Resources folder of the game.
        internal static void Initialize(IEnumerable<string> roots)
        {
            foreach (string root in roots)
                foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                {
                    string relative = Path.GetRelativePath(root, file).Replace('\\', '/');
                    (string extension, Type type) = Kind(relative);
                    if (type == null) continue;
                    string key = relative.Substring(0, relative.Length - extension.Length);
                    if (!index.TryGetValue(key, out List<string> files)) index[key] = files = new List<string>();
                    files.Add(file);
                    if (type == typeof(Shader)) Shader.Internal_Register(ShaderName(file));
                }
        }

        static (string, Type) Kind(string file) =>
            kinds.FirstOrDefault(k => file.EndsWith(k.Extension, StringComparison.OrdinalIgnoreCase));

        static string ShaderName(string file)
        {
            Match m = Regex.Match(File.ReadAllText(file), "Shader\\s+\"([^\"]+)\"");
            return m.Success ? m.Groups[1].Value : Path.GetFileNameWithoutExtension(file);
        }

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        internal static Object Load(string path, Type type)
        {
            if (!index.TryGetValue(path.Trim('/'), out List<string> files)) return null;
            foreach (string file in files)
                if (type.IsAssignableFrom(Kind(file).Item2)) return LoadFile(file);
            return null;
        }

        public static T[] LoadAll<T>(string path) where T : Object
        {
            string folder = path.Trim('/');
            string prefix = folder.Length == 0 ? "" : folder + "/";
            return index.Where(e => e.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || e.Key.Equals(folder, StringComparison.OrdinalIgnoreCase))
                .OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase)
                .SelectMany(e => e.Value)
                .Where(f => typeof(T).IsAssignableFrom(Kind(f).Item2))
                .Select(f => (T)LoadFile(f)).Where(a => a != null).ToArray();
        }

        public static ResourceRequest LoadAsync<T>(string path) where T : Object
        {
            var request = new ResourceRequest { Asset = Load<T>(path) };
            // The asset is loaded synchronously and the request is already done on return, and
            // completed is never raised. In Unity the load finishes later, and completed is raised
            // when it does.
            request.Internal_Done = true;
            return request;
        }

        static Object LoadFile(string file)
        {
            if (cache.TryGetValue(file, out Object cached) && cached) return cached;
            (string extension, Type type) = Kind(file);
            string name = Path.GetFileName(file);
            name = name.Substring(0, name.Length - extension.Length);
            byte[] bytes = File.ReadAllBytes(file);
            Object asset;
            if (type == typeof(GameObject)) asset = BuildPrefab(JsonDocument.Parse(bytes).RootElement, null, new List<(object, JsonElement)>());
            else if (type == typeof(Texture2D)) asset = Texture2D.Internal_FromPng(bytes, name);
            else if (type == typeof(AudioClip)) asset = AudioClip.Internal_FromWav(bytes, name);
            else if (type == typeof(Shader)) asset = Shader.Find(ShaderName(file));
            else if (type == typeof(TextAsset)) asset = new TextAsset { Bytes = bytes };
            else if (type == typeof(AnimationClip))
            {
                JsonElement root = JsonDocument.Parse(bytes).RootElement;
                asset = AnimationClip.Internal_Create(name, root.GetProperty("length").GetSingle(),
                    root.TryGetProperty("frameRate", out JsonElement rate) ? rate.GetSingle() : 30f);
            }
            else if (type == typeof(Material))
            {
                JsonElement root = JsonDocument.Parse(bytes).RootElement;
                string shader = root.TryGetProperty("shader", out JsonElement s) ? s.GetString() : "Standard";
                asset = new Material(Shader.Find(shader) ?? Shader.Find("Standard"));
                Apply(asset, root, null, "shader");
            }
            else
            {
                asset = (Object)Activator.CreateInstance(type, true);
                if (extension.EndsWith(".json")) Apply(asset, JsonDocument.Parse(bytes).RootElement, null);
                // An imported mesh always has its normals.
                if (asset is Mesh mesh && mesh.normals.Length != mesh.vertexCount) mesh.RecalculateNormals();
            }
            if (asset == null) return null;
            if (!(asset is Shader)) asset.name = name;   // a shader keeps the name its file declares
            cache[file] = asset;
            return asset;
        }

        // ---- prefab placeholders ----
        static GameObject BuildPrefab(JsonElement node, Transform parent, List<(object Target, JsonElement Values)> deferred)
        {
            bool top = parent == null;
            var go = new GameObject(Text(node, "name") ?? "Prefab", true);
            if (parent != null) go.transform.SetParent(parent, false);
            if (node.TryGetProperty("position", out JsonElement p)) go.transform.localPosition = (Vector3)Convert(p, typeof(Vector3), null);
            if (node.TryGetProperty("rotation", out JsonElement r)) go.transform.localRotation = (Quaternion)Convert(r, typeof(Quaternion), null);
            if (node.TryGetProperty("scale", out JsonElement s)) go.transform.localScale = (Vector3)Convert(s, typeof(Vector3), null);
            if (node.TryGetProperty("layer", out JsonElement l)) go.layer = l.GetInt32();
            if (node.TryGetProperty("tag", out JsonElement t)) go.Tag = t.GetString();
            if (node.TryGetProperty("active", out JsonElement a)) go.SetActiveSilently(a.GetBoolean());
            if (node.TryGetProperty("components", out JsonElement components))
                foreach (JsonElement c in components.EnumerateArray())
                {
                    Type type = FindType(c.GetProperty("type").GetString());
                    Component component = type == typeof(Transform) ? go.transform : go.GetComponent(type) ?? go.AddComponent(type);
                    deferred.Add((component, c));
                }
            if (node.TryGetProperty("children", out JsonElement children))
                foreach (JsonElement child in children.EnumerateArray()) BuildPrefab(child, go.transform, deferred);
            if (top)
                foreach ((object target, JsonElement values) in deferred) Apply(target, values, go.transform, "type");
            return go;
        }

        internal static Type FindType(string name)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType(name) ?? assembly.GetType("UnityEngine." + name) ?? assembly.GetType("UnityEngine.Video." + name);
                if (type != null) return type;
            }
            throw new InvalidDataException("Unknown component type in prefab: " + name);
        }

        static string Text(JsonElement node, string name) =>
            node.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        static void Apply(object target, JsonElement values, Transform root, params string[] skip)
        {
            foreach (JsonProperty member in values.EnumerateObject())
            {
                if (skip.Contains(member.Name)) continue;
                Type type = target.GetType();
                PropertyInfo property = null;
                FieldInfo field = null;
                for (Type t = type; t != null && property == null && field == null; t = t.BaseType)
                {
                    const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                    field = t.GetField(member.Name, flags) ?? t.GetField("<" + member.Name + ">k__BackingField", flags);
                    PropertyInfo candidate = t.GetProperty(member.Name, flags);
                    if (field == null && candidate != null && candidate.CanWrite) property = candidate;
                }
                if (field != null) field.SetValue(target, Convert(member.Value, field.FieldType, root));
                else if (property != null) property.SetValue(target, Convert(member.Value, property.PropertyType, root));
                else throw new InvalidDataException($"{type.Name} has no member {member.Name}");
            }
        }

        static object Convert(JsonElement value, Type type, Transform root)
        {
            if (value.ValueKind == JsonValueKind.Null) return null;
            if (type == typeof(string)) return value.GetString();
            if (type == typeof(bool)) return value.GetBoolean();
            if (type.IsEnum) return value.ValueKind == JsonValueKind.String ? Enum.Parse(type, value.GetString()) : Enum.ToObject(type, value.GetInt32());
            if (type.IsPrimitive) return System.Convert.ChangeType(value.GetDouble(), type);
            if (value.ValueKind == JsonValueKind.Array && (type == typeof(Vector2) || type == typeof(Vector3) || type == typeof(Vector4) || type == typeof(Quaternion) || type == typeof(Color)))
            {
                float[] f = value.EnumerateArray().Select(e => e.GetSingle()).ToArray();
                float At(int i, float fallback) => i < f.Length ? f[i] : fallback;
                if (type == typeof(Vector2)) return new Vector2(At(0, 0), At(1, 0));
                if (type == typeof(Vector3)) return new Vector3(At(0, 0), At(1, 0), At(2, 0));
                if (type == typeof(Vector4)) return new Vector4(At(0, 0), At(1, 0), At(2, 0), At(3, 0));
                if (type == typeof(Color)) return new Color(At(0, 0), At(1, 0), At(2, 0), At(3, 1));
                return f.Length == 4 ? new Quaternion(f[0], f[1], f[2], f[3]) : Quaternion.Euler(At(0, 0), At(1, 0), At(2, 0));
            }
            if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                // Vector3 arrays may be written flat: [x,y,z,x,y,z...].
                bool flat = element == typeof(Vector3) && value.GetArrayLength() > 0 && value[0].ValueKind == JsonValueKind.Number;
                object[] items = flat
                    ? Enumerable.Range(0, value.GetArrayLength() / 3).Select(i => (object)new Vector3(value[3 * i].GetSingle(), value[3 * i + 1].GetSingle(), value[3 * i + 2].GetSingle())).ToArray()
                    : value.EnumerateArray().Select(e => Convert(e, element, root)).ToArray();
                Array array = Array.CreateInstance(element, items.Length);
                for (int i = 0; i < items.Length; i++) array.SetValue(items[i], i);
                if (type.IsArray) return array;
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in array) list.Add(item);
                return list;
            }
            if (typeof(Object).IsAssignableFrom(type)) return Reference(value.GetString(), type, root);
            if (value.ValueKind == JsonValueKind.Object)
            {
                object instance = type.IsValueType ? Activator.CreateInstance(type) : Activator.CreateInstance(type, true);
                Apply(instance, value, root);
                return instance;
            }
            throw new InvalidDataException($"Cannot read {value} as {type.Name}");
        }

        // "resource:Path" loads a resource; "primitive:Cube" a primitive's mesh; "shader:Name" a new material;
        // anything else is a path inside the prefab ("." for its root).
        static Object Reference(string text, Type type, Transform root)
        {
            if (text.StartsWith("resource:")) return Load(text.Substring(9), type);
            if (text.StartsWith("shader:")) return new Material(Shader.Find(text.Substring(7)));
            if (text.StartsWith("primitive:"))
            {
                GameObject primitive = GameObject.CreatePrimitive((PrimitiveType)Enum.Parse(typeof(PrimitiveType), text.Substring(10)));
                Mesh mesh = primitive.GetComponent<MeshFilter>().sharedMesh;
                Object.DestroyImmediate(primitive);
                return mesh;
            }
            Transform node = text == "." ? root : root?.Find(text);
            if (node == null) throw new InvalidDataException("Prefab reference not found: " + text);
            return type == typeof(GameObject) ? node.gameObject : (Object)node.gameObject.GetComponent(type);
        }
    }
}
