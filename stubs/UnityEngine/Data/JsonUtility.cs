// Stand-in for Unity's JsonUtility: JSON of serializable fields by Unity's rules, read with System.Text.Json.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public static class JsonUtility
    {
        // Unity stops nesting serializable classes after this many levels (it is what ends recursive types).
        const int MaxDepth = 10;

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            Type type = obj.GetType();
            // Primitives, strings, enums and arrays are not objects: Unity gives an empty object.
            if (IsLeaf(type) || type.IsArray || type.IsPointer) return "{}";
            var writer = new Writer(prettyPrint);
            writer.WriteObject(obj, type, 0);
            return writer.ToString();
        }

        public static T FromJson<T>(string json)
        {
            object result = FromJson(json, typeof(T));
            return result == null ? default : (T)result;
        }

        internal static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            if (typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            if (IsLeaf(type) || type.IsArray || type.IsAbstract || type.IsInterface)
                throw new ArgumentException("JSON must represent an object type.");
            using (JsonDocument document = Parse(json))
            {
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                    throw new ArgumentException("JSON must represent an object type.");
                object target = CreateInstance(type);
                Fill(target, type, document.RootElement);
                return target;
            }
        }

        static JsonDocument Parse(string json)
        {
            try { return JsonDocument.Parse(json.TrimStart('\uFEFF')); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message); }
        }

        // ---- what Unity serializes ----

        sealed class Member
        {
            public string Name;
            public Type Type;
            public Func<object, object> Get;
            public Action<object, object> Set;
        }

        static readonly ConcurrentDictionary<Type, Member[]> membersByType = new ConcurrentDictionary<Type, Member[]>();
        static readonly Assembly engineAssembly = typeof(JsonUtility).Assembly;

        static bool IsLeaf(Type t) =>
            t == typeof(string) || t.IsEnum || t == typeof(bool) || t == typeof(char) || t == typeof(byte) || t == typeof(sbyte) ||
            t == typeof(short) || t == typeof(ushort) || t == typeof(int) || t == typeof(uint) || t == typeof(long) ||
            t == typeof(ulong) || t == typeof(float) || t == typeof(double);

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        static bool IsUnityObject(Type t) => typeof(Object).IsAssignableFrom(t);

        // A class or struct written as a nested JSON object.
        static bool IsComposite(Type t)
        {
            if (IsLeaf(t) || t.IsArray || t.IsPointer || t.IsInterface || t.IsAbstract || t.ContainsGenericParameters) return false;
            if (IsUnityObject(t) || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.Assembly == engineAssembly) return t.IsValueType;     // Vector3, Color, Rect...
            if (!t.IsDefined(typeof(SerializableAttribute), false)) return false;
            if (t.Assembly == typeof(object).Assembly) return false;   // Dictionary, DateTime, decimal... are not Unity-serializable
            return true;
        }

        static bool IsElementType(Type t) => IsLeaf(t) || IsComposite(t) || IsUnityObject(t);

        static bool IsSerializableType(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 && IsElementType(t.GetElementType());
            if (IsList(t)) return IsElementType(t.GetGenericArguments()[0]);
            return IsElementType(t);
        }

        static bool IsSerializedField(FieldInfo f)
        {
            if (f.IsStatic || f.IsLiteral || f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            if (!f.IsPublic) return false; // the game marks no private field [SerializeField]
            return IsSerializableType(f.FieldType);
        }

        static Member[] Members(Type type) => membersByType.GetOrAdd(type, BuildMembers);

        static Member[] BuildMembers(Type type)
        {
            var list = new List<Member>();
            string[] named = type == typeof(Rect) ? new[] { "x", "y", "width", "height" }
                : type == typeof(Vector2Int) ? new[] { "x", "y" }
                : type == typeof(Vector3Int) ? new[] { "x", "y", "z" } : null;
            if (named != null)
            {
                // These keep their numbers behind properties; Unity writes them under these names.
                foreach (string name in named)
                    AddProperty(list, type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
                return list.ToArray();
            }
            if (type.Assembly == engineAssembly && type.IsValueType)
            {
                foreach (FieldInfo f in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
                    if (IsSerializableType(f.FieldType)) AddField(list, f);
                return list.ToArray();
            }
            // Base classes first (as Unity writes them), engine base classes (MonoBehaviour...) contribute nothing.
            var chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                if (t.Assembly == engineAssembly && IsUnityObject(t)) break;
                chain.Insert(0, t);
            }
            foreach (Type t in chain)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    if (IsSerializedField(f)) AddField(list, f);
            return list.ToArray();
        }

        static void AddField(List<Member> list, FieldInfo f) =>
            list.Add(new Member { Name = f.Name, Type = f.FieldType, Get = f.GetValue, Set = f.SetValue });

        static void AddProperty(List<Member> list, PropertyInfo p)
        {
            if (p == null || !p.CanRead || !p.CanWrite) return;
            list.Add(new Member { Name = p.Name, Type = p.PropertyType, Get = p.GetValue, Set = p.SetValue });
        }

        static object CreateInstance(Type type)
        {
            if (type.IsValueType) return Activator.CreateInstance(type);
            ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(type);
        }

        // Stand-in for Unity's instance ids of object references: stable per object while it lives.
        static readonly ConditionalWeakTable<object, object> instanceIds = new ConditionalWeakTable<object, object>();
        static int nextInstanceId;

        static int InstanceId(object o)
        {
            if (o == null || (o is Object u && u == null)) return 0;
            return (int)instanceIds.GetValue(o, _ => System.Threading.Interlocked.Increment(ref nextInstanceId));
        }

        // ---- writing ----

        sealed class Writer
        {
            readonly StringBuilder sb = new StringBuilder();
            readonly bool pretty;
            int indent;

            public Writer(bool pretty) { this.pretty = pretty; }
            public override string ToString() => sb.ToString();

            void NewLine()
            {
                if (!pretty) return;
                sb.Append('\n');
                sb.Append(' ', indent * 4);
            }

            public void WriteObject(object obj, Type type, int depth)
            {
                sb.Append('{');
                if (depth <= MaxDepth)
                {
                    bool first = true;
                    indent++;
                    foreach (Member m in Members(type))
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        NewLine();
                        WriteString(m.Name);
                        sb.Append(pretty ? ": " : ":");
                        WriteValue(m.Get(obj), m.Type, depth + 1);
                    }
                    indent--;
                    if (!first) NewLine();
                }
                sb.Append('}');
            }

            void WriteValue(object value, Type type, int depth)
            {
                if (type == typeof(string)) { WriteString((string)value ?? ""); return; }
                if (IsLeaf(type)) { WriteLeaf(value); return; }
                if (IsUnityObject(type)) { sb.Append(pretty ? "{\"instanceID\": " : "{\"instanceID\":").Append(InstanceId(value)).Append('}'); return; }
                if (type.IsArray || IsList(type))
                {
                    Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                    sb.Append('[');
                    bool first = true;
                    indent++;
                    if (value != null)
                        foreach (object item in (IEnumerable)value)
                        {
                            if (!first) sb.Append(',');
                            first = false;
                            NewLine();
                            WriteValue(item, element, depth);
                        }
                    indent--;
                    if (!first) NewLine();
                    sb.Append(']');
                    return;
                }
                // A serializable class is never null in Unity's eyes: a missing one is written with its defaults.
                WriteObject(value ?? CreateInstance(type), type, depth);
            }

            void WriteLeaf(object value)
            {
                switch (value)
                {
                    case bool b: sb.Append(b ? "true" : "false"); break;
                    case float f: WriteReal(f.ToString("R", CultureInfo.InvariantCulture)); break;
                    case double d: WriteReal(d.ToString("R", CultureInfo.InvariantCulture)); break;
                    case char c: sb.Append((int)c); break;
                    case Enum e: sb.Append(Convert.ToInt64(e, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); break;
                    default: sb.Append(Convert.ToString(value, CultureInfo.InvariantCulture)); break;
                }
            }

            void WriteReal(string text)
            {
                sb.Append(text);
                // Whole numbers keep a decimal point (1.0), as Unity writes floats.
                if (text.IndexOfAny(new[] { '.', 'E', 'e', 'N', 'I' }) < 0) sb.Append(".0");
            }

            void WriteString(string s)
            {
                sb.Append('"');
                foreach (char c in s)
                {
                    switch (c)
                    {
                        case '"': sb.Append("\\\""); break;
                        case '\\': sb.Append("\\\\"); break;
                        case '\n': sb.Append("\\n"); break;
                        case '\r': sb.Append("\\r"); break;
                        case '\t': sb.Append("\\t"); break;
                        case '\b': sb.Append("\\b"); break;
                        case '\f': sb.Append("\\f"); break;
                        default:
                            if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                            else sb.Append(c);
                            break;
                    }
                }
                sb.Append('"');
            }
        }

        // ---- reading ----

        // Fields present in the JSON are set; all others keep what the constructor gave them.
        static void Fill(object target, Type type, JsonElement json)
        {
            Member[] members = Members(type);
            foreach (JsonProperty property in json.EnumerateObject())
            {
                Member member = null;
                for (int i = members.Length - 1; i >= 0; i--)
                    if (members[i].Name == property.Name) { member = members[i]; break; }
                if (member == null) continue;
                if (TryRead(property.Value, member.Type, out object value)) member.Set(target, value);
            }
        }

        static bool TryRead(JsonElement json, Type type, out object value)
        {
            value = null;
            if (type == typeof(string))
            {
                switch (json.ValueKind)
                {
                    case JsonValueKind.String: value = json.GetString(); return true;
                    case JsonValueKind.Number: value = json.GetRawText(); return true;
                    default: return false;
                }
            }
            if (type == typeof(bool))
            {
                switch (json.ValueKind)
                {
                    case JsonValueKind.True: value = true; return true;
                    case JsonValueKind.False: value = false; return true;
                    case JsonValueKind.Number: value = json.GetDouble() != 0; return true;
                    default: return false;
                }
            }
            if (type.IsEnum)
            {
                if (json.ValueKind == JsonValueKind.Number && TryInteger(json, out long n)) { value = Enum.ToObject(type, n); return true; }
                if (json.ValueKind == JsonValueKind.String && Enum.TryParse(type, json.GetString(), false, out object named)) { value = named; return true; }
                return false;
            }
            if (IsLeaf(type))
            {
                if (json.ValueKind != JsonValueKind.Number) return false;
                if (type == typeof(float)) { value = (float)json.GetDouble(); return true; }
                if (type == typeof(double)) { value = json.GetDouble(); return true; }
                if (type == typeof(ulong) && json.TryGetUInt64(out ulong big)) { value = big; return true; }
                if (!TryInteger(json, out long whole)) return false;
                unchecked
                {
                    if (type == typeof(int)) value = (int)whole;
                    else if (type == typeof(long)) value = whole;
                    else if (type == typeof(uint)) value = (uint)whole;
                    else if (type == typeof(ulong)) value = (ulong)whole;
                    else if (type == typeof(short)) value = (short)whole;
                    else if (type == typeof(ushort)) value = (ushort)whole;
                    else if (type == typeof(byte)) value = (byte)whole;
                    else if (type == typeof(sbyte)) value = (sbyte)whole;
                    else if (type == typeof(char)) value = (char)whole;
                    else return false;
                }
                return true;
            }
            if (IsUnityObject(type)) return false;   // object references do not come back from JSON
            if (type.IsArray || IsList(type))
            {
                if (json.ValueKind != JsonValueKind.Array) return false;
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                var items = new List<object>();
                foreach (JsonElement item in json.EnumerateArray())
                    items.Add(TryRead(item, element, out object read) ? read : DefaultElement(element));
                if (type.IsArray)
                {
                    Array array = Array.CreateInstance(element, items.Count);
                    for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                    value = array;
                }
                else
                {
                    var list = (IList)Activator.CreateInstance(type);
                    foreach (object item in items) list.Add(item);
                    value = list;
                }
                return true;
            }
            if (json.ValueKind != JsonValueKind.Object) return false;
            object target = CreateInstance(type);
            Fill(target, type, json);
            value = target;
            return true;
        }

        static bool TryInteger(JsonElement json, out long value)
        {
            if (json.TryGetInt64(out value)) return true;
            if (json.TryGetDouble(out double d) && !double.IsNaN(d)) { value = (long)d; return true; }
            return false;
        }

        static object DefaultElement(Type element)
        {
            if (element == typeof(string)) return "";
            if (IsComposite(element)) return CreateInstance(element);
            return element.IsValueType ? Activator.CreateInstance(element) : null;
        }
    }
}
