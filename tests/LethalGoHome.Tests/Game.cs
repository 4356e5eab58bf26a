using System;
using System.IO;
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
    }
}
