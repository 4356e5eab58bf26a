// Engine stand-in (UnityEngine.SceneManagement, UnityEngine.Events): scenes and UnityEvent/UnityAction. A plain stand-in, not the engine.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    /// <summary>What a Scene value points at; a GameObject root keeps the one it belongs to.</summary>
    internal sealed class SceneData
    {
        private static int lastHandle;
        internal readonly string name;
        internal readonly int handle = ++lastHandle;
        internal SceneData(string name) => this.name = name;
    }

    public struct Scene : IEquatable<Scene>
    {
        internal readonly SceneData data;
        internal Scene(SceneData data) => this.data = data;

        public string name => data?.name;
        public int handle => data?.handle ?? 0;
        public bool IsValid() => data != null;

        public bool Equals(Scene other) => data == other.data;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.data == b.data;
        public static bool operator !=(Scene a, Scene b) => a.data != b.data;
    }

    /// <summary>One active scene plus the scene of objects kept across loads. LoadScene works at once.</summary>
    public static class SceneManager
    {
        internal static SceneData active = new SceneData("SampleScene");
        internal static readonly SceneData kept = new SceneData("DontDestroyOnLoad");
        private static readonly List<SceneData> loaded = new List<SceneData> { active };

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;

        /// <summary>Single: unloads (destroys) the loaded scenes first. Either way raises sceneLoaded for the new scene.</summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            // Unity finishes a LoadScene call in the next frame; here the old roots are already
            // destroyed and sceneLoaded has fired before this method returns.
            if (mode == LoadSceneMode.Single)
            {
                foreach (SceneData s in loaded.ToArray())
                {
                    foreach (GameObject g in Engine.Roots(s)) Engine.DestroyNow(g);
                    loaded.Remove(s);
                    sceneUnloaded?.Invoke(new Scene(s));
                }
            }
            // Any name is accepted and gives a new empty scene, while Unity logs an error for a
            // scene that is not in the build settings and loads nothing.
            var scene = new SceneData(sceneName);
            loaded.Add(scene);
            if (mode == LoadSceneMode.Single) active = scene;
            sceneLoaded?.Invoke(new Scene(scene), mode);
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    /// <summary>A list of listeners, called in the order they were added.</summary>
    [Serializable]
    public abstract class UnityEventBase
    {
        private List<Delegate> calls = new List<Delegate>();
        protected void Add(Delegate d) { if (d != null) calls.Add(d); }
        protected void Remove(Delegate d) => calls.Remove(d);
        protected Delegate[] Calls => calls.ToArray();
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void RemoveListener(UnityAction call) => Remove(call);
        public void Invoke() { foreach (Delegate d in Calls) ((UnityAction)d)(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void RemoveListener(UnityAction<T0> call) => Remove(call);
        public void Invoke(T0 arg0) { foreach (Delegate d in Calls) ((UnityAction<T0>)d)(arg0); }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => Remove(call);
        public void Invoke(T0 arg0, T1 arg1) { foreach (Delegate d in Calls) ((UnityAction<T0, T1>)d)(arg0, arg1); }
    }
}
