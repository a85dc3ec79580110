// Stand-in for Unity's UnityEngine.GameObject: components, active state with OnEnable/OnDisable, tags and layers.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool dontDestroyOnLoad;
        internal bool isAsset;
        bool active = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Any(t => t.Name == "RectTransform");
            AttachTransform(rect ? (Transform)Activator.CreateInstance(components.First(t => t.Name == "RectTransform")) : new Transform());
            Player.Register(this);
            OnCreated();
            foreach (var t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        /// <summary>Called once a new object is registered (the scene stand-in assigns its scene here).</summary>
        partial void OnCreated();

        internal void AttachTransform(Transform t)
        {
            t.owner = this;
            if (transform != null)
            {
                t.CopyFrom(transform);
                components[components.IndexOf(transform)] = t;
            }
            else components.Insert(0, t);
            transform = t;
        }

        public Transform transform { get; private set; }
        /// <summary>
        /// Any string is accepted as a tag here, while Unity throws when the tag is not defined in
        /// the project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Any integer is stored as the layer here, while Unity accepts only 0 to 31 and logs an
        /// error otherwise.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        internal bool IsAsset => transform.root.gameObject.isAsset;

        public bool CompareTag(string tag) => this.tag == tag;

        public void SetActive(bool value)
        {
            if (active == value) return;
            bool was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) Lifecycle.HierarchyActiveChanged(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var requiredType in required.Types)
                    if (requiredType != null && !requiredType.IsAbstract && GetComponent(requiredType) == null) AddComponent(requiredType);
            var c = Cloner.FillDefaults((Component)Activator.CreateInstance(type));
            if (c is Transform t) { AttachTransform(t); return t; }
            c.owner = this;
            components.Add(c);
            if (c is MonoBehaviour mb && activeInHierarchy && !IsAsset) Lifecycle.Activate(mb);
            return c;
        }

        internal IEnumerable<T> Own<T>() => components.Where(c => !c.destroyed).OfType<T>();
        internal IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            for (int i = 0; i < transform.childCount; i++)
                foreach (var g in transform.GetChild(i).gameObject.SelfAndDescendants(includeInactive)) yield return g;
        }
        IEnumerable<GameObject> SelfAndAncestors(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
        }

        public T GetComponent<T>() => Own<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => Own<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false)
            => SelfAndDescendants(includeInactive).SelectMany(g => g.Own<T>()).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
            => SelfAndDescendants(includeInactive).SelectMany(g => g.Own<T>()).ToArray();
        public T GetComponentInParent<T>(bool includeInactive = false)
            => SelfAndAncestors(includeInactive).SelectMany(g => g.Own<T>()).FirstOrDefault();
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
            => SelfAndAncestors(includeInactive).SelectMany(g => g.Own<T>()).ToArray();

        /// <summary>
        /// A name with a slash matches any live active object whose path ends with that text (a
        /// leading slash is dropped), so "/A/B" also finds Root/A/B; in Unity a leading slash
        /// starts the path at a root object.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (var go in Player.LiveObjects(false))
                if (go.name == name || (name.Contains('/') && PathOf(go).EndsWith(name.TrimStart('/')))) return go;
            return null;
        }
        static string PathOf(GameObject go) => go.transform.parent == null ? go.name : PathOf(go.transform.parent.gameObject) + "/" + go.name;
        public static GameObject FindGameObjectWithTag(string tag) => Player.LiveObjects(false).FirstOrDefault(g => g.tag == tag);
    }
}
