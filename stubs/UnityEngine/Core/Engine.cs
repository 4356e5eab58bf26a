// Engine stand-in (UnityEngine): the frame loop (Engine.Tick), lifecycle calls, coroutines, Destroy, Instantiate and Time. A plain stand-in, not the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Runs the stand-in engine. <see cref="Tick"/> is one frame: Start of new behaviours,
    /// PhysicsStep + FixedUpdate, Update, coroutines, LateUpdate, OnGUI, end-of-frame coroutines,
    /// pending Destroy calls, AfterFrame. Lifecycle methods are found by reflection, like the engine does.
    /// </summary>
    public static class Engine
    {
        public static event Action<float> PhysicsStep;
        public static event Action AfterFrame;

        /// <summary>Set by Application.Quit; the host stops ticking when it sees it.</summary>
        public static bool QuitRequested { get; internal set; }

        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        private static MonoBehaviour[] snapshot = new MonoBehaviour[0];
        private static bool dirty, cleanup;
        private static readonly List<MonoBehaviour> starts = new List<MonoBehaviour>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, double at)> pending = new List<(Object, double)>();
        private static readonly List<WeakReference<Object>> assets = new List<WeakReference<Object>>();
        private static readonly List<Object> keptAssets = new List<Object>();
        private static int pruneAt = 4096, serial;
        private const int Fixed = 0, Update = 1, End = 2;

        public static void Tick(float dt = 1f / 60f)
        {
            Time.Advance(dt);
            RunStarts();
            // Physics and FixedUpdate run exactly once per Tick, with the frame's deltaTime as the
            // step. Unity instead runs them zero or more times per frame on a fixed timestep.
            PhysicsStep?.Invoke(Time.deltaTime);
            Each(h => h.FixedUpdate);
            Resume(Fixed);
            RunStarts();
            Each(h => h.Update);
            Resume(Update);
            RunStarts();
            Each(h => h.LateUpdate);
            // OnGUI is called once per Tick in this stub. Unity can call it several times in one
            // frame, once for each GUI event it handles.
            Each(h => h.OnGUI);
            Resume(End);
            ProcessDestroy();
            AfterFrame?.Invoke();
        }

        /// <summary>Lifecycle methods of one behaviour type, found once by name (private ones too).</summary>
        internal sealed class Hooks
        {
            internal MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy, OnGUI, OnApplicationQuit;
            internal int order;
            private static readonly Dictionary<Type, Hooks> cache = new Dictionary<Type, Hooks>();

            internal static Hooks For(Type t)
            {
                if (cache.TryGetValue(t, out Hooks h)) return h;
                h = new Hooks { order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0 };
                foreach (FieldInfo f in typeof(Hooks).GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
                    if (f.FieldType == typeof(MethodInfo)) f.SetValue(h, FindMethod(t, f.Name, null));
                return cache[t] = h;
            }
        }

        private static readonly Dictionary<(Type, string, Type), MethodInfo> methods = new Dictionary<(Type, string, Type), MethodInfo>();

        /// <summary>An instance method by name taking nothing, or (preferred) one argument of type <paramref name="arg"/>.</summary>
        private static MethodInfo FindMethod(Type type, string name, Type arg)
        {
            if (methods.TryGetValue((type, name, arg), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(Object) && found == null; t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (m.Name != name || m.IsAbstract || m.ContainsGenericParameters) continue;
                    ParameterInfo[] ps = m.GetParameters();
                    if (ps.Length == 1 && arg != null && ps[0].ParameterType.IsAssignableFrom(arg)) { found = m; break; }
                    if (ps.Length == 0 && found == null) found = m;
                }
            return methods[(type, name, arg)] = found;
        }

        /// <summary>Calls a method; an exception is logged (like the engine does) instead of thrown.</summary>
        private static object Call(object target, MethodInfo m, object arg = null)
        {
            if (m == null) return null;
            try
            {
                object[] args = arg != null && m.GetParameters().Length == 1 ? new[] { arg } : null;
                return m.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null);
            }
            catch (Exception e) { Debug.LogException(e); return null; }
        }

        /// <summary>Calls <paramref name="method"/> on any object if its type declares it (with one argument or none).</summary>
        internal static void Message(object target, string method, object arg)
            => Call(target, FindMethod(target.GetType(), method, arg?.GetType()), arg);

        /// <summary>Sends a message (e.g. OnTriggerEnter with a Collider) to a component on an active object.</summary>
        internal static void Invoke(Component target, string method, object arg)
        {
            if (Object.Alive(target) && target.go.activeInHierarchy) Message(target, method, arg);
        }

        /// <summary>Sends a message to every component of the object.</summary>
        internal static void SendMessage(GameObject target, string method, object arg)
        {
            if (Object.Alive(target)) foreach (Component c in target.components.ToArray()) Invoke(c, method, arg);
        }

        internal static void Register(MonoBehaviour b)
        {
            b.hooks = Hooks.For(b.GetType());
            int i = behaviours.Count;
            while (i > 0 && behaviours[i - 1].hooks.order > b.hooks.order) i--;
            behaviours.Insert(i, b);
            dirty = true;
        }

        internal static void RegisterAsset(Object o)
        {
            if (o is ScriptableObject) { keptAssets.Add(o); return; }
            assets.Add(new WeakReference<Object>(o));
            if (assets.Count < pruneAt) return;
            assets.RemoveAll(w => !w.TryGetTarget(out Object x) || x.destroyed);
            pruneAt = assets.Count * 2 + 4096;
        }

        /// <summary>
        /// Brings a behaviour's state in line with its object: Awake the first time the object is active,
        /// OnEnable/OnDisable when "active and enabled" changes; deactivation stops its coroutines.
        /// </summary>
        internal static void Sync(Component c)
        {
            if (!(c is MonoBehaviour b) || b.destroyed || b.go == null) return;
            bool active = b.go.activeInHierarchy;
            if (active && !b.awoken)
            {
                b.awoken = true;
                Call(b, b.hooks.Awake);
                if (b.destroyed) return;
                active = b.go.activeInHierarchy;
            }
            bool want = active && b.on && b.awoken;
            if (want == b.live) return;
            b.live = want;
            if (want)
            {
                if (!b.started) starts.Add(b);
                Call(b, b.hooks.OnEnable);
            }
            else
            {
                Call(b, b.hooks.OnDisable);
                if (!active) StopCoroutines(b, null);
            }
        }

        internal static void SyncTree(GameObject g)
        {
            foreach (Component c in g.components.ToArray()) Sync(c);
            foreach (Transform k in g.tf.kids.ToArray()) SyncTree(k.go);
        }

        private static void Subtree(GameObject g, List<GameObject> into)
        {
            into.Add(g);
            foreach (Transform k in g.tf.kids) Subtree(k.go, into);
        }

        private static void RunStarts()
        {
            while (starts.Count > 0)
            {
                MonoBehaviour[] batch = starts.OrderBy(b => b.hooks.order).ToArray();
                starts.Clear();
                foreach (MonoBehaviour b in batch)
                {
                    if (b.started || !b.live || b.destroyed) continue;
                    b.started = true;
                    if (Call(b, b.hooks.Start) is IEnumerator routine) StartCoroutine(b, routine);
                }
            }
        }

        private static void Each(Func<Hooks, MethodInfo> pick)
        {
            if (dirty) { snapshot = behaviours.ToArray(); dirty = false; }
            foreach (MonoBehaviour b in snapshot)
            {
                if (!b.live || !b.started || b.destroyed) continue;
                MethodInfo m = pick(b.hooks);
                if (m != null) Call(b, m);
            }
        }

        internal static void Quit()
        {
            QuitRequested = true;
            foreach (MonoBehaviour b in behaviours.ToArray()) if (b.live) Call(b, b.hooks.OnApplicationQuit);
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (!owner.go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner, first = routine };
            co.stack.Push(routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (Coroutine co in coroutines) if (co.owner == owner && (routine == null || co.first == routine)) co.done = true;
        }

        /// <summary>Runs a coroutine until it yields something to wait for; nested enumerators run at once.</summary>
        private static void Step(Coroutine co)
        {
            while (!co.done)
            {
                if (!Object.Alive(co.owner)) { co.done = true; return; }
                IEnumerator top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.done = true; return; }
                if (!more)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) co.done = true;
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.wait = y;
                co.frame = Time.frameCount;
                co.serial = serial;
                if (y is WaitForSeconds w) co.until = Time.t + w.seconds;
                return;
            }
        }

        private static bool Ready(Coroutine co, int phase)
        {
            switch (co.wait)
            {
                case WaitForEndOfFrame _: return phase == End && co.serial < serial;
                case WaitForFixedUpdate _: return phase == Fixed && co.serial < serial;
                case Coroutine other: return phase == Update && other.done;
                case WaitForSeconds _: return phase == Update && co.frame < Time.frameCount && Time.t >= co.until;
                default: return phase == Update && co.frame < Time.frameCount;
            }
        }

        private static void Resume(int phase)
        {
            serial++;
            foreach (Coroutine co in coroutines.ToArray()) if (!co.done && Ready(co, phase)) Step(co);
            coroutines.RemoveAll(c => c.done);
        }

        // ---- destruction, scenes, lookups ----

        internal static void Destroy(Object obj, float t)
        {
            if (Object.Alive(obj)) pending.Add((obj, Time.t + t));
        }

        private static void ProcessDestroy()
        {
            for (int i = 0; i < pending.Count; i++)
                if (pending[i].at <= Time.t) { Object o = pending[i].obj; pending.RemoveAt(i--); DestroyNow(o); }
            if (!cleanup) return;
            cleanup = false;
            gameObjects.RemoveAll(g => g.destroyed);
            behaviours.RemoveAll(b => b.destroyed);
            keptAssets.RemoveAll(o => o.destroyed);
            dirty = true;
        }

        /// <summary>Destroys now: OnDisable, then OnDestroy (for behaviours that woke), then the object is null.</summary>
        internal static void DestroyNow(Object o)
        {
            if (!Object.Alive(o)) return;
            cleanup = true;
            if (o is GameObject g)
            {
                var all = new List<GameObject>();
                Subtree(g, all);
                foreach (GameObject x in all) x.dying = true;
                SyncTree(g);
                foreach (GameObject x in all) foreach (Component c in x.components.ToArray()) Finish(c);
                foreach (GameObject x in all) x.destroyed = true;
                g.tf.pa?.kids.Remove(g.tf);
            }
            else if (o is Transform) Debug.LogError("Destroying the Transform component is not allowed; destroy the GameObject.");
            else if (o is Component c)
            {
                if (c is MonoBehaviour b && b.live) { b.live = false; Call(b, b.hooks.OnDisable); }
                Finish(c);
                c.go.components.Remove(c);
            }
            else
            {
                if (o is ScriptableObject) Message(o, "OnDestroy", null);
                Message(o, "OnStandInDestroyed", null);
                o.destroyed = true;
            }
        }

        private static void Finish(Component c)
        {
            if (c is MonoBehaviour b)
            {
                StopCoroutines(b, null);
                if (b.awoken) Call(b, b.hooks.OnDestroy);
            }
            Message(c, "OnStandInDestroyed", null);
            c.destroyed = true;
        }

        internal static void KeepOnLoad(Object target)
        {
            GameObject root = (target as GameObject ?? (target as Component)?.go)?.RootObject;
            if (root != null && root.sceneData != null) root.sceneData = SceneManager.kept;
        }

        /// <summary>
        /// Makes a root object a prefab: outside every scene, never active in the hierarchy (no Awake,
        /// no updates, not found by FindObjectsOfType); Instantiate makes live copies of it.
        /// </summary>
        internal static void MakePrefab(GameObject g)
        {
            if (g.tf.pa != null) g.tf.SetParent(null, true);
            g.sceneData = null;
            SyncTree(g);
        }

        internal static GameObject[] Roots(SceneData scene)
            => scene == null ? new GameObject[0] : gameObjects.FindAll(g => !g.destroyed && g.tf.pa == null && g.sceneData == scene).ToArray();

        /// <summary>
        /// Objects of type T: components/GameObjects of the scenes (active only unless includeInactive),
        /// with prefabs and assets too when <paramref name="everything"/>.
        /// </summary>
        internal static List<T> Find<T>(bool includeInactive, bool everything, bool firstOnly) where T : class
        {
            var list = new List<T>();
            Type t = typeof(T);
            bool sceneKind = t.IsInterface || t.IsAssignableFrom(typeof(GameObject)) || typeof(Component).IsAssignableFrom(t);
            if (sceneKind)
                foreach (GameObject g in gameObjects)
                {
                    if (g.destroyed) continue;
                    bool? shown = null;  // worked out only for objects holding a match
                    if (g is T gt)
                    {
                        if (!(shown ??= Shown(g, includeInactive, everything))) continue;
                        list.Add(gt);
                        if (firstOnly) return list;
                    }
                    foreach (Component c in g.components)
                    {
                        if (!(c is T ct)) continue;
                        if (!(shown ??= Shown(g, includeInactive, everything))) break;
                        list.Add(ct);
                        if (firstOnly) return list;
                    }
                }
            if (sceneKind && (typeof(Component).IsAssignableFrom(t) || t == typeof(GameObject))) return list;
            foreach (Object o in keptAssets) if (!o.destroyed && o is T kt) list.Add(kt);
            foreach (WeakReference<Object> w in assets)
                if (w.TryGetTarget(out Object o) && !o.destroyed && o is T at) list.Add(at);
            return list;
        }

        private static bool Shown(GameObject g, bool includeInactive, bool everything)
            => everything || (includeInactive ? g.InScene : g.activeInHierarchy);

        // ---- Instantiate ----

        private static readonly Func<object, object> Shallow = (Func<object, object>)Delegate.CreateDelegate(
            typeof(Func<object, object>), typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic));

        /// <summary>
        /// Copies an object. For a GameObject (or a component of one) the whole hierarchy is copied with its
        /// components; references into the copied hierarchy are pointed at the copies, arrays, lists and
        /// other collections are copied (not shared), [Serializable] plain objects are copied deeply.
        /// </summary>
        internal static T Clone<T>(T original, Transform parent, bool worldStays, (Vector3 pos, Quaternion rot)? pose) where T : Object
        {
            if (!Object.Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject src = original as GameObject ?? (original as Component)?.go;
            if (src == null)
            {
                // Copies are made with MemberwiseClone, both here and for every object and
                // component below. Every field therefore starts with the original's value,
                // including private and [NonSerialized] ones. Unity's Instantiate copies
                // serialized fields only.
                var copy = (Object)Shallow(original);
                map[original] = copy;
                Fixup(copy, map);
                copy.Fresh();
                copy.objName = original.objName + "(Clone)";
                return (T)copy;
            }
            var tree = new List<GameObject>();
            Subtree(src, tree);
            foreach (GameObject g in tree)
            {
                map[g] = Shallow(g);
                foreach (Component c in g.components) map[c] = Shallow(c);
            }
            var made = map.Values.Cast<Object>().ToList();
            foreach (Object o in made) Fixup(o, map);
            foreach (Object o in made) o.Fresh();
            var root = (GameObject)map[src];
            root.objName += "(Clone)";
            Transform t = root.tf;
            t.pa = null;
            root.sceneData = SceneManager.active;
            if (parent != null) { t.pa = parent; parent.kids.Add(t); }
            if (parent == null || worldStays) { t.position = src.tf.position; t.rotation = src.tf.rotation; }
            if (pose.HasValue) t.SetPositionAndRotation(pose.Value.pos, pose.Value.rot);
            foreach (Object o in made) if (o is Component c) Message(c, "OnStandInAdded", null);
            t.OnStandInParentChanged();
            SyncTree(root);
            return (T)map[original];
        }

        private static readonly Dictionary<Type, FieldInfo[]> refFields = new Dictionary<Type, FieldInfo[]>();

        private static FieldInfo[] RefFields(Type type)
        {
            if (refFields.TryGetValue(type, out FieldInfo[] fs)) return fs;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!f.FieldType.IsValueType && f.FieldType != typeof(string) && !typeof(Delegate).IsAssignableFrom(f.FieldType)) list.Add(f);
            return refFields[type] = list.ToArray();
        }

        private static void Fixup(object obj, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in RefFields(obj.GetType()))
            {
                object v = f.GetValue(obj);
                if (v == null) continue;
                object n = Remap(v, map);
                if (!ReferenceEquals(n, v)) f.SetValue(obj, n);
            }
        }

        private static object Remap(object v, Dictionary<object, object> map)
        {
            if (map.TryGetValue(v, out object m)) return m;
            Type t = v.GetType();
            if (v is Object || v is Delegate || v is string || v is MemberInfo || t.IsValueType) return v;
            if (v is Array a)
            {
                var copy = (Array)a.Clone();
                map[v] = copy;
                if (a.Rank == 1 && !t.GetElementType().IsValueType)
                    for (int i = 0; i < copy.Length; i++) if (copy.GetValue(i) is object e) copy.SetValue(Remap(e, map), i);
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(t, v);
                map[v] = copy;
                if (!t.GetGenericArguments()[0].IsValueType)
                    for (int i = 0; i < copy.Count; i++) if (copy[i] is object e) copy[i] = Remap(e, map);
                return copy;
            }
            if (t.IsDefined(typeof(SerializableAttribute), false) && t.Namespace?.StartsWith("System") != true)
            {
                object copy = Shallow(v);
                map[v] = copy;
                Fixup(copy, map);
                return copy;
            }
            ConstructorInfo ctor = CopyConstructor(t);
            if (ctor == null) return v;
            return map[v] = ctor.Invoke(new[] { v });
        }

        private static readonly Dictionary<Type, ConstructorInfo> copyCtors = new Dictionary<Type, ConstructorInfo>();

        /// <summary>A constructor taking one collection interface the type itself implements (Dictionary, HashSet, Queue...).</summary>
        private static ConstructorInfo CopyConstructor(Type t)
        {
            if (copyCtors.TryGetValue(t, out ConstructorInfo c)) return c;
            c = typeof(IEnumerable).IsAssignableFrom(t) ? t.GetConstructors().FirstOrDefault(k =>
            {
                ParameterInfo[] ps = k.GetParameters();
                return ps.Length == 1 && ps[0].ParameterType.IsInterface && ps[0].ParameterType.IsAssignableFrom(t);
            }) : null;
            return copyCtors[t] = c;
        }
    }

    /// <summary>Frame time, following <see cref="Engine.Tick"/> (real time is simulated too: one tick = its dt).</summary>
    public static class Time
    {
        internal static double t, ut, rt;
        public static float time => (float)t;
        public static float deltaTime { get; private set; }
        public static float unscaledTime => (float)ut;
        public static float unscaledDeltaTime { get; private set; }
        public static float realtimeSinceStartup => (float)rt;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            t += deltaTime;
            ut += dt;
            rt += dt;
        }
    }
}
