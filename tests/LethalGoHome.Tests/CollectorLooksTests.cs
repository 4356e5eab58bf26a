using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GameNetcodeStuff;
using StandIn;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace LethalGoHome.Tests
{
    /// <summary>The Collector's looks and sound, its preview, the Rabbid model and the found-scrap holograms.</summary>
    public class CollectorLooksTests
    {
        static StartOfRound Round => CollectorTests.Round;
        static PlayerControllerB Me => CollectorTests.Me;

        [Theory]
        [InlineData(true)]
        [InlineData(false)] // without the face and horn-curve files: no face shapes, the horn's sine fallback
        public void TheCollectorIsBuiltFromItsRigWithFaceHornAndMusic(bool dataFiles)
        {
            Game.Start();
            float volume = CartConfig.CollectorVolume.Value;
            CollectorItem col = null;
            try
            {
                CartConfig.CollectorVolume.Value = 0.45f;
                using (dataFiles ? null : new Swap(null, "collector_expressions.bin", "collector_horn_curve.bin"))
                {
                    GameObject go = Object.Instantiate(CollectorPrefab.Prefab, Round.playerSpawnPositions[0].position
                        + Round.elevatorTransform.right * 1.4f, Round.elevatorTransform.rotation);
                    go.GetComponent<NetworkObject>().Spawn(true);
                    GameHost.Tick(2);
                    col = go.GetComponent<CollectorItem>();
                }
                SkinnedMeshRenderer[] skins = col.GetComponentsInChildren<SkinnedMeshRenderer>(true);
                Assert.Equal(new[] { "Body", "Eyes" }, skins.Select(s => s.name));
                foreach (SkinnedMeshRenderer skin in skins)
                {
                    Assert.True(skin.sharedMesh.vertexCount > 0 && skin.bones.Length > 0, skin.name);
                    // Each material wears its texture file (as read, not the 2x2 placeholder).
                    byte[] png = File.ReadAllBytes(Asset(skin.sharedMaterial.name.Substring("Collector_".Length)));
                    Assert.Equal(png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19], skin.sharedMaterial.GetTexture("_BaseColorMap").width);
                }
                AudioSource music = col.GetComponent<AudioSource>();
                Assert.Equal((true, true, 0.45f, AudioRolloffMode.Linear, "cart_collector_empty_seamless"),
                    (music.isPlaying, music.loop, music.volume, music.rolloffMode, music.clip.name));

                // While it waits the face plays its expressions and the horn rests.
                Mesh horn = col.GetComponentsInChildren<CollectorHornMorph>(true).Single().GetComponent<MeshFilter>().sharedMesh;
                var faces = new HashSet<string>();
                var rest = new HashSet<float>();
                for (int i = 0; i < 20; i++)
                {
                    GameHost.Tick(3);
                    faces.Add(string.Join(",", skins.SelectMany(s => Enumerable.Range(0, s.sharedMesh.blendShapeCount)
                        .Select(k => Mathf.RoundToInt(s.GetBlendShapeWeight(k))))));
                    rest.Add(horn.bounds.size.x);
                }
                Assert.Equal(dataFiles ? 11 : 0, skins.Sum(s => s.sharedMesh.blendShapeCount));
                Assert.Equal(dataFiles, faces.Count > 1);
                Assert.Single(rest);

                // Taking a load (state 1) the horn pumps: the curve file's 0.6 s period, else sin² of 13 t (0.24 s).
                col.visual.SetState(1);
                var size = new List<float>();
                for (int i = 0; i < 72; i++) { GameHost.Tick(); size.Add(horn.bounds.size.x); }
                float mid = (size.Min() + size.Max()) / 2f;
                int crossings = Enumerable.Range(1, size.Count - 1).Count(i => (size[i] > mid) != (size[i - 1] > mid));
                Assert.InRange(crossings, dataFiles ? 3 : 8, dataFiles ? 5 : 11);
            }
            finally
            {
                CartConfig.CollectorVolume.Value = volume;
                if (col != null && col.Net.IsSpawned) col.Net.Despawn(true);
                GameHost.Tick(2);
            }
        }

        [Fact]
        public void DebugOptionsShowTheCollectorPreviewAndRunTheRabbidAvatarProbe()
        {
            string root = Path.Combine(Path.GetTempPath(), "lgh-i18-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(Path.Combine(root, "BepInEx", "cache"));
                File.WriteAllText(Path.Combine(root, "BepInEx", "cache", "LethalGoHome.nodebug"),
                    "[Debug]\nCollectorPreview = true\nRabbidAvatarProbe = true\n");
                // Each line typed at the terminal runs 5 frames: 100 lines are a little over 8 s of play.
                Game.Child child = Game.RunExample(AppContext.BaseDirectory, root, new string('\n', 100), 120000);
                Assert.True(child.Exited, "the game did not end");
                string log = File.ReadAllText(Path.Combine(root, "BepInEx", "LogOutput.log"));
                Assert.True(child.ExitCode == 0, child.Errors);
                Assert.Contains("Rabbid humanoid probe: valid=True, human=True.", log);
                Assert.Contains("Collector preview loaded: 2 skinned meshes, 53 bones, 3 clips.", log);
                // The preview cycles its clips with their music.
                Assert.Contains("Collector preview: Transfer", log);
                Assert.Contains("Collector preview: Full", log);
            }
            finally
            {
                if (Directory.Exists(root)) Directory.Delete(root, true);
            }
        }

        [Fact]
        public void TheRabbidPlayerModelHasAHumanoidAvatar()
        {
            Game.Start();
            GameObject model = RabbidPlayerModelFactory.Create();
            try
            {
                Avatar avatar = model.GetComponent<Animator>().avatar;
                Assert.True(avatar.isValid && avatar.isHuman);
                Assert.Equal(2, model.GetComponentsInChildren<SkinnedMeshRenderer>().Length);
                // The body only: not animated, no music.
                Assert.False(model.GetComponent<CollectorPreview>().enabled || model.GetComponent<AudioSource>() != null);
            }
            finally
            {
                Object.Destroy(model);
                GameHost.Tick();
            }
        }

        [Theory]
        [InlineData("cut after the nodes")]  // the rig cannot be read: Load fails after making the skeleton
        [InlineData("three nodes")]          // the rig reads, but has no humanoid bones to map
        public void ARabbidPlayerModelThatFailsLeavesNothingBehind(string rig)
        {
            Game.Start();
            byte[] bytes = rig == "three nodes" ? ThreeNodeRig() : File.ReadAllBytes(Asset("collector.rig")).Take(3035).ToArray();
            int models = Named("CollectorModel");
            using (new Swap(bytes, "collector.rig"))
                Assert.ThrowsAny<Exception>(() => RabbidPlayerModelFactory.Create());
            GameHost.Tick();
            Assert.Equal(0, Named("Rabbid player model"));
            Assert.Equal(models, Named("CollectorModel"));
        }

        [Theory]
        [InlineData("Small fanfare horn", true)] // its model is added as the item starts: the game's preview shows nothing
        [InlineData("Metal sheet", false)]       // the game's preview shows it already
        public void FoundScrapWhosePreviewShowsNothingGetsHologramCopies(string name, bool holograms)
        {
            Game.Start();
            GrabbableObject item = null;
            try
            {
                Transform[] boxes = HUDManager.Instance.ScrapItemBoxes.Select(b => b.itemObjectContainer).ToArray();
                var before = new HashSet<Transform>(boxes.SelectMany(b => b.Cast<Transform>()));
                item = CollectorTests.Spawn(Round.allItemsList.itemsList.First(x => x.itemName == name).spawnPrefab,
                    Round.elevatorTransform.TransformPoint(new Vector3(0f, 0f, 2f)), new List<GrabbableObject>());
                GameHost.Run(1f);
                CollectorTests.Grab(item);
                Transform shown = boxes.SelectMany(b => b.Cast<Transform>()).Single(t => !before.Contains(t) && t != null);
                Assert.Equal(name, shown.name);
                MeshRenderer[] parts = shown.GetComponentsInChildren<MeshRenderer>().Where(r => r.name == "HologramPart").ToArray();
                Assert.Equal(holograms, parts.Length > 0);
                foreach (MeshRenderer part in parts)
                {
                    Assert.Equal(5, part.gameObject.layer);
                    Assert.All(part.sharedMaterials, m => Assert.Same(HUDManager.Instance.hologramMaterial, m));
                    Assert.True(part.GetComponent<MeshFilter>().sharedMesh.vertexCount > 0);
                }
            }
            finally
            {
                if (Me.isHoldingObject) Me.DiscardHeldObject();
                Me.TeleportPlayer(Round.playerSpawnPositions[0].position);
                if (item != null && item.NetworkObject.IsSpawned) item.NetworkObject.Despawn(true);
                GameHost.Tick(2);
            }
        }

        // ------------------------------------------------------------------ rules

        [Theory]
        [InlineData(0.15f, 0.6f, 0.5f)]   // a quarter of the way: halfway up
        [InlineData(-0.15f, 0.6f, 0.5f)]  // time before 0 wraps into the period (three quarters: halfway down)
        [InlineData(6.6f, 0.6f, 0f)]      // whole periods later: the start again
        [InlineData(0.3f, 0f, 0f)]        // no period: no motion
        public void TheHornCurveRepeatsOverItsPeriod(float seconds, float period, float expected) =>
            Assert.Equal(expected, CollectorHornCurve.Sample(seconds, period, new[] { 0f, 0f, 0.5f, 1f, 1f, 0f }), 3);

        [Fact]
        public void TheLoopBlendCrossfadesTheEndIntoTheStart()
        {
            // Stereo: the left channel rises 0..9, the right one falls.
            float[] stereo = Enumerable.Range(0, 10).SelectMany(i => new[] { (float)i, -i }).ToArray();
            float[] loop = CollectorLoopBlend.Make(stereo, 2, 3);
            // The first three frames fade from the tail (7, 8, 9) into the head (0, 1, 2); 3..6 follow, and 6 loops
            // back into 7 as in the original.
            Assert.Equal(new[] { 7f, -7f, 4.5f, -4.5f, 2f, -2f, 3f, -3f, 4f, -4f, 5f, -5f, 6f, -6f }, loop);
            Assert.Equal(5, CollectorLoopBlend.Make(new float[10], 1, 100).Length); // the overlap stops at half
            Assert.Equal(new[] { 1f, 2f, 3f }, CollectorLoopBlend.Make(new[] { 1f, 2f, 3f }, 1, 3)); // too short: unchanged
        }

        // ------------------------------------------------------------------ helpers

        static string Asset(string name) => Path.Combine(Plugin.PluginDir, "GameAssets", "Collector", name);

        static int Named(string name) => Object.FindObjectsOfType<Transform>(true).Count(t => t.name == name);

        /// <summary>The rig layout with three nodes, no bones and no meshes.</summary>
        static byte[] ThreeNodeRig()
        {
            var data = new MemoryStream();
            var w = new BinaryWriter(data);
            w.Write(Encoding.ASCII.GetBytes("RGHCOL01"));
            w.Write(3);
            for (int i = 0; i < 3; i++)
            {
                byte[] name = Encoding.UTF8.GetBytes("Node" + i);
                w.Write(name.Length); w.Write(name); w.Write(i - 1);
                foreach (float f in new[] { 0f, 0.1f, 0f, 0f, 0f, 0f, 1f, 1f, 1f, 1f }) w.Write(f);
            }
            w.Write(0L); // no bones, no meshes
            return data.ToArray();
        }

        /// <summary>Puts Collector data files aside (or in place of them, the given bytes) until disposed.</summary>
        sealed class Swap : IDisposable
        {
            readonly string[] paths;

            public Swap(byte[] content, params string[] names)
            {
                paths = names.Select(Asset).ToArray();
                foreach (string path in paths)
                {
                    File.Move(path, path + ".aside");
                    if (content != null) File.WriteAllBytes(path, content);
                }
            }

            public void Dispose()
            {
                foreach (string path in paths)
                {
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(path + ".aside", path);
                }
            }
        }
    }
}
