/*
 * Delays the local owner's death once BulbHealth reports bulb health exhausted. The kill is
 * cancelled, incoming damage is zeroed and movement is locked for 4.25 real seconds, then the
 * original KillPlayer is replayed without a body. Two named messages are registered at each round
 * start: the owner sends Begin and Complete requests to the server, and the server answers with
 * effect broadcasts. A host handles its own requests in place. On Complete the server waits for
 * the death and spawns a masked enemy on the nav mesh near the recorded spot. It configures that
 * enemy to mimic the player and broadcasts Configure so every client applies the same setup. All
 * state is static and is reset at round start.
 */
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace LethalGoHome
{
    // Intercepts the owner's death once bulb health is exhausted, holds the player
    // through a short failure sequence and then lets the death go through. The server
    // spawns a masked copy of the player at the position captured when the sequence
    // began, unless the request times out.
    [HarmonyPatch]
    internal sealed class BulbFailure : MonoBehaviour
    {
        /// <summary>
        /// These names must match on every peer, because handlers are looked up by name.
        /// </summary>
        private const string RequestMessage = "LethalGoHome_BulbFailureRequest_v1";
        private const string EffectMessage = "LethalGoHome_BulbFailureEffect_v1";
        /// <summary>
        /// Opcode byte written first in every message on both channels.
        /// </summary>
        private const byte Begin = 0, Complete = 1, Configure = 2;
        private const float SequenceSeconds = 4.25f;

        /// <summary>
        /// The single component on the plugin object; static handlers use it to run coroutines.
        /// </summary>
        private static BulbFailure instance;
        /// <summary>
        /// registered means the handlers are installed for this round; pendingLocal marks the local
        /// owner's sequence; bypassKill lets the replayed KillPlayer pass OnKill.
        /// </summary>
        private static bool registered, pendingLocal, bypassKill;
        private static AudioClip failureAudio;
        /// <summary>
        /// Server-side records of deaths in progress, keyed by the sender's client id.
        /// </summary>
        private static readonly Dictionary<ulong, PendingDeath> pending = new Dictionary<ulong, PendingDeath>();
        /// <summary>
        /// Senders whose Complete has already started a spawn, so a repeated Complete spawns
        /// nothing more.
        /// </summary>
        private static readonly HashSet<ulong> spawned = new HashSet<ulong>();

        private sealed class PendingDeath
        {
            internal PlayerControllerB Player;
            internal Vector3 Position;
            internal float Yaw;
            internal bool Inside;
        }

        internal static void Create(Plugin plugin)
        {
            if (instance == null) instance = plugin.gameObject.AddComponent<BulbFailure>();
        }

        [HarmonyPatch(typeof(StartOfRound), "Start"), HarmonyPostfix]
        private static void Register()
        {
            // Clears all static state at each round start so records from an earlier session
            // cannot carry over.
            NetworkManager m = NetworkManager.Singleton; registered = false;
            pendingLocal = bypassKill = false; pending.Clear(); spawned.Clear();
            // Without messaging, registered stays false, and OnKill and Send then let deaths
            // proceed normally.
            if (m == null || m.CustomMessagingManager == null) return;
            m.CustomMessagingManager.RegisterNamedMessageHandler(RequestMessage, OnRequest);
            m.CustomMessagingManager.RegisterNamedMessageHandler(EffectMessage, OnEffect);
            registered = true;
        }

        [HarmonyPatch(typeof(PlayerControllerB), "DamagePlayer"), HarmonyPrefix]
        private static void ProtectDuringSequence(PlayerControllerB __instance, ref int damageNumber)
        {
            // Affects only the local owner, and only while a sequence is pending.
            if (pendingLocal && __instance.IsOwner) damageNumber = 0;
        }

        [HarmonyPatch(typeof(PlayerControllerB), "KillPlayer"), HarmonyPrefix]
        private static bool OnKill(PlayerControllerB __instance, Vector3 bodyVelocity,
            bool spawnBody, CauseOfDeath causeOfDeath, int deathAnimation,
            Vector3 positionOffset, bool setOverrideDropItems)
        {
            // bypassKill is checked first so the replayed kill reaches the game; non-owners and
            // players already dead are untouched.
            if (bypassKill || !__instance.IsOwner || __instance.isPlayerDead) return true;
            // Further kill attempts during the sequence are swallowed.
            if (pendingLocal) return false;
            NetworkManager m = NetworkManager.Singleton;
            // If any precondition is missing, returning true lets the game kill the player
            // normally.
            if (!registered || instance == null || m == null || !m.IsListening ||
                !BulbHealth.HealthIsExhausted(__instance)) return true;

            pendingLocal = true;
            __instance.health = 1; // blocks the game's immediate RPC without applying a second hit
            // The coroutine starts before Send, so the local sequence runs even if the request
            // never arrives.
            instance.StartCoroutine(instance.FinishDeath(__instance, bodyVelocity, causeOfDeath,
                deathAnimation, positionOffset, setOverrideDropItems));
            Send(Begin);
            return false;
        }

        private IEnumerator FinishDeath(PlayerControllerB player, Vector3 velocity,
            CauseOfDeath cause, int animation, Vector3 offset, bool overrideDrop)
        {
            // Restores the earlier input state afterwards rather than forcing it back to false.
            bool oldDisabled = player.disableMoveInput;
            player.disableMoveInput = true;
            yield return new WaitForSecondsRealtime(SequenceSeconds);
            if (player != null)
            {
                player.disableMoveInput = oldDisabled;
                if (!player.isPlayerDead && player.IsOwner)
                {
                    bypassKill = true;
                    // Replays the kill with spawnBody false; finally resets bypassKill even if
                    // KillPlayer throws.
                    try { player.KillPlayer(velocity, false, cause, animation, offset, overrideDrop); }
                    finally { bypassKill = false; }
                    // Complete is sent only if the replayed kill actually left the player dead.
                    if (player.isPlayerDead) Send(Complete);
                }
            }
            // Cleared whenever the wait ends, even if the player object was destroyed.
            pendingLocal = false;
        }

        private static void Send(byte op)
        {
            NetworkManager m = NetworkManager.Singleton;
            if (!registered || m == null || !m.IsListening || m.CustomMessagingManager == null) return;
            using (FastBufferWriter w = new FastBufferWriter(16, Allocator.Temp))
            {
                w.WriteValueSafe(op);
                // Named messages go to the server id, so a host feeds its own request straight
                // into OnRequest through a reader built over the writer.
                if (m.IsServer)
                {
                    using (FastBufferReader r = new FastBufferReader(w, Allocator.Temp))
                        OnRequest(m.LocalClientId, r);
                }
                else m.CustomMessagingManager.SendNamedMessage(RequestMessage, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);
            }
        }

        private static PlayerControllerB FindLivePlayer(ulong sender)
        {
            StartOfRound s = StartOfRound.Instance;
            if (s == null || s.allPlayerScripts == null) return null;
            foreach (PlayerControllerB p in s.allPlayerScripts)
                if (p != null && p.isPlayerControlled && p.actualClientId == sender) return p;
            return null;
        }

        /// <summary>
        /// Players are sent as indexes into allPlayerScripts; -1 means not found, and OnEffect
        /// rejects it.
        /// </summary>
        private static int IndexOf(PlayerControllerB p)
        {
            PlayerControllerB[] players = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
            if (players == null) return -1;
            for (int i = 0; i < players.Length; i++) if (players[i] == p) return i;
            return -1;
        }

        private static void OnRequest(ulong sender, FastBufferReader r)
        {
            NetworkManager m = NetworkManager.Singleton;
            if (m == null || !m.IsServer || instance == null) return;
            r.ReadValueSafe(out byte op);
            if (op == Begin)
            {
                PlayerControllerB player = FindLivePlayer(sender);
                // Drops a Begin from a sender without a live player or without the upgrade on the
                // server, and any duplicate while a record is pending.
                if (player == null || !BulbHealth.ServerHasUpgrade(player) || pending.ContainsKey(sender)) return;
                PendingDeath record = new PendingDeath
                {
                    Player = player, Position = player.transform.position,
                    Yaw = player.transform.eulerAngles.y, Inside = player.isInsideFactory
                };
                // Clearing spawned lets a Complete for this new record start a spawn.
                pending[sender] = record; spawned.Remove(sender);
                Broadcast(Begin, IndexOf(player), 0, record.Inside);
                instance.StartCoroutine(instance.ExpirePending(sender, record));
            }
            else if (op == Complete && pending.TryGetValue(sender, out PendingDeath record) &&
                     !spawned.Contains(sender))
            {
                spawned.Add(sender);
                instance.StartCoroutine(instance.SpawnAfterDeath(sender, record));
            }
        }

        private IEnumerator ExpirePending(ulong sender, PendingDeath record)
        {
            yield return new WaitForSecondsRealtime(15f);
            // Removes only the record this timer was started for, so an older timer cannot delete
            // a newer Begin for the same sender.
            if (pending.TryGetValue(sender, out PendingDeath current) && current == record)
            { pending.Remove(sender); spawned.Remove(sender); }
        }

        private static void Broadcast(byte op, int playerIndex, ulong enemyId, bool inside)
        {
            NetworkManager m = NetworkManager.Singleton;
            if (m == null || m.CustomMessagingManager == null) return;
            using (FastBufferWriter w = new FastBufferWriter(32, Allocator.Temp))
            {
                // Layout: byte op, int index, ulong enemy id, bool inside, 14 bytes in a 32-byte
                // buffer. OnEffect reads the fields in the same order.
                w.WriteValueSafe(op); w.WriteValueSafe(playerIndex);
                w.WriteValueSafe(enemyId); w.WriteValueSafe(inside);
                m.CustomMessagingManager.SendNamedMessageToAll(EffectMessage, w, NetworkDelivery.Reliable);
            }
        }

        private static void OnEffect(ulong sender, FastBufferReader r)
        {
            // Only broadcasts from the server are accepted.
            if (sender != NetworkManager.ServerClientId || instance == null) return;
            r.ReadValueSafe(out byte op); r.ReadValueSafe(out int playerIndex);
            r.ReadValueSafe(out ulong enemyId); r.ReadValueSafe(out bool inside);
            StartOfRound s = StartOfRound.Instance;
            if (s == null || s.allPlayerScripts == null || playerIndex < 0 ||
                playerIndex >= s.allPlayerScripts.Length) return;
            PlayerControllerB player = s.allPlayerScripts[playerIndex];
            if (player == null) return;

            if (op == Begin)
            {
                // Loaded on first use and cached; a failed load is tried again next time.
                if (failureAudio == null) failureAudio = CartAudio.TryLoadWav("gameover");
                if (failureAudio != null)
                    AudioSource.PlayClipAtPoint(failureAudio, player.transform.position, 0.8f);
                // Reuses an existing pose component so repeated sequences do not stack them.
                BulbFailurePose pose = player.gameObject.GetComponent<BulbFailurePose>() ??
                    player.gameObject.AddComponent<BulbFailurePose>();
                pose.Play(SequenceSeconds);
                // Only the dying player's own client shows the death screen.
                if (player.IsOwner) BulbDeathScreen.Show(player, SequenceSeconds);
            }
            else if (op == Configure) instance.StartCoroutine(instance.ConfigureClient(enemyId, player, inside));
        }

        /// <summary>
        /// Searches each level's inside, outside and daytime enemy lists for a prefab with
        /// MaskedPlayerEnemy, then falls back to every loaded EnemyType. Returns null if neither
        /// finds one.
        /// </summary>
        private static EnemyType MaskedType()
        {
            StartOfRound s = StartOfRound.Instance;
            if (s != null && s.levels != null)
                foreach (SelectableLevel level in s.levels)
                {
                    if (level == null) continue;
                    List<SpawnableEnemyWithRarity>[] lists = { level.Enemies, level.OutsideEnemies, level.DaytimeEnemies };
                    foreach (List<SpawnableEnemyWithRarity> list in lists)
                        if (list != null)
                            foreach (SpawnableEnemyWithRarity entry in list)
                                if (entry != null && entry.enemyType != null && entry.enemyType.enemyPrefab != null &&
                                    entry.enemyType.enemyPrefab.GetComponent<MaskedPlayerEnemy>() != null)
                                    return entry.enemyType;
                }
            foreach (EnemyType type in Resources.FindObjectsOfTypeAll<EnemyType>())
                if (type != null && type.enemyPrefab != null && type.enemyPrefab.GetComponent<MaskedPlayerEnemy>() != null)
                    return type;
            return null;
        }

        private IEnumerator SpawnAfterDeath(ulong sender, PendingDeath record)
        {
            PlayerControllerB player = record.Player;
            // Waits up to 4 real seconds for the replayed kill to register on the server.
            float deadline = Time.realtimeSinceStartup + 4f;
            while (player != null && !player.isPlayerDead && Time.realtimeSinceStartup < deadline) yield return null;
            if (player == null || !player.isPlayerDead || RoundManager.Instance == null)
            { pending.Remove(sender); yield break; }
            EnemyType type = MaskedType();
            if (type == null) { LethalGoHome.Plugin.Log.LogWarning("Bulb failure: masked enemy prefab is unavailable; player died normally."); pending.Remove(sender); yield break; }
            Vector3 where = record.Position;
            // Looks for a nav mesh point within 4 units in any area; each failure path removes the
            // record, so the death stays a normal one.
            if (UnityEngine.AI.NavMesh.SamplePosition(where, out UnityEngine.AI.NavMeshHit hit, 4f, -1)) where = hit.position;
            else { LethalGoHome.Plugin.Log.LogWarning("Bulb failure: no nearby navigation mesh; player died normally."); pending.Remove(sender); yield break; }
            NetworkObject net = null;
            // TryGet fills net from the returned reference; it stays null if the spawn throws.
            try { RoundManager.Instance.SpawnEnemyGameObject(where, record.Yaw, -1, type).TryGet(out net); }
            catch (System.Exception e) { LethalGoHome.Plugin.Log.LogWarning("Bulb failure: could not spawn masked enemy: " + e.Message); }
            if (net == null) { pending.Remove(sender); yield break; }
            MaskedPlayerEnemy masked = net.GetComponent<MaskedPlayerEnemy>() ?? net.GetComponentInParent<MaskedPlayerEnemy>();
            if (masked == null) { LethalGoHome.Plugin.Log.LogWarning("Bulb failure: spawned enemy has no masked AI."); pending.Remove(sender); yield break; }
            // Server-side setup: the enemy copies the player's suit and inside/outside state, and
            // AngryBulbMimic is added only here.
            masked.allowSpawningWithoutPlayer = true;
            masked.mimickingPlayer = player;
            masked.SetEnemyOutside(!record.Inside);
            masked.SetSuit(player.currentSuitID);
            masked.SetVisibilityOfMaskedEnemy();
            masked.gameObject.AddComponent<AngryBulbMimic>();
            // Sends the network id so clients can find the same enemy and repeat the setup in
            // ConfigureClient.
            Broadcast(Configure, IndexOf(player), net.NetworkObjectId, record.Inside);

            yield return new WaitForSeconds(0.75f);
            try
            {
                MonoBehaviour[] behaviours = masked.GetComponents<MonoBehaviour>();
                foreach (MonoBehaviour behaviour in behaviours)
                {
                    // The optional Mirage integration is found by type name and called through
                    // reflection, so the mod has no compile-time dependency on it; any error is
                    // only logged.
                    if (behaviour == null || behaviour.GetType().FullName != "Mirage.Unity.MimicPlayer+MimicPlayer") continue;
                    MethodInfo mimic = behaviour.GetType().GetMethod("MimicPlayer", BindingFlags.Instance | BindingFlags.Public);
                    if (mimic != null) { mimic.Invoke(behaviour, new object[] { IndexOf(player) }); break; }
                }
            }
            catch (System.Exception e) { LethalGoHome.Plugin.Log.LogWarning("Bulb failure: Mirage appearance/voice setup failed: " + e.Message); }
            // Removing the record here means a later ExpirePending finds nothing to remove.
            pending.Remove(sender);
        }

        private IEnumerator ConfigureClient(ulong enemyId, PlayerControllerB player, bool inside)
        {
            // Configure can arrive before the enemy has spawned on this client, so the lookup
            // polls for up to 8 real seconds and then gives up.
            float deadline = Time.realtimeSinceStartup + 8f;
            NetworkObject net = null;
            while (Time.realtimeSinceStartup < deadline)
            {
                NetworkManager m = NetworkManager.Singleton;
                if (m != null && m.SpawnManager != null &&
                    m.SpawnManager.SpawnedObjects.TryGetValue(enemyId, out net) && net != null) break;
                yield return null;
            }
            if (net == null || player == null) yield break;
            MaskedPlayerEnemy masked = net.GetComponent<MaskedPlayerEnemy>() ?? net.GetComponentInParent<MaskedPlayerEnemy>();
            if (masked == null) yield break;
            masked.allowSpawningWithoutPlayer = true;
            masked.mimickingPlayer = player;
            masked.SetEnemyOutside(!inside);
            masked.SetSuit(player.currentSuitID);
            masked.SetVisibilityOfMaskedEnemy();
        }
    }
}
