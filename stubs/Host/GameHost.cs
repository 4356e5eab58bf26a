// Host stand-in: the mod loader's start and the game's main loop. It loads the plug-ins from their
// built DLLs in a plug-ins folder the way the loader does, then boots the game into the round
// scene as host, with the local player in the ship, and ticks frames until the game quits. Used by example/ and the tests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class GameHost
    {
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static GameObject Manager { get; private set; }
        public static bool Started => Manager != null;

        /// <summary>
        /// Loads every plug-in found in the DLLs of pluginsFolder (the folder that also holds their
        /// GameAssets), in dependency order, with the game folder at gameRoot, then boots the game.
        /// </summary>
        public static void Start(string gameRoot, string pluginsFolder)
        {
            if (Started) throw new InvalidOperationException("The game is already running");
            Paths.SetGameRoot(gameRoot);
            LoadPlugins(pluginsFolder);
            GameNetworkManager.Boot();
            Tick(30);
        }

        private static void LoadPlugins(string pluginsFolder)
        {
            var found = new Dictionary<string, PluginInfo>();
            var types = new Dictionary<string, Type>();
            foreach (string dll in Directory.GetFiles(Path.GetFullPath(pluginsFolder), "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                foreach (Type type in PluginTypes(dll))
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    if (found.ContainsKey(meta.GUID)) continue;
                    found[meta.GUID] = new PluginInfo
                    {
                        Metadata = meta,
                        Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray(),
                        Location = dll,
                    };
                    types[meta.GUID] = type;
                }
            }

            Manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(Manager);
            var loaded = new HashSet<string>();
            var visiting = new HashSet<string>();
            foreach (string guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal))
                Load(guid, found, types, loaded, visiting);
        }

        // Loads the plug-in after what it depends on; one whose hard dependency is missing is skipped.
        private static bool Load(string guid, Dictionary<string, PluginInfo> found, Dictionary<string, Type> types,
            HashSet<string> loaded, HashSet<string> visiting)
        {
            if (loaded.Contains(guid)) return true;
            if (!found.TryGetValue(guid, out PluginInfo info) || !visiting.Add(guid)) return false;
            foreach (BepInDependency dependency in info.Dependencies)
            {
                bool soft = (dependency.Flags & BepInDependency.DependencyFlags.SoftDependency) != 0;
                if (!Load(dependency.DependencyGUID, found, types, loaded, visiting) && !soft)
                {
                    Log.LogError($"Could not load [{info.Metadata.Name}] because it depends on {dependency.DependencyGUID}, which is missing");
                    return false;
                }
            }
            Chainloader.PluginInfos[guid] = info;
            Log.LogInfo($"Loading [{info.Metadata.Name} {info.Metadata.Version}]");
            try
            {
                Manager.AddComponent(types[guid]);
            }
            catch (Exception e)
            {
                Chainloader.PluginInfos.Remove(guid);
                Log.LogError($"Error loading [{info.Metadata.Name}]: {e}");
                return false;
            }
            loaded.Add(guid);
            return true;
        }

        private static IEnumerable<Type> PluginTypes(string dll)
        {
            Type[] all;
            try
            {
                all = AssemblyLoadContext.Default.LoadFromAssemblyPath(dll).GetTypes();
            }
            catch (ReflectionTypeLoadException e) { all = e.Types.Where(t => t != null).ToArray(); }
            catch (Exception e) when (e is BadImageFormatException || e is FileLoadException) { return Array.Empty<Type>(); }
            return all.Where(t => !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
        }

        public static void Tick(int frames = 1)
        {
            for (int i = 0; i < frames && !Engine.QuitRequested; i++) Engine.Tick();
        }

        /// <summary>Runs frames until the game time has moved on by the given seconds.</summary>
        public static void Run(float seconds)
        {
            float end = Time.time + seconds;
            while (Time.time < end && !Engine.QuitRequested) Engine.Tick();
        }

        /// <summary>The local player types a line at the ship's terminal; returns what the screen shows.</summary>
        public static string Type(string line)
        {
            Terminal terminal = Object.FindObjectOfType<Terminal>();
            string screen = terminal.Submit(line);
            Tick(5);
            return screen;
        }
    }
}
