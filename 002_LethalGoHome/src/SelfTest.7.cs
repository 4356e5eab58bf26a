/*
 * Runs in-game checks and benchmarking helpers as coroutines and static helpers of a partial test
 * class. One coroutine drives a round through leaving orbit, landing on Dine and leaving again,
 * and reports each condition through Check and Fail. Other helpers switch the sketch-outline
 * setting around a PerfProbe timing window, read settings-menu lists and terminal commands by
 * reflection, and turn a player through hooks held in a ViewTestContext. BenchRecorder saves JPEG
 * frames at a fixed rate while BenchAudio collects the mixed sound on the audio thread under a
 * lock, and End writes it as a wav file once capture stops.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace LethalGoHome
{
    [HarmonyPatch]
    static partial class SelfTest
    {
        // Departure and Dine check:
        //   1. send the ship away and wait up to two minutes for orbit,
        //   2. require that no spawned Collector is left,
        //   3. land the ship on Dine and require its facility scrap to be body
        //      parts alone,
        //   4. require masked enemies to have spawning disabled before day 10,
        //   5. require the indoor enemy limit to be 80% of the moon's,
        //   6. lift off again.
        static IEnumerator DepartureAndDineTest(PlayerControllerB p)
        {
            StartOfRound sor = StartOfRound.Instance;
            float t = 0f;
            // The server is asked to end the round only when the ship is neither leaving nor
            // already in orbit, so no second end request is sent during a departure.
            if (!sor.shipIsLeaving && !sor.inShipPhase)
                sor.EndGameServerRpc(0);
            // Waits frame by frame for orbit, adding deltaTime into t, for at most 120 seconds; if
            // orbit never comes, the loop simply ends and the check below fails and reports the
            // elapsed time.
            while (t < 120f && !sor.inShipPhase)
            {
                t += Time.deltaTime;
                yield return null;
            }
            yield return new WaitForSeconds(15f);
            // FindObjectsOfTypeAll also returns prefabs and inactive objects, so only Collectors
            // in a valid scene whose network object is spawned are counted.
            int left = Resources.FindObjectsOfTypeAll<CollectorItem>().Count(c =>
                c != null && c.gameObject.scene.IsValid() && c.Net != null && c.Net.IsSpawned);
            Check("no Collector is left after the ship leaves", sor.inShipPhase && left == 0,
                $"in orbit {sor.inShipPhase} after {t:0} s, {left} Collector(s) left");

            // Dine is found by its scene name; if no level has it, all the remaining Dine checks
            // are reported as one failure and the coroutine stops.
            SelectableLevel dine = sor.levels.FirstOrDefault(l => l.sceneName == "Level6Dine");
            if (dine == null)
            {
                Fail("Dine tests", "no Dine level");
                yield break;
            }
            // The level is selected and the planet switched, then after a five-second pause
            // StartGame begins the landing.
            sor.ChangeLevel(dine.levelID);
            sor.ChangePlanet();
            yield return new WaitForSeconds(5f);
            sor.StartGame();
            t = 0f;
            // Waits up to 180 seconds until the ship has both landed and enabled its doors; here
            // the yield comes before t grows, so t counts only frames already waited.
            while (t < 180f && (!sor.shipHasLanded || !sor.shipDoorsEnabled))
            {
                yield return null;
                t += Time.deltaTime;
            }
            yield return new WaitForSeconds(6f);
            Check("ship lands on Dine", sor.shipHasLanded && sor.currentLevel == dine,
                $"{sor.currentLevel.PlanetName} after {t:0} s");
            // A failed landing stops here, because the scrap and enemy checks below need the
            // landed round.
            if (!sor.shipHasLanded)
                yield break;

            // Facility scrap is picked out by height: scrap outside the ship room and elevator
            // lying below y = -80. An item at y = -150 counts; one on the surface at y = 0 does
            // not.
            List<GrabbableObject> inside = Object.FindObjectsOfType<GrabbableObject>()
                .Where(g => g.itemProperties != null && g.itemProperties.isScrap && !g.isInShipRoom
                    && !g.isInElevator && g.transform.position.y < -80f)
                .ToList();
            string[] parts = { "Hand", "Bone", "Ribcage", "Ear", "Foot", "Knee", "Heart", "Tongue" };
            // Scrap whose name is not in the parts list is grouped by name into entries such as
            // "Name x3" for the failure message.
            List<string> others = inside
                .Where(g => !parts.Contains(g.itemProperties.itemName))
                .GroupBy(g => g.itemProperties.itemName)
                .Select(g => $"{g.Key} x{g.Count()}")
                .ToList();
            // A pass also needs more than 100 pieces, so an empty or thinly filled facility fails
            // even when no other scrap is present.
            Check("Dine's facility scrap is body parts only", inside.Count > 100 && others.Count == 0,
                $"{inside.Count} pieces inside; others: {(others.Count == 0 ? "none" : string.Join(", ", others))}");

            // Masked entries are gathered from all three of the moon's spawn lists by whether the
            // enemy prefab carries a MaskedPlayerEnemy component.
            List<SpawnableEnemyWithRarity> masked = dine.Enemies.Concat(dine.OutsideEnemies).Concat(dine.DaytimeEnemies)
                .Where(e => e.enemyType != null && e.enemyType.enemyPrefab != null
                    && e.enemyType.enemyPrefab.GetComponent<MaskedPlayerEnemy>() != null)
                .ToList();
            // daysSpent counts finished days, so one is added: after 3 days spent this is day 4.
            // The check also needs at least one masked entry, since All over an empty list is
            // true.
            int day = sor.gameStats.daysSpent + 1;
            bool allDisabled = masked.All(e => e.enemyType.spawningDisabled);
            Check("masked spawns are blocked before day 10", day < 10 && masked.Count > 0 && allDisabled,
                $"day {day}, {masked.Count} masked entry(ies), all disabled: {allDisabled}");
            // The indoor power must be within 0.05 of 80% of the moon's: a moon limit of 20
            // expects 16, so 15.97 passes and 15.9 fails.
            Check("enemy limits are lowered to 80%",
                Mathf.Abs(RoundManager.Instance.currentMaxInsidePower - dine.maxEnemyPowerCount * 0.8f) < 0.05f,
                $"indoor limit {RoundManager.Instance.currentMaxInsidePower:0.00} against the moon's {dine.maxEnemyPowerCount}");

            // Lifts off again, waits up to 120 seconds for orbit and then 10 more; nothing is
            // checked afterwards.
            sor.EndGameServerRpc(0);
            t = 0f;
            while (t < 120f && !sor.inShipPhase)
            {
                yield return null;
                t += Time.deltaTime;
            }
            yield return new WaitForSeconds(10f);
        }

        static readonly List<string> errorSamples = new List<string>();
        /// <summary>
        /// Field reference and method handle for the player's private isJumping field and
        /// BeginGrabObject method, built once when the class is loaded.
        /// </summary>
        static readonly AccessTools.FieldRef<PlayerControllerB, bool> isJumpingRef =
            AccessTools.FieldRefAccess<PlayerControllerB, bool>("isJumping");
        static readonly MethodInfo beginGrab =
            AccessTools.Method(typeof(PlayerControllerB), "BeginGrabObject");
        // ---------------------------------------------------------------------
        // Frame cost of the sketch outlines, with them switched on or off.
        // ---------------------------------------------------------------------
        internal static IEnumerator MeasureOutlines(string label, bool loops)
        {
            CartConfig.SketchOutlines.Value = loops;
            // Let the setting take hold, then measure over six seconds.
            yield return new WaitForSeconds(1.5f);
            // The probe is reset only after the 1.5-second wait, so the switch itself falls
            // outside the six-second window.
            PerfProbe.Reset();
            yield return new WaitForSeconds(6f);
            PerfProbe.Report(label + (loops ? ", circles on" : ", circles off"));
        }
        // The settings menu type that MenuList and MenuHasCart read their lists from.
        struct dd
        {
            public Type menuType;
        }
        static System.Collections.IEnumerable MenuList(string field, ref dd a)
        {
            // Reads a static field of the menu type by name; the result is null when the field is
            // absent or its value is not enumerable.
            return AccessTools.Field(a.menuType, field)?.GetValue(null) as System.Collections.IEnumerable;
        }
        static bool MenuHasCart(string field, ref dd a)
        {
            // A missing or non-enumerable list counts as not containing the cart.
            System.Collections.IEnumerable list = MenuList(field, ref a);
            if (list == null)
                return false;
            foreach (object e in list)
            {
                // Each entry's Id property is read through Traverse, and the first match ends the
                // search.
                if (Traverse.Create(e).Property("Id").GetValue<string>()
                    == "lethalgohome.shoppingcart")
                    return true;
            }
            return false;
        }
        static float Flick(float degrees, ref ViewTestContext a)
        {
            // Records the yaw, runs the before hook, sets yaw to before + degrees with pitch and
            // roll kept, runs the after hook, then returns the net signed turn between -180 and
            // 180. From 350 with 20 degrees the yaw is stored as 10, and DeltaAngle gives 20 if
            // the hook left it alone.
            float before = a.p.thisPlayerBody.eulerAngles.y;
            a.before.Invoke(null, new object[] { a.p });
            Vector3 e = a.p.thisPlayerBody.eulerAngles;
            a.p.thisPlayerBody.eulerAngles = new Vector3(e.x, before + degrees, e.z);
            a.after.Invoke(null, new object[] { a.p });
            return Mathf.DeltaAngle(before, a.p.thisPlayerBody.eulerAngles.y);
        }
        static string FireBuy(string command, ref ViewTestContext a)
        {
            // The command is placed after two newlines and textAdded is set to its length,
            // matching the text just placed on the screen.
            a.terminal.screenText.text = "\n\n" + command;
            a.terminal.textAdded = command.Length;
            // The second slot is Command's out value; reflection writes it back into this array
            // after Invoke.
            object[] args = new object[] { a.terminal, null };
            bool handled = (bool)AccessTools.Method(typeof(CartUpgrades), "Command")
                .Invoke(null, args);
            // Node text is returned only when Command left the input unhandled and produced a
            // node; otherwise a placeholder is returned.
            return !handled && args[1] is TerminalNode node ? node.displayText : "(left to the game)";
        }
        // ---------------------------------------------------------------------
        // Records the game's mixed output from the audio listener and saves it
        // as a 16-bit wav file.
        // ---------------------------------------------------------------------
        sealed class BenchAudio : MonoBehaviour
        {
            /// <summary>
            /// Added to the listener once and reused by later recordings.
            /// </summary>
            static BenchAudio tap;
            /// <summary>
            /// Filled from the audio thread, so every access goes through gate.
            /// </summary>
            static readonly List<float> samples = new List<float>();
            static readonly object gate = new object();
            static int channels = 2;
            /// <summary>
            /// Volatile, because the flag is set on the main thread and read in the audio callback.
            /// </summary>
            static volatile bool recording;
            internal static float LastSeconds, LastPeak;
            internal static void Begin()
            {
                if (tap == null)
                {
                    // Prefers the round's listener and falls back to any listener in the scene;
                    // with neither, nothing is recorded.
                    AudioListener l = StartOfRound.Instance != null && StartOfRound.Instance.audioListener != null
                        ? StartOfRound.Instance.audioListener : Object.FindObjectOfType<AudioListener>();
                    if (l == null)
                    {
                        Plugin.Log.LogWarning("[SELFTEST] No audio listener to record from");
                        return;
                    }
                    tap = l.gameObject.AddComponent<BenchAudio>();
                }
                // The buffer is cleared before recording is switched on, so no stale samples are
                // mixed in.
                lock (gate)
                    samples.Clear();
                recording = true;
            }
            internal static void End(string path)
            {
                // Recording is stopped first, and then the buffer is copied under the lock.
                recording = false;
                float[] buffer;
                lock (gate)
                    buffer = samples.ToArray();
                int rate = AudioSettings.outputSampleRate;
                // The samples are interleaved, so duration is count / channels / rate: 960000
                // floats at 2 channels and 48000 Hz give 10 seconds.
                LastSeconds = channels > 0 ? (float)buffer.Length / channels / rate : 0f;
                LastPeak = buffer.Length > 0 ? buffer.Max(x => Mathf.Abs(x)) : 0f;
                try
                {
                    using (BinaryWriter w = new BinaryWriter(File.Create(path)))
                    {
                        // Writes a standard 44-byte PCM header: the RIFF size is 36 plus the data
                        // size, the format chunk is 16 bytes with format 1, and byte rate and
                        // block align follow from 2 bytes per sample.
                        int dataBytes = buffer.Length * 2;
                        w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
                        w.Write(36 + dataBytes);
                        w.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
                        w.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
                        w.Write(16);
                        w.Write((short)1);
                        w.Write((short)channels);
                        w.Write(rate);
                        w.Write(rate * channels * 2);
                        w.Write((short)(channels * 2));
                        w.Write((short)16);
                        w.Write(System.Text.Encoding.ASCII.GetBytes("data"));
                        w.Write(dataBytes);
                        foreach (float v in buffer)
                            w.Write((short)Mathf.Clamp(Mathf.RoundToInt(v * 32767f), -32768, 32767));
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("[SELFTEST] Could not save the sound: " + e.Message); }
            }
            void OnAudioFilterRead(float[] data, int ch)
            {
                if (!recording)
                    return;
                // Channels are taken from the callback; when none has run, the default of 2
                // stands.
                channels = ch;
                lock (gate)
                    samples.AddRange(data);
            }
        }

        sealed class BenchRecorder
        {
            internal bool Done;
            internal int Frames;
            internal float Seconds;
            internal IEnumerator Run(string folder, float seconds, float fps = 10f)
            {
                Directory.CreateDirectory(folder);
                BenchAudio.Begin();
                float start = Time.realtimeSinceStartup, next = start;
                while (Time.realtimeSinceStartup - start < seconds)
                {
                    yield return new WaitForEndOfFrame();
                    // Frames are taken at most fps times per second of real time; next grows by a
                    // fixed step, so after a slow stretch frames are taken every frame until it
                    // catches up.
                    if (Time.realtimeSinceStartup < next)
                        continue;
                    next += 1f / fps;
                    Texture2D shot = null;
                    try
                    {
                        shot = ScreenCapture.CaptureScreenshotAsTexture();
                        File.WriteAllBytes(
                            Path.Combine(folder, $"frame_{Frames:0000}.jpg"), shot.EncodeToJPG(88));
                        Frames++;
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("[SELFTEST] Bench capture failed: " + e.Message); }
                    // The texture is destroyed after every attempt, even when encoding or writing
                    // failed.
                    if (shot != null)
                        Object.Destroy(shot);
                }
                // Seconds holds the real time spent, which can run past the requested length by up
                // to one frame.
                Seconds = Time.realtimeSinceStartup - start;
                BenchAudio.End(Path.Combine(folder, "audio.wav"));
                Done = true;
            }
        }
    }
}
