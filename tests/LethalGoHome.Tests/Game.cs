using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using StandIn;

namespace LethalGoHome.Tests
{
    /// <summary>
    /// The game runs once per test run: the host loads the plug-ins from this folder (where the
    /// built DLLs and their GameAssets lie) into a fresh game folder and boots into the round.
    /// </summary>
    internal static class Game
    {
        private static readonly object Gate = new object();

        public static string Root { get; private set; }

        public static void Start()
        {
            lock (Gate)
            {
                if (GameHost.Started) return;
                Root = Path.Combine(Path.GetTempPath(), "lgh-game-" + Guid.NewGuid().ToString("N"));
                GameHost.Start(Root, AppContext.BaseDirectory);
            }
        }

        public static string File(params string[] parts) => Path.Combine(Root, Path.Combine(parts));

        /// <summary>What a child start of the example printed, and how it ended.</summary>
        public sealed class Child
        {
            public string Output, Errors;
            public bool Exited;
            public int ExitCode;
        }

        /// <summary>Copies what a start needs (the example, the plug-ins, the stand-ins with their packages, and the GameAssets) into a plug-ins folder.</summary>
        public static void CopyPlugins(string plugins)
        {
            string bin = AppContext.BaseDirectory;
            foreach (string from in new[] { "Example.dll", "Example.runtimeconfig.json", "Example.deps.json",
                         "LethalGoHome.dll", "LethalGoHomeInput.dll", "Stubs.dll", "0Harmony.dll",
                         "StbImageSharp.dll", "StbImageWriteSharp.dll", "NVorbis.dll" }
                         .Select(f => Path.Combine(bin, f))
                         .Concat(Directory.GetFiles(Path.Combine(bin, "GameAssets"), "*", SearchOption.AllDirectories)))
            {
                string to = Path.Combine(plugins, Path.GetRelativePath(bin, from));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                System.IO.File.Copy(from, to);
            }
        }

        /// <summary>
        /// Starts the example from the plug-ins folder with its game folder at root as a child process,
        /// types the input, and waits for it to end (killed after waitMs).
        /// </summary>
        public static Child RunExample(string plugins, string root, string input, int waitMs, string startupHook = null)
        {
            var start = new ProcessStartInfo("dotnet")
                { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(plugins, "Example.dll"));
            start.ArgumentList.Add(root);
            if (startupHook != null) start.Environment["DOTNET_STARTUP_HOOKS"] = startupHook;
            using Process child = Process.Start(start);
            var output = child.StandardOutput.ReadToEndAsync();
            var errors = child.StandardError.ReadToEndAsync();
            child.StandardInput.Write(input);
            child.StandardInput.Close();
            bool exited = child.WaitForExit(waitMs);
            if (!exited) child.Kill(true);
            return new Child { Output = output.Result, Errors = errors.Result, Exited = exited, ExitCode = exited ? child.ExitCode : -1 };
        }
    }
}
