// Stand-in for Unity's Object: names, Unity's null for destroyed objects, Destroy, Instantiate (deep copy), Find*.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public partial class Object
    {
        static int nextId;
        readonly int instanceId = ++nextId;
        string objectName = "";

        // A component's name is its GameObject's name.
        public string name
        {
            get { return this is Component c && !ReferenceEquals(c.gameObject, null) ? c.gameObject.name : objectName; }
            set
            {
                if (this is Component c && !ReferenceEquals(c.gameObject, null)) c.gameObject.name = value;
                else objectName = value ?? "";
            }
        }

        internal bool IsDestroyed { get; set; }
        internal int InstanceId => instanceId;

        internal virtual void Internal_AfterClone() { }

        public override string ToString() => IsDestroyed ? "null" : $"{name} ({GetType().FullName})";

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.IsDestroyed;

        public static implicit operator bool(Object exists) => Alive(exists);

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = !Alive(x), yNull = !Alive(y);
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => instanceId;

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            Engine.ScheduleDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (!Alive(obj)) return;
            Engine.DestroyNow(obj);
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (!Alive(go)) return;
            // Here, an object that is not a root carries its whole root hierarchy into the kept
            // scene. Unity only keeps root objects, and for any other object it logs a warning
            // instead.
            go.transform.root.gameObject.SceneHandle = SceneManagement.SceneManager.DontDestroyScene;
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>().FirstOrDefault();

        public static T[] FindObjectsByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude);

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            bool inactive = findObjectsInactive == FindObjectsInactive.Include;
            var found = new List<T>();
            foreach (GameObject go in Engine.AllGameObjects())
            {
                if (!inactive && !go.activeInHierarchy) continue;
                if (go is T g) { found.Add(g); continue; }
                foreach (Component c in go.ComponentList)
                    if (c is T t && Alive(c)) found.Add(t);
            }
            return found.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Clone(original, parent, worldPositionStays, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Clone(original, null, true, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Clone(original, parent, true, position, rotation);

        public static Object Instantiate(Object original) => Instantiate<Object>(original);
        public static Object Instantiate(Object original, Transform parent) => Instantiate<Object>(original, parent);

        static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
            if (sourceGo == null)
            {
                Object copy = (Object)CloneMembers(original, null);
                copy.name = original.name + "(Clone)";
                copy.Internal_AfterClone();
                return copy;
            }
            GameObject cloneGo = Engine.CloneHierarchy(sourceGo);
            cloneGo.name = sourceGo.name + "(Clone)";
            Transform t = cloneGo.transform;
            if (position.HasValue)
            {
                t.SetParent(parent, false);
                t.SetPositionAndRotation(position.Value, rotation.Value);
            }
            else if (parent != null)
            {
                t.SetParent(parent, worldPositionStays);
            }
            Engine.ActivateClone(cloneGo);
            if (original is GameObject) return cloneGo;
            // A component: the clone's component at the same index.
            int index = sourceGo.ComponentList.IndexOf((Component)original);
            return cloneGo.ComponentList[index];
        }

        // Copies every instance field; arrays and List<T> fields are copied, with element re-mapping through map.
        internal static object CloneMembers(object source, Dictionary<object, object> map)
        {
            // The copy is made without running a constructor or field initializers, and every
            // instance field is copied, private and non-serialized ones included. Unity's
            // Instantiate copies only serialized fields and leaves the rest at their initial
            // values.
            object copy = RuntimeHelpers.GetUninitializedObject(source.GetType());
            CopyFields(source, copy, map, false);
            return copy;
        }

        internal static void CopyFields(object source, object target, Dictionary<object, object> map, bool engineTypesOnly)
        {
            for (Type type = source.GetType(); type != null && type != typeof(object); type = type.BaseType)
            {
                if (engineTypesOnly && type.Assembly != typeof(Object).Assembly) continue;
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.Name == "<IsDestroyed>k__BackingField") continue;
                    if (field.DeclaringType == typeof(Object) && field.Name == "instanceId")
                    {
                        field.SetValue(target, ++nextId);
                        continue;
                    }
                    field.SetValue(target, CopyValue(field.GetValue(source), map));
                }
            }
        }

        static object CopyValue(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            if (map != null && map.TryGetValue(value, out object mapped)) return mapped;
            if (value is Array array && !(value is string))
            {
                Array copy = (Array)array.Clone();
                if (map != null && !array.GetType().GetElementType().IsValueType)
                    for (int i = 0; i < copy.Length; i++)
                    {
                        object e = copy.GetValue(i);
                        if (e != null && map.TryGetValue(e, out object m)) copy.SetValue(m, i);
                    }
                return copy;
            }
            Type type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object e in (IList)value)
                    list.Add(e != null && map != null && map.TryGetValue(e, out object m) ? m : e);
                return list;
            }
            // Any other reference, such as an instance of a plain class or an element of a copied
            // array that the map does not hold, is shared by the original and the copy. Unity
            // gives the copy its own instances of serializable classes.
            return value;
        }
    }

    public class ScriptableObject : Object { }
}
