// Engine stand-in (UnityEngine): GameObject, its components and lookups, and primitives. A plain stand-in, not the engine.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    /// <summary>
    /// A node of the scene: a Transform, components and an active flag. A root's <c>sceneData</c> says
    /// which scene it is in; a root without one is a prefab (never active in the hierarchy).
    /// </summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform tf;
        internal bool selfActive = true, dying;
        internal SceneData sceneData;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            objName = name;
            sceneData = SceneManager.active;
            Engine.gameObjects.Add(this);
            Attach(new Transform());
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components) AddComponent(t);
        }

        internal override void Fresh() { base.Fresh(); Engine.gameObjects.Add(this); }

        public Transform transform => tf;
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string tag) => this.tag == tag;
        public bool activeSelf => selfActive;
        public Scene scene => new Scene(RootObject.sceneData);
        internal GameObject RootObject => tf.root.go;
        internal bool InScene => RootObject.sceneData != null;

        public bool activeInHierarchy
            => !destroyed && !dying && selfActive && (tf.parent != null ? tf.parent.go.activeInHierarchy : sceneData != null);

        public void SetActive(bool value)
        {
            if (selfActive == value) return;
            selfActive = value;
            Engine.SyncTree(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Creates the component, attaches it, then runs Awake and OnEnable when the object is active.</summary>
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType)) return ReplaceTransform(componentType);
            var c = Attach((Component)Activator.CreateInstance(componentType, true));
            Engine.Sync(c);
            return c;
        }

        /// <summary>Attaches an already constructed component (no lifecycle calls yet; AddComponent runs them).</summary>
        internal Component Attach(Component c)
        {
            c.go = this;
            if (c is Transform t) tf = t;
            components.Add(c);
            if (c is MonoBehaviour b) Engine.Register(b);
            Engine.Message(c, "OnStandInAdded", null);
            return c;
        }

        /// <summary>Makes a Transform subclass (e.g. RectTransform) this object's transform in place of the old one.</summary>
        private Transform ReplaceTransform(Type type)
        {
            Transform old = tf;
            if (type.IsInstanceOfType(old)) return old;
            var t = (Transform)Activator.CreateInstance(type, true);
            t.go = this;
            t.lp = old.lp; t.lr = old.lr; t.ls = old.ls; t.pa = old.pa;
            if (old.pa != null) old.pa.kids[old.pa.kids.IndexOf(old)] = t;
            foreach (Transform k in old.kids) { k.pa = t; t.kids.Add(k); }
            components[components.IndexOf(old)] = t;
            tf = t;
            old.destroyed = true;
            Engine.Message(t, "OnStandInAdded", null);
            t.OnStandInParentChanged();
            return t;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components) if (c is T t) return t;
            return default;
        }

        public Component GetComponent(Type type) => components.Find(type.IsInstanceOfType);

        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
        public T[] GetComponents<T>() { var l = new List<T>(); Collect(l, 0, true, false); return l.ToArray(); }
        public T GetComponentInChildren<T>(bool includeInactive = false) => First<T>(1, includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { var l = new List<T>(); GetComponentsInChildren(includeInactive, l); return l.ToArray(); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); Collect(result, 1, includeInactive, false); }
        public T GetComponentInParent<T>(bool includeInactive = false) => First<T>(-1, includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) { var l = new List<T>(); GetComponentsInParent(includeInactive, l); return l.ToArray(); }
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) { results.Clear(); Collect(results, -1, includeInactive, false); }

        private T First<T>(int direction, bool includeInactive)
        {
            var l = new List<T>(1);
            Collect(l, direction, includeInactive, true);
            return l.Count > 0 ? l[0] : default;
        }

        /// <summary>
        /// Components of type T on this object (direction 0), with its children depth first (1) or with its
        /// parents (-1). Objects switched off (activeSelf false) are skipped unless includeInactive.
        /// </summary>
        private bool Collect<T>(List<T> into, int direction, bool includeInactive, bool firstOnly)
        {
            if (includeInactive || selfActive || direction == 0)
                foreach (Component c in components)
                    if (c is T t) { into.Add(t); if (firstOnly) return true; }
            if (direction > 0 && (includeInactive || selfActive))
            {
                foreach (Transform k in tf.kids)
                    if (k.go.Collect(into, 1, includeInactive, firstOnly) && firstOnly) return true;
            }
            else if (direction < 0 && tf.pa != null) return tf.pa.go.Collect(into, -1, includeInactive, firstOnly);
            return firstOnly && into.Count > 0;
        }

        /// <summary>The first active object with this name, or with this path ("A/B", "/Root/B") of names.</summary>
        public static GameObject Find(string name)
        {
            string[] parts = name.Split('/');
            bool rooted = name.StartsWith("/");
            foreach (GameObject g in Engine.gameObjects)
            {
                if (!g.activeInHierarchy || g.objName != parts[parts.Length - 1]) continue;
                Transform t = g.tf;
                int i = parts.Length - 1;
                for (; i >= 0 && parts[i] != ""; i--, t = t?.pa) if (t == null || t.go.objName != parts[i]) break;
                if ((i < 0 || parts[i] == "") && (!rooted || t == null)) return g;
            }
            return null;
        }

        /// <summary>An object with a MeshFilter holding the shape's mesh, a MeshRenderer and the matching collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var g = new GameObject(type.ToString());
            g.AddComponent<MeshFilter>().sharedMesh = Mesh.StandInPrimitive(type);
            g.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Cube) g.AddComponent<BoxCollider>();
            else if (type == PrimitiveType.Sphere) g.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder) g.AddComponent<CapsuleCollider>();
            else g.AddComponent<MeshCollider>();
            return g;
        }

        public static GameObject[] FindGameObjectsWithTag(string tag)
            => Engine.gameObjects.FindAll(g => g.tag == tag && g.activeInHierarchy).ToArray();
    }
}
