/*
 * Tests for the files the plugin writes at start and for the suit folder it restores. Most tests
 * call Game.Start in process and read the files it writes; two share one child run, held in
 * Started, with a prepared plug-ins folder and debug cache file. Blocks parses a .cfg file into
 * one block per entry, which the first test checks against every entry bound on CartConfig, found
 * by reflection. Tests that change static values put them back in finally blocks so later tests
 * see them unchanged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using Xunit;

namespace LethalGoHome.Tests
{
    /// <summary>Issue 11: the config file the start writes, the debug cache file and the suit folder.</summary>
    public class StartFilesTests
    {
        /// <summary>
        /// The cache file's exact text, written before the child start and compared after it, so
        /// the start must leave this file as it is.
        /// </summary>
        private const string NoDebug = "[Debug]\nRabbidAvatarProbe = true\n";
        /// <summary>
        /// Written as the flat Rabbid.png; the copied file is compared byte for byte with this
        /// array.
        /// </summary>
        private static readonly byte[] Suit = { 0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3 };

        /// <summary>
        /// Made a full path because it is compared with each entry's ConfigFilePath as plain
        /// strings.
        /// </summary>
        private static string MainCfg(string root) =>
            Path.GetFullPath(Path.Combine(root, "BepInEx", "config", "lethalgohome.shoppingcart.cfg"));

        [Fact]
        public void FirstStartWritesEveryBoundEntryWithItsDescription()
        {
            Game.Start();
            string path = MainCfg(Game.Root);
            Dictionary<(string, string), string> file = Blocks(path);
            int debug = 0;
            // Each public field of CartConfig must hold a static ConfigEntryBase: GetValue(null)
            // and the cast fail otherwise.
            foreach (FieldInfo f in typeof(CartConfig).GetFields())
            {
                var e = (ConfigEntryBase)f.GetValue(null);
                var key = (e.Definition.Section, e.Definition.Key);
                // An entry bound to any other file is counted as a debug entry.
                if (e.ConfigFile.ConfigFilePath != path)
                {
                    // Debug entries are bound over the cache file and never reach the main one.
                    Assert.Equal("LethalGoHome.nodebug", Path.GetFileName(e.ConfigFile.ConfigFilePath));
                    Assert.False(file.ContainsKey(key), key.ToString());
                    debug++;
                    continue;
                }
                Assert.True(file.TryGetValue(key, out string block), "missing " + key);
                Assert.Contains("## " + e.Description.Description + "\n", block);
                // Text gives "true" rather than bool's "True", and "0.5" rather than a culture
                // form such as "0,5".
                Assert.Contains("# Default value: " + Text(e.DefaultValue) + "\n", block);
                // The added "\n" makes EndsWith match the whole last line: for the block
                // "...\nPrice = 100" it checks "\nPrice = 100", so a key such as "MaxPrice" would
                // not match.
                Assert.EndsWith("\n" + key.Key + " = " + e.GetSerializedValue(), "\n" + block);
            }
            // At least one debug entry is required, so the cache-file branch above is really
            // exercised.
            Assert.True(debug > 0);
            Assert.DoesNotContain(file.Keys, k => k.Item1 == "Debug");
        }

        [Fact]
        public void DebugEntriesComeFromTheCacheFileAndAreNeverWrittenToTheMainFile()
        {
            // The first test to read Started runs the child; the other reuses its root and output.
            Child run = Started.Value;
            // RabbidAvatarProbe = true in the cache file makes the probe run when the round starts.
            Assert.Contains("Rabbid humanoid probe", run.Output);
            string cfg = File.ReadAllText(MainCfg(run.Root));
            Assert.Contains("[Store]", cfg);
            Assert.DoesNotContain("[Debug]", cfg);
            Assert.DoesNotContain("RabbidAvatarProbe", cfg);
            Assert.Equal(NoDebug, File.ReadAllText(Path.Combine(run.Root, "BepInEx", "cache", "LethalGoHome.nodebug")));
        }

        [Fact]
        public void DebugValueSetInGameIsWrittenNowhere()
        {
            Game.Start();
            string nodebug = Game.File("BepInEx", "cache", "LethalGoHome.nodebug");
            Assert.False(File.Exists(nodebug));
            // Without a cache file the debug entries read their defaults.
            Assert.False(CartConfig.RabbidAvatarProbe.Value);
            float weight = CartConfig.Weight.Value;
            try
            {
                CartConfig.RabbidAvatarProbe.Value = true;
                // The change to Weight makes the main file save again, so the check below sees
                // whether the debug value set just before was written with it.
                CartConfig.Weight.Value += 0.5f;   // saves the main file again
                Assert.DoesNotContain("RabbidAvatarProbe", File.ReadAllText(MainCfg(Game.Root)));
                Assert.False(File.Exists(nodebug));
            }
            finally
            {
                // Restored because CartConfig is static and shared with every test in the process.
                CartConfig.RabbidAvatarProbe.Value = false;
                CartConfig.Weight.Value = weight;
            }
        }

        [Fact]
        public void FlatSuitIsCopiedIntoMoresuitsAtStart()
        {
            Child run = Started.Value;
            Assert.Equal(Suit, File.ReadAllBytes(Path.Combine(run.Plugins, "moresuits", "Rabbid.png")));
            Assert.Contains("Restored the Rabbid suit folder from a flattened installation.", run.Output);
        }

        [Theory]
        [InlineData(true)]    // a suit already in moresuits stays as it is
        [InlineData(false)]   // no flat suit: nothing is made
        public void SuitInMoresuitsIsNeverReplaced(bool flatAndNested)
        {
            Game.Start();
            // A fresh folder for each case, so the two theory cases never see each other's files.
            string dir = Path.Combine(Path.GetTempPath(), "lgh-suit-" + Guid.NewGuid().ToString("N"));
            string nested = Path.Combine(dir, "moresuits", "Rabbid.png");
            Directory.CreateDirectory(dir);
            if (flatAndNested)
            {
                File.WriteAllBytes(Path.Combine(dir, "Rabbid.png"), Suit);
                Directory.CreateDirectory(Path.GetDirectoryName(nested));
                File.WriteAllText(nested, "kept");
            }
            // PluginDir is static, so it is swapped only for the call and restored in finally.
            string was = Plugin.PluginDir;
            try
            {
                Plugin.PluginDir = dir;
                AssetPaths.RestoreFlatSuit();
            }
            finally { Plugin.PluginDir = was; }
            if (flatAndNested) Assert.Equal("kept", File.ReadAllText(nested));
            else Assert.False(Directory.Exists(Path.GetDirectoryName(nested)));
            Directory.Delete(dir, true);
        }

        // The block of comment lines and the "Key = value" line of each entry in a .cfg file.
        private static Dictionary<(string, string), string> Blocks(string path)
        {
            var blocks = new Dictionary<(string, string), string>();
            // block collects the comment lines since the last section header or entry line.
            string section = "", block = "";
            foreach (string line in File.ReadAllLines(path))
            {
                // "[Store]" gives section "Store". Blank lines match no branch and are skipped, so
                // block keeps the comments above them.
                if (line.StartsWith("[")) { section = line.Trim('[', ']'); block = ""; }
                else if (line.StartsWith("#")) block += line + "\n";
                else if (line.Contains(" = "))
                {
                    // The key is the text before the first " = "; a repeated key in one section
                    // keeps the last block.
                    blocks[(section, line.Substring(0, line.IndexOf(" = ")))] = block + line;
                    block = "";
                }
            }
            return blocks;
        }

        private static string Text(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        // One child start of the example program with a prepared plug-ins folder (the built plug-ins,
        // their GameAssets and a flat Rabbid.png) and a game folder holding a debug cache file.
        private sealed class Child
        {
            public string Plugins, Root, Output;
        }

        /// <summary>
        /// Lazy runs the child at most once, and its default thread-safe mode makes a parallel
        /// caller wait for that one result.
        /// </summary>
        private static readonly Lazy<Child> Started = new Lazy<Child>(() =>
        {
            string dir = Path.Combine(Path.GetTempPath(), "lgh-child-" + Guid.NewGuid().ToString("N"));
            var run = new Child { Plugins = Path.Combine(dir, "plugins"), Root = Path.Combine(dir, "game") };
            Game.CopyPlugins(run.Plugins);
            File.WriteAllBytes(Path.Combine(run.Plugins, "Rabbid.png"), Suit);
            Directory.CreateDirectory(Path.Combine(run.Root, "BepInEx", "cache"));
            File.WriteAllText(Path.Combine(run.Root, "BepInEx", "cache", "LethalGoHome.nodebug"), NoDebug);
            // Only the child's captured output is kept; tests search it for the lines the start
            // logs.
            run.Output = Game.RunExample(run.Plugins, run.Root, "", 60000).Output;
            return run;
        });
    }
}
