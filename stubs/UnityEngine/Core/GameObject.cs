// Stand-in for Unity's GameObject, Component and Behaviour: the component model with active state and the lifecycle hooks.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> ComponentList = new List<Component>();
        internal int SceneHandle;
        internal bool IsPrefabAsset;
        internal string Tag = "Untagged";
        bool activeSelfValue = true;
        Transform transformValue;

        public GameObject(string name) : this(name, false) { }

        internal GameObject(string name, bool prefabAsset)
        {
            this.name = name;
            IsPrefabAsset = prefabAsset;
            transformValue = new Transform();
            transformValue.Attach(this);
            ComponentList.Add(transformValue);
            if (!prefabAsset) Engine.Register(this);
        }

        public Transform transform => transformValue;
        int layerValue;
        public int layer { get => layerValue; set { if (layerValue != value) Physics.Structure++; layerValue = value; } }
        public bool activeSelf => activeSelfValue;

        public bool activeInHierarchy
        {
            get
            {
                if (IsDestroyed || IsPrefabAsset || !activeSelfValue) return false;
                Transform parent = transformValue.parent;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (value == activeSelfValue) return;
            List<GameObject> before = Engine.Hierarchy(this).Where(g => g.activeInHierarchy).ToList();
            activeSelfValue = value;
            if (IsPrefabAsset) return;
            Physics.Structure++;
            if (value) Engine.OnBecameActive(this);
            else foreach (GameObject g in before) Engine.OnBecameInactive(g);
        }

        internal void SetActiveSilently(bool value) => activeSelfValue = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            if (type.IsAbstract) throw new ArgumentException($"Cannot add abstract component {type.Name}");
            foreach (object attribute in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                var require = (RequireComponent)attribute;
                // Only the first two required types are read. Unity also adds a third type named
                // in RequireComponent.
                foreach (Type needed in new[] { require.m_Type0, require.m_Type1 })
                    if (needed != null && GetComponent(needed) == null) AddComponent(needed);
            }
            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            ComponentList.Add(component);
            component.Internal_OnAttach();
            if (!IsPrefabAsset) Engine.OnComponentAdded(component);
            return component;
        }

        internal Component GetComponent(Type type) =>
            ComponentList.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.IsDestroyed);

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public T[] GetComponents<T>() => ComponentList.Where(c => c is T && !c.IsDestroyed).Cast<T>().ToArray();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            foreach (GameObject g in Engine.Hierarchy(this))
            {
                if (!includeInactive && !IsPrefabAsset && !g.activeInHierarchy) continue;
                if (!includeInactive && IsPrefabAsset && !g.activeSelfValue) continue;
                foreach (Component c in g.ComponentList)
                    if (c is T t && !c.IsDestroyed) found.Add(t);
            }
            return found.ToArray();
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transformValue; t != null; t = t.parent)
            {
                if (!IsPrefabAsset && !t.gameObject.activeInHierarchy) continue;
                T found = t.gameObject.GetComponent<T>();
                if (found != null && !(found is Object o && o.IsDestroyed)) return found;
            }
            return default;
        }

        public static GameObject Find(string name)
        {
            foreach (GameObject g in Engine.AllGameObjects())
            {
                if (!g.activeInHierarchy) continue;
                if (name.Contains('/'))
                {
                    // A path with a leading "/" is never matched here, so it gives null. Unity
                    // would treat it as a path from a root object.
                    if (g.transform.parent == null && !name.StartsWith("/"))
                    {
                        int slash = name.IndexOf('/');
                        if (g.name == name.Substring(0, slash))
                        {
                            Transform t = g.transform.Find(name.Substring(slash + 1));
                            if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                        }
                    }
                }
                else if (g.name == name) return g;
            }
            return null;
        }
    }

    public partial class Component : Object
    {
        GameObject owner;

        internal void Attach(GameObject gameObject)
        {
            owner = gameObject;
        }

        internal virtual void Internal_OnAttach() { }
        internal virtual void Internal_OnDestroy() { }

        public GameObject gameObject => owner;
        public Transform transform => owner?.transform;

        public string tag
        {
            get { return owner.Tag; }
            set { owner.Tag = value; }
        }

        public T GetComponent<T>() => owner.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => (component = owner.GetComponent<T>()) != null;
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => owner.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        bool enabledValue = true;
        internal bool Awoken, Started, EnabledCalled;

        public bool enabled
        {
            get { return enabledValue; }
            set
            {
                if (value == enabledValue) return;
                enabledValue = value;
                if (this is MonoBehaviour mb && gameObject != null && gameObject.activeInHierarchy && Awoken)
                {
                    if (value) Engine.CallEnable(mb);
                    else Engine.CallDisable(mb);
                }
            }
        }

        public bool isActiveAndEnabled => enabledValue && gameObject != null && gameObject.activeInHierarchy;
    }
}
