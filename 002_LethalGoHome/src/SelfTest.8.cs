/*
 * Sets up a row of items across the ship, checks that each one draws outline loops, films the row
 * from three distances, then clears it and runs the two cart benches. The sketch-outline setting
 * is forced on for the whole run and put back just before Finish, so the cart benches see it on
 * too. BeginChecks opens the run and Finish closes it, with the old bench folder wiped first so
 * only this run's recordings remain.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameNetcodeStuff;
using UnityEngine;

namespace LethalGoHome
{
    internal static partial class SelfTest
    {
        // lays a row of the mod's own items plus a couple of stock scrap pieces along the ship,
        // records them from three distances, then hands over to the cart benches
        public static IEnumerator ItemBench()
        {
            BeginChecks();
            if (Directory.Exists(BenchDir)) Directory.Delete(BenchDir, true);
            Directory.CreateDirectory(BenchDir);

            // saved here and restored only after the cart benches, so those benches also run with
            // outlines on
            bool outlinesWere = CartConfig.SketchOutlines.Value;
            CartConfig.SketchOutlines.Value = true;
            Log("Item bench: sketch loops on, wobble " + (CartConfig.OutlineWobble.Value ? "on" : "off"));
            Log("Waiting for the ship to settle...");
            yield return new WaitForSeconds(8f);

            StartOfRound sor = StartOfRound.Instance;
            PlayerControllerB p = GameNetworkManager.Instance.localPlayerController;
            List<Item> items = sor.allItemsList.itemsList;
            Bounds bounds = sor.shipInnerRoomBounds.bounds;
            var (dir, half) = ShipAxis(bounds);
            Vector3 across = Vector3.Cross(Vector3.up, dir).normalized;
            float floor = p.transform.position.y;
            Vector3 center = new Vector3(bounds.center.x, floor, bounds.center.z);
            // the row sits 1.3 m short of half along the ship axis from the room center, at the
            // player's floor height
            Vector3 row = center + dir * (half - 1.3f);
            float yaw = Quaternion.LookRotation(dir).eulerAngles.y;

            // returns null when no item has that name; the Where below drops such nulls
            Item Find(string n) => items.FirstOrDefault(x => x != null && x.itemName == n);

            HashSet<Item> ours = new HashSet<Item>(
                new Item[] { Find("Lightbulb"), Find("Juice pouch"), Find("Small fanfare horn"), GasTankPrefab.GasItem }
                    .Where(x => x != null));
            // picks the first two one-handed scrap items with a grabbable prefab that are not
            // already in ours and are not BrassItem
            List<Item> vanilla = items
                .Where(x => x != null && x.isScrap && !x.twoHanded && x.spawnPrefab != null && !ours.Contains(x)
                            && x.spawnPrefab.GetComponent<GrabbableObject>() != null
                            && !(x.spawnPrefab.GetComponent<GrabbableObject>() is BrassItem))
                .Take(2)
                .ToList();
            List<Item> benchItems = ours.Concat(vanilla).ToList();

            List<GrabbableObject> spawned = new List<GrabbableObject>();
            for (int n = 0; n < benchItems.Count; n++)
            {
                // items are spaced 0.6 m apart and centered on row, e.g. with 6 items n=0 sits at
                // -1.5 m and n=5 at +1.5 m; yaw+180 turns them to face back along -dir
                GrabbableObject o = Spawn(benchItems[n].spawnPrefab, row + across * ((n - (benchItems.Count - 1) * 0.5f) * 0.6f), yaw + 180f);
                // scrap values step by 7, so 20, 27, 34 and so on by position
                if (o.itemProperties.isScrap) o.SetScrapValue(20 + n * 7);
                spawned.Add(o);
            }
            yield return new WaitForSeconds(2f);

            Log("Item bench row: " + string.Join(", ", spawned.Select(g => g.itemProperties.itemName)));
            Check("bench items show their circles",
                spawned.All(g => VisibleLoops(g) > 0),
                string.Join(", ", spawned.Select(g => string.Format("{0}: {1}", g.itemProperties.itemName, VisibleLoops(g)))));

            // e.g. half = 4 gives farthest = min(7, 5.8) = 5.8 m and medium = min(3.5, 3.19) =
            // 3.19 m
            float farthest = Mathf.Min(7f, half * 2f - 2.2f);
            (string name, float meters)[] distances =
            {
                ("close", 1.5f),
                ("medium", Mathf.Min(3.5f, farthest * 0.55f)),
                ("far", farthest),
            };

            foreach ((string name, float meters) in distances)
            {
                // the player stands meters behind the row along -dir, facing along dir toward it
                p.TeleportPlayer(row - dir * meters, true, yaw, false, true);
                yield return new WaitForSeconds(1.2f);

                // the numeric prefix keeps folders in distance order, e.g. "2_medium_3.2m"
                string label = string.Format("{0}_{1}_{2:0.0}m", name == "close" ? 1 : name == "medium" ? 2 : 3, name, meters);
                Log(string.Format("Recording {0}: 30 s looking at the row from {1:0.0} m", label, meters));
                BenchRecorder recorder = new BenchRecorder();
                // the recorder runs as its own coroutine so this loop can re-aim the player every
                // frame until it reports Done
                StartOfRound.Instance.StartCoroutine(recorder.Run(Path.Combine(BenchDir, label), 30f, 10f));
                while (!recorder.Done)
                {
                    LookAt(p, row + Vector3.up * 0.15f);
                    yield return null;
                }
                Log(string.Format("Recorded {0}: {1} frames in {2:0.0} s ({3:0.0} fps)",
                    label, recorder.Frames, recorder.Seconds, recorder.Frames / Mathf.Max(0.1f, recorder.Seconds)));
            }

            // skips items already destroyed or no longer network-spawned
            foreach (GrabbableObject g in spawned.Where(g => g != null && g.NetworkObject != null && g.NetworkObject.IsSpawned))
            {
                g.NetworkObject.Despawn(true);
            }
            yield return new WaitForSeconds(0.5f);

            // the two vanilla picks are handed on to the collection bench
            yield return BenchCollection(p, items, center, dir, half, yaw, vanilla);
            yield return BenchCollector(p, items, center, dir, yaw);

            CartConfig.SketchOutlines.Value = outlinesWere;
            yield return Finish();
        }
    }
}
