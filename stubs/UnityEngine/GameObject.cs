// Stand-in for the engine's GameObject: a named node that holds components, with active state
// and scene lookup by name or path.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private Transform transformComponent;
        private bool activeSelfState = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transformComponent = new Transform();
            transformComponent.Attach(this);
            this.components.Add(transformComponent);
            EngineLoop.Register(this);
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform => transformComponent;

        public GameObject gameObject => this;

        public string tag { get; set; } = "Untagged";

        /// <summary>
        /// Any int is kept here, while Unity accepts only layers 0 to 31.
        /// </summary>
        public int layer { get; set; }

        public bool activeSelf => activeSelfState;

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed || !activeSelfState) return false;
                var parent = transform.parent;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (activeSelfState == value) return;
            bool wasActive = activeInHierarchy;
            activeSelfState = value;
            bool isActive = activeInHierarchy;
            if (wasActive != isActive) EngineLoop.HierarchyActivationChanged(this, isActive);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Unlike Unity, this stub neither adds the components named by RequireComponent nor
        /// refuses a second copy of a component marked DisallowMultipleComponent, so every call
        /// adds a new one.
        /// </summary>
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return ReplaceTransform(type);
            var component = AddComponentQuietly(type);
            EngineLoop.ComponentAdded(component);
            return component;
        }

        /// <summary>Adds a component without sending it any message (for Instantiate).</summary>
        internal Component AddComponentQuietly(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return ReplaceTransform(type);
            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            components.Add(component);
            return component;
        }

        internal void SetActiveQuietly(bool value) => activeSelfState = value;

        /// <summary>Swaps the plain Transform for a subclass (a RectTransform), keeping its place.</summary>
        private Component ReplaceTransform(Type type)
        {
            if (transformComponent.GetType() == type) return transformComponent;
            var old = transformComponent;
            var replacement = (Transform)Activator.CreateInstance(type, true);
            replacement.Attach(this);
            replacement.TakePlaceOf(old);
            components[components.IndexOf(old)] = replacement;
            transformComponent = replacement;
            return replacement;
        }

        public T GetComponent<T>() => transform.GetComponent<T>();

        public Component GetComponent(Type type) => transform.GetComponent(type);

        public T[] GetComponents<T>() => transform.GetComponents<T>();

        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        /// <summary>
        /// Finds an active object by name, or by a path of names separated by '/'.
        /// </summary>
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            string path = name.TrimStart('/');
            int slash = path.IndexOf('/');
            string first = slash < 0 ? path : path.Substring(0, slash);
            foreach (var go in EngineLoop.AllGameObjects())
            {
                if (!go.activeInHierarchy) continue;
                if (name.StartsWith("/") && go.transform.parent != null) continue;
                if (slash < 0)
                {
                    if (go.name == first) return go;
                }
                else if (go.name == first)
                {
                    var found = go.transform.Find(path.Substring(slash + 1));
                    if (found != null && found.gameObject.activeInHierarchy) return found.gameObject;
                }
            }
            return null;
        }

        internal override void DestroyNow()
        {
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in components.ToArray()) c.DestroyNow();
            transform.SetParent(null);
            base.DestroyNow();
            EngineLoop.Unregister(this);
        }
    }
}
