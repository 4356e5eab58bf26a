using System;
using System.IO;
using BepInEx.Configuration;
using LethalGoHome;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LethalGoHome.Tests
{
    public class ConfigTests : IDisposable
    {
        // Binding replaces the plug-in's settings and the game folder: both go back afterwards, so
        // the running game keeps its own.
        private readonly string rootWas = BepInEx.Paths.GameRootPath;
        private readonly object[] settingsWere = Array.ConvertAll(Settings, f => f.GetValue(null));
        private static readonly System.Reflection.FieldInfo[] Settings = typeof(CartConfig).GetFields();

        public void Dispose()
        {
            for (int i = 0; i < Settings.Length; i++) Settings[i].SetValue(null, settingsWere[i]);
            BepInEx.Paths.SetGameRoot(rootWas);
        }

        // Binds the plug-in's settings over a config file that holds the given lines, as a start
        // with that file on disk does, and returns the file's text afterwards.
        private static string BindOver(string fileText, out ConfigFile cfg)
        {
            string root = Path.Combine(Path.GetTempPath(), "lgh-config-" + Guid.NewGuid().ToString("N"));
            BepInEx.Paths.SetGameRoot(root);
            string path = Path.Combine(BepInEx.Paths.ConfigPath, "lethalgohome.shoppingcart.cfg");
            if (fileText != null) File.WriteAllText(path, fileText);
            cfg = new ConfigFile(path, true);
            CartConfig.Bind(cfg);
            return File.ReadAllText(path);
        }

        [Fact]
        public void FirstBindWritesDefaultsAndMigratesOnce()
        {
            string text = BindOver(null, out _);
            Assert.Contains("[Store]", text);
            Assert.Contains("Price = 100", text);
            Assert.Contains("PriceMigrationVersion = 1", text);
            Assert.Contains("## Credits the shopping cart costs in the terminal store.", text);
            // Debug entries go to the cache file for a player who is not the owner.
            Assert.DoesNotContain("RadioSpawnInShip", text);
        }

        [Theory]
        [InlineData(0, 60, 100)]   // the old default moves to the new one
        [InlineData(0, 75, 75)]    // a price the player chose stays
        [InlineData(1, 60, 60)]    // after the migration, 60 set on purpose stays
        public void PriceMigrationTouchesOnlyTheOldDefault(int version, int price, int expected)
        {
            string text = BindOver($"[Store]\nPrice = {price}\nPriceMigrationVersion = {version}\n", out _);
            Assert.Equal(expected, CartConfig.Price.Value);
            Assert.Contains($"Price = {expected}", text);
            Assert.Contains("PriceMigrationVersion = 1", text);
        }

        [Fact]
        public void ObsoleteSpawnInShipIsRemovedFromTheFile()
        {
            string text = BindOver("[Debug]\nSpawnInShip = true\n\n[Store]\nPrice = 100\n", out var cfg);
            Assert.DoesNotContain("SpawnInShip =", text);
            Assert.False(cfg.ContainsKey(new ConfigDefinition("Debug", "SpawnInShip")));
        }

        [Fact]
        public void RangedAndListedEntriesAreKeptInBounds()
        {
            BindOver("[Cart]\nMaxItems = 40\nPushPose = Cartwheel\nCartHeight = 0.5\n", out var cfg);
            Assert.Equal(15, CartConfig.MaxItems.Value);
            Assert.Equal("HoldForward", CartConfig.PushPose.Value);
            Assert.Equal(1f, CartConfig.CartHeight.Value);
            // A value set later is kept in bounds too, and reaches the file.
            CartConfig.MaxItems.Value = 0;
            Assert.Equal(1, CartConfig.MaxItems.Value);
            Assert.Contains("MaxItems = 1", File.ReadAllText(cfg.ConfigFilePath));
        }

        [Fact]
        public void ChangedValueIsReadBackByTheNextStart()
        {
            BindOver(null, out var cfg);
            CartConfig.TurnSpeed.Value = 12.5f;
            string again = File.ReadAllText(cfg.ConfigFilePath);
            var next = new ConfigFile(cfg.ConfigFilePath, true);
            CartConfig.Bind(next);
            Assert.Equal(12.5f, CartConfig.TurnSpeed.Value);
            Assert.Contains("TurnRate = 12.5", again);
        }
    }
}
