/*
 * Two host-only Harmony prefixes watch player grab requests and rebuild items the host keeps
 * refusing. `Before` runs ahead of the grab server RPC. It writes one warning per object id at
 * most every 30 seconds, either when the item already counts as held on the server or when the
 * reference cannot be resolved to an item. `Refused` runs ahead of the grab client RPC when its
 * first argument is false. It looks up the matching `BrassItem` and starts `Replace`, which spawns
 * a fresh copy from the item's prefab, carries over its location flags and scrap value, and then
 * removes the old object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace LethalGoHome
{
    // For as long as an item refuses to be picked up, log every grab request the host rejects along with
    // what the host believed about that item, and rebuild the item as a fresh object. Nothing is changed
    // when every grab is accepted.
    [HarmonyPatch]
    internal static class GrabDiagnostics
    {
        /// <summary>
        /// Maps a network object id to the `Time.time` before which no further report for that id
        /// is written. Entries are overwritten but never removed.
        /// </summary>
        static readonly Dictionary<ulong, float> next = new Dictionary<ulong, float>();
        /// <summary>
        /// Items whose replacement is pending. Destroyed items compare equal to null through
        /// Unity's overloaded ==, which is how the pruning in `Refused` finds them.
        /// </summary>
        static readonly HashSet<GrabbableObject> repairing = new HashSet<GrabbableObject>();

        [HarmonyPatch(typeof(PlayerControllerB), "GrabObjectServerRpc")]
        [HarmonyPrefix]
        static void Before(PlayerControllerB __instance, NetworkObjectReference grabbedObject)
        {
            NetworkManager nm = NetworkManager.Singleton;
            // Clients also send this RPC but do not judge it, so only the server reports.
            if (nm == null || !nm.IsServer) { return; }

            // Only requests the host is about to refuse.
            ulong id = grabbedObject.NetworkObjectId;
            bool found = grabbedObject.TryGet(out NetworkObject netObject, null);
            GrabbableObject item = found ? netObject.GetComponentInChildren<GrabbableObject>() : null;
            // A resolved item that is not flagged as held is let through. A failed lookup (item
            // null) falls through and is reported as well.
            if (item != null && !item.heldByPlayerOnServer) { return; }

            float now = Time.time;
            // For example, a report at t=100 sets the next allowed time to 130. A repeat request
            // at 115 is skipped and one at 131 is logged.
            if (next.TryGetValue(id, out float t) && now < t) { return; }
            next[id] = now + 30f;

            string report = "[GRAB] host will refuse " + __instance.playerUsername + "'s grab of object " + id + ": ";
            if (item != null)
            {
                report += item.name + " is marked as already held (isHeld " + item.isHeld + ", by enemy " + item.isHeldByEnemy + ", holder " + (item.playerHeldBy != null ? item.playerHeldBy.playerUsername : "nobody") + ")";
            }
            else
            {
                // The reference could not give an item, so every `GrabbableObject` in the scene is
                // scanned for one carrying the same id, and its spawn, active, parent and position
                // state is reported.
                GrabbableObject here = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().FirstOrDefault(g => g.NetworkObject != null && g.NetworkObjectId == id);
                report += "lookup " + (found ? "found " + netObject.name + " without an item on it" : "failed") + "; " + (here == null ? "no item here has that id" : here.name + " has that id (spawned " + here.NetworkObject.IsSpawned + ", active " + here.gameObject.activeInHierarchy + ", parent " + (here.transform.parent != null ? here.transform.parent.name : "none") + ", position " + here.transform.position + ")");
            }
            Plugin.Log.LogWarning(report);
        }

        static bool SomeoneHas(GrabbableObject item)
        {
            // True if the item's own flags say it is held, or if any player has it as their
            // server-held object or in an inventory slot.
            return item.isHeld || item.isHeldByEnemy || (StartOfRound.Instance != null && StartOfRound.Instance.allPlayerScripts.Any(p => p != null && (p.currentlyHeldObjectServer == item || (p.ItemSlots != null && p.ItemSlots.Contains(item)))));
        }

        // The host rejects grabs only for items whose internal flags say somebody still holds them, and
        // those items cannot be put back into the physical state the grab code checks. A fresh, ordinary
        // item behaves normally, so rebuild the item that refused.

        [HarmonyPatch(typeof(PlayerControllerB), "GrabObjectClientRpc")]
        [HarmonyPrefix]
        static void Refused(bool __0, NetworkObjectReference __1)
        {
            NetworkManager nm = NetworkManager.Singleton;
            // A true first argument means the grab was accepted; nothing is done then, nor on
            // clients.
            if (__0 || nm == null || !nm.IsServer) { return; }

            ulong id = __1.NetworkObjectId;
            // Only `BrassItem` instances are rebuilt; refusals of other item types end here.
            BrassItem old = UnityEngine.Object.FindObjectsOfType<BrassItem>().FirstOrDefault(g => g.NetworkObject != null && g.NetworkObjectId == id);
            repairing.RemoveWhere(g => g == null);
            // `Add` returns false for an item already queued, so repeated refusals of one item
            // start only one coroutine.
            if (old == null || SomeoneHas(old) || !repairing.Add(old)) { return; }

            Plugin.Instance.StartCoroutine(Replace(old));
        }

        static IEnumerator Replace(BrassItem old)
        {
            yield return new WaitForSeconds(0.5f);

            StartOfRound round = StartOfRound.Instance;
            // All checks are repeated after the wait, so an item picked up or destroyed meanwhile
            // is left alone and leaves the pending set.
            if (old == null || round == null || SomeoneHas(old) || old.itemProperties == null || old.itemProperties.spawnPrefab == null) { repairing.Remove(old); yield break; }

            try
            {
                // The copy goes under the ship's elevator transform if the old item was in the
                // ship room or elevator, otherwise under the props container.
                Transform parent = old.isInShipRoom || old.isInElevator ? round.elevatorTransform : round.propsContainer;
                GameObject obj = UnityEngine.Object.Instantiate(old.itemProperties.spawnPrefab, old.transform.position, old.transform.rotation, parent);
                GrabbableObject succeeded = obj.GetComponent<GrabbableObject>();
                succeeded.fallTime = 0f;
                succeeded.isInShipRoom = old.isInShipRoom;
                succeeded.isInElevator = old.isInElevator;
                succeeded.isInFactory = old.isInFactory;
                succeeded.scrapPersistedThroughRounds = old.scrapPersistedThroughRounds;

                NetworkObject netObj = obj.GetComponent<NetworkObject>();
                netObj.Spawn(false);
                // The copy's scrap value is pushed to clients as one-element arrays pairing the
                // new object with the old value.
                RoundManager.Instance.SyncScrapValuesClientRpc(new NetworkObjectReference[] { netObj }, new int[] { old.scrapValue });

                Plugin.Log.LogWarning("[GRAB] replaced " + old.name + " ($" + old.scrapValue + "), which the host would not let anyone pick up.");
            }
            catch (Exception e)
            {
                // On failure the old item is kept and stays in the pending set, so later refusals
                // of it start no new attempt.
                Plugin.Log.LogWarning("[GRAB] could not replace the item: " + e.Message);
                yield break;
            }

            try
            {
                // The old object is despawned (and destroyed) when still spawned, otherwise
                // destroyed locally. If despawning throws, it is destroyed directly.
                if (old.NetworkObject.IsSpawned) { old.NetworkObject.Despawn(true); }
                else { UnityEngine.Object.Destroy(old.gameObject); }
            }
            catch (Exception e) { Plugin.Log.LogWarning("[GRAB] removing the old item: " + e.Message); UnityEngine.Object.Destroy(old.gameObject); }
        }
    }
}
