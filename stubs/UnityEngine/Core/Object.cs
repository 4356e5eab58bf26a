// Engine stand-in (UnityEngine): Object (the base of every engine object), ScriptableObject, Resources. A plain stand-in, not the engine.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Base of engine objects. A destroyed object compares equal to null (==, != and the implicit bool),
    /// like the engine's objects; Equals/GetHashCode stay by reference so collections keep working.
    /// </summary>
    public class Object
    {
        private static int lastId;
        internal int id;
        internal bool destroyed;
        internal string objName = "";

        public Object()
        {
            id = ++lastId;
            if (!(this is GameObject) && !(this is Component)) Engine.RegisterAsset(this);
        }

        /// <summary>Called on a fresh copy made by Instantiate (no constructor ran): new id, registration.</summary>
        internal virtual void Fresh()
        {
            id = ++lastId;
            destroyed = false;
            if (!(this is GameObject) && !(this is Component)) Engine.RegisterAsset(this);
        }

        public string name
        {
            get => this is Component c ? c.gameObject?.objName : objName;
            set { if (this is Component c) { if (c.gameObject != null) c.gameObject.objName = value; } else objName = value; }
        }

        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => id;

        internal static bool Alive(Object o) => (object)o != null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        /// <summary>Destroys at the end of the current (or next) frame, after <paramref name="t"/> seconds.</summary>
        public static void Destroy(Object obj, float t = 0f) => Engine.Destroy(obj, t);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) => Engine.DestroyNow(obj);
        public static void DontDestroyOnLoad(Object target) => Engine.KeepOnLoad(target);

        public static T Instantiate<T>(T original) where T : Object => Engine.Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Engine.Clone(original, parent, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => Engine.Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Engine.Clone(original, null, false, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => Engine.Clone(original, parent, false, (position, rotation));

        public static T FindObjectOfType<T>(bool includeInactive = false) where T : Object
            => Engine.Find<T>(includeInactive, false, true).Find(_ => true);
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
            => Engine.Find<T>(includeInactive, false, false).ToArray();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>();
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
            => FindObjectsOfType<T>(findObjectsInactive == FindObjectsInactive.Include);
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
    }

    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
    }

    [Flags]
    public enum HideFlags
    {
        None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8,
        DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61
    }

    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }

    /// <summary>A data object outside any scene; CreateInstance runs its Awake and OnEnable if it declares them.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Engine.Message(so, "Awake", null);
            Engine.Message(so, "OnEnable", null);
            return so;
        }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type: scene objects (inactive too), prefabs and assets.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.Find<T>(true, true, false).ToArray();
    }
}
