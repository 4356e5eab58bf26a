/*
 * Implements a carryable scrap radio whose power and track are kept in step across players over
 * custom named messages, with the host as the only authority. A holder's input becomes a Request
 * sent to the host, or handled in place on the host. OnRequest checks ownership and works out the
 * new state, and Broadcast sends it with a fresh server start time to every client, whose OnState
 * hands it to Apply. Apply cancels any running load and starts LoadSong, which reads the local
 * .ogg file and seeks to the time elapsed since the shared start, so all players hear the same
 * point. RadioPrefab builds and registers the item from the list LoadTracks reads, and the host
 * moves to the next track in Update when a track's listed duration runs out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Networking;

namespace LethalGoHome;

/// <summary>
/// The replicated state is held in playing, track and startTime, and is written only by Apply,
/// which every peer, the host included, reaches through OnState.
/// </summary>
public sealed class RabbidRadio : GrabbableObject
{
    internal bool playing;
    internal int track;
    /// <summary>
    /// Server time, in seconds, at which the current track counts as started; LoadSong seeks by its
    /// distance from now and Update advances once that distance reaches the track's duration.
    /// </summary>
    internal double startTime;

    private AudioSource speaker;
    private Coroutine loading;
    // The download LoadSong waits on; a stopped LoadSong never leaves its using block, so Apply disposes it.
    private UnityWebRequest pending;
    /// <summary>
    /// Time.time before which the host raises no further noise; it limits noise to one every 2
    /// seconds.
    /// </summary>
    private float nextNoise;

    public override void GrabItem()
    {
        base.GrabItem();
        // Marks the held item as using the Q/E keys, which the tooltips assign to track changes
        // through ItemInteractLeftRight.
        if (playerHeldBy != null) playerHeldBy.equippedUsableItemQE = true;
    }

    public override void EquipItem()
    {
        base.EquipItem();
        if (playerHeldBy != null) playerHeldBy.equippedUsableItemQE = true;
    }

    public override void PocketItem()
    {
        // The flag is cleared before the base call so it is reset on the holder referenced on
        // entry.
        if (playerHeldBy != null) playerHeldBy.equippedUsableItemQE = false;
        base.PocketItem();
    }

    public override void DiscardItem()
    {
        if (playerHeldBy != null) playerHeldBy.equippedUsableItemQE = false;
        base.DiscardItem();
    }

    public override void Start()
    {
        speaker = GetComponent<AudioSource>();
        // Built before base.Start so mainObjectRenderer is already set when the base start-up
        // runs.
        BuildVisual();
        base.Start();
        // Late-joiners may miss the spawn broadcast
        StartCoroutine(SyncLater());
    }

    /// <summary>
    /// Asks the host for the current state; a Sync request is answered to this client only, so a
    /// radio that is already playing starts here at the right offset.
    /// </summary>
    private IEnumerator SyncLater()
    {
        yield return new WaitForSeconds(2f);
        RadioNetwork.Request(this, RadioNetwork.Sync);
    }

    // Stock Boombox mesh
    private void BuildVisual()
    {
        try
        {
            var items = StartOfRound.Instance?.allItemsList?.itemsList;
            // Takes the first registered item whose name contains "boombox", ignoring case, and
            // copies only its meshes and materials, so none of its other components come along.
            Item boombox = items?.Find(i => i != null && i.spawnPrefab != null && i.itemName != null
                                            && i.itemName.IndexOf("boombox", StringComparison.OrdinalIgnoreCase) >= 0);
            if (boombox != null)
            {
                foreach (MeshFilter mf in boombox.spawnPrefab.GetComponentsInChildren<MeshFilter>(true))
                {
                    MeshRenderer r = mf.GetComponent<MeshRenderer>();
                    if (mf.sharedMesh == null || r == null) continue;
                    var v = new GameObject("RadioVisual");
                    v.transform.SetParent(transform, false);
                    // Each piece is placed by its pose relative to the boombox prefab root, so the
                    // copy keeps the original layout under this item; scale is the source piece's
                    // world scale.
                    v.transform.localPosition = boombox.spawnPrefab.transform.InverseTransformPoint(mf.transform.position);
                    v.transform.localRotation = Quaternion.Inverse(boombox.spawnPrefab.transform.rotation) * mf.transform.rotation;
                    v.transform.localScale = mf.transform.lossyScale;
                    v.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                    var rr = v.AddComponent<MeshRenderer>();
                    rr.sharedMaterials = r.sharedMaterials;
                    // The first copied renderer becomes mainObjectRenderer; if none is copied, or
                    // an exception is thrown before one is, the cube below is used.
                    if (mainObjectRenderer == null) mainObjectRenderer = rr;
                }
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("Radio visual: " + e.Message); }

        if (mainObjectRenderer == null)
        {
            GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The primitive's own collider is removed so the prefab's BoxCollider stays the only
            // solid one.
            Destroy(cube.GetComponent<Collider>());
            cube.name = "RadioVisualFallback";
            cube.transform.SetParent(transform, false);
            cube.transform.localScale = new Vector3(0.55f, 0.30f, 0.20f);
            mainObjectRenderer = cube.GetComponent<MeshRenderer>();
        }
    }

    public override void OnDestroy()
    {
        // Clips are created at runtime by LoadSong's downloads, so the current one is destroyed
        // with the item.
        if (speaker != null && speaker.clip != null) Destroy(speaker.clip);
        base.OnDestroy();
    }

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        base.ItemActivate(used, buttonDown);
        // Only a button press by the local owner sends a request; the host decides whether it
        // takes effect.
        if (buttonDown && playerHeldBy != null && playerHeldBy.IsOwner)
            RadioNetwork.Request(this, RadioNetwork.Toggle);
    }

    public override void ItemInteractLeftRight(bool right)
    {
        base.ItemInteractLeftRight(right);
        if (playerHeldBy != null && playerHeldBy.IsOwner)
            RadioNetwork.Request(this, right ? RadioNetwork.Next : RadioNetwork.Previous);
    }

    public override void SetControlTipsForItem()
    {
        HUDManager.Instance.ChangeControlTipMultiple(new[]
        {
            "Power : " + ControlLabels.Activate,
            "Change track : " + ControlLabels.Previous + " / " + ControlLabels.Next,
        }, false, itemProperties);
    }

    /// <summary>
    /// Sets the state and restarts playback from scratch, whatever the previous state: any running
    /// load is stopped and its request disposed, the current clip is stopped and destroyed, and a
    /// new load starts only when on is true.
    /// </summary>
    internal void Apply(bool on, int index, double started)
    {
        playing = on;
        track = index;
        startTime = started;
        if (loading != null) { StopCoroutine(loading); pending?.Dispose(); }
        if (speaker != null)
        {
            speaker.Stop();
            if (speaker.clip != null) { Destroy(speaker.clip); speaker.clip = null; }
        }
        if (on) loading = StartCoroutine(LoadSong(index, started));
    }

    private IEnumerator LoadSong(int index, double started)
    {
        if (index < 0 || index >= RadioNetwork.Tracks.Count || speaker == null) yield break;
        RadioNetwork.Song song = RadioNetwork.Tracks[index];
        // The local file path is turned into a file URI for the request; OGG Vorbis is the only
        // format read.
        using (var request = UnityWebRequestMultimedia.GetAudioClip(new Uri(song.path).AbsoluteUri, AudioType.OGGVORBIS))
        {
            pending = request;
            yield return request.SendWebRequest();
            // If playing, track or startTime differs from the values this load began with, the
            // result belongs to an older state and is dropped.
            if (!playing || track != index || startTime != started) yield break;
            if (request.result != UnityWebRequest.Result.Success)
            {
                Plugin.Log.LogWarning("Radio song could not load: " + request.error);
                yield break;
            }
            AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
            if (clip == null) yield break;
            NetworkManager manager = NetworkManager.Singleton;
            if (manager == null || !manager.IsListening) { Destroy(clip); yield break; }
            // Seeks to the time since the shared start so every peer is at the same point; e.g.
            // started = 100 and server time 103.5 give speaker.time = 3.5. A negative gap is
            // clamped to 0, and a gap past the clip's end plays nothing and frees the clip.
            double elapsed = Math.Max(0d, manager.ServerTime.Time - started);
            if (elapsed >= clip.length) { Destroy(clip); yield break; }
            speaker.clip = clip;
            speaker.time = (float)elapsed;
            speaker.Play();
        }
    }

    public override void Update()
    {
        base.Update();
        NetworkManager manager = NetworkManager.Singleton;
        // Only the host advances, once the server time since the start reaches the duration listed
        // in tracks.tsv rather than the clip's own length. On a host, whose client id is among the
        // connected clients, Broadcast reaches this radio's Apply in the same call, so startTime
        // is renewed and this check fails on the next frame.
        if (playing && manager != null && manager.IsServer && track >= 0 && track < RadioNetwork.Tracks.Count
            && manager.ServerTime.Time - startTime >= RadioNetwork.Tracks[track].duration)
        {
            RadioNetwork.AdvanceOnServer(this);
        }

        // While the host's speaker is actually playing, a noise is raised at the radio's position
        // every 2 seconds; the flag passed is true only inside the elevator with the hangar doors
        // closed.
        if (playing && manager != null && manager.IsServer && Time.time >= nextNoise
            && speaker != null && speaker.isPlaying)
        {
            nextNoise = Time.time + 2f;
            if (RoundManager.Instance != null)
                RoundManager.Instance.PlayAudibleNoise(transform.position, 12f, 0.6f, 0,
                    isInElevator && StartOfRound.Instance != null && StartOfRound.Instance.hangarDoorsClosed, 5);
        }
    }
}

/// <summary>
/// Builds the radio's network prefab and Item once, and registers it as scrap on all level types;
/// when no valid track is found nothing is registered and RadioItem stays null.
/// </summary>
internal static class RadioPrefab
{
    internal static Item RadioItem;

    internal static void Create()
    {
        RadioNetwork.LoadTracks();
        if (RadioNetwork.Tracks.Count == 0)
        {
            Plugin.Log.LogWarning("No radio tracks found; radio registration skipped.");
            return;
        }

        // RabbidRadio is added only after the Item is built, so its itemProperties can point to
        // it.
        GameObject prefab = LethalLib.Modules.NetworkPrefabs.CreateNetworkPrefab("LethalGoHomeRadio");
        prefab.layer = 6;
        CartPrefab.TrySetTag(prefab, "PhysicsProp");
        NetworkObject network = prefab.GetComponent<NetworkObject>();
        // The radio is not reparented over the network, and it stays spawned when its owner
        // disconnects.
        network.AutoObjectParentSync = false;
        network.DontDestroyWithOwner = true;
        var speaker = prefab.AddComponent<AudioSource>();
        // Fully 3D sound, audible up to 22 units away.
        speaker.spatialBlend = 1f; speaker.maxDistance = 22f; speaker.minDistance = 1f;
        speaker.volume = 0.65f; speaker.playOnAwake = false;
        prefab.AddComponent<BoxCollider>().size = new Vector3(0.55f, 0.35f, 0.23f);

        Item radioItem = ScriptableObject.CreateInstance<Item>();
        radioItem.name = "LethalGoHomeRadioItem";
        radioItem.itemName = "Old radio";
        radioItem.itemId = 47200;
        radioItem.requiresBattery = false;
        radioItem.automaticallySetUsingPower = false;
        radioItem.isScrap = true; radioItem.minValue = 100; radioItem.maxValue = 180;
        radioItem.weight = 1.15f; radioItem.twoHanded = false; radioItem.twoHandedAnimation = false;
        radioItem.grabAnim = "HoldItem"; radioItem.itemSpawnsOnGround = true;
        radioItem.syncGrabFunction = true; radioItem.syncDiscardFunction = true;
        radioItem.syncUseFunction = false; radioItem.syncInteractLRFunction = false;
        radioItem.canBeGrabbedBeforeGameStart = true; radioItem.allowDroppingAheadOfPlayer = true;
        radioItem.verticalOffset = 0.18f; radioItem.highestSalePercentage = 80;
        radioItem.meshVariants = Array.Empty<Mesh>();
        radioItem.materialVariants = Array.Empty<Material>();
        radioItem.clinkAudios = Array.Empty<AudioClip>();
        radioItem.spawnPositionTypes = new List<ItemGroup>();
        // Static tips; the holder's live tips come from SetControlTipsForItem with the configured
        // key labels.
        radioItem.toolTips = new[] { "Power : [LMB]", "Change track : [Q/E]" };
        radioItem.itemIcon = CartIcon.CreateRadio();
        radioItem.spawnPrefab = prefab;

        RabbidRadio radio = prefab.AddComponent<RabbidRadio>();
        radio.itemProperties = radioItem;
        radio.grabbable = true;
        radio.grabbableToEnemies = true;

        var node = new GameObject("ScanNode");
        node.transform.SetParent(prefab.transform, false);
        // Scan node on its own layer with a trigger collider, scannable from 1 to 13 units with
        // line of sight.
        node.layer = 22;
        BoxCollider trigger = node.AddComponent<BoxCollider>();
        trigger.isTrigger = true; trigger.size = Vector3.one * 0.6f;
        var scan = node.AddComponent<ScanNodeProperties>();
        scan.headerText = "Old radio";
        scan.subText = "Value: $0";
        scan.nodeType = 2; scan.minRange = 1; scan.maxRange = 13;
        scan.requiresLineOfSight = true; scan.creatureScanID = -1;

        RadioItem = radioItem;
        // Spawn weight comes from the RadioRarity config entry.
        LethalLib.Modules.Items.RegisterScrap(radioItem, CartConfig.RadioRarity.Value, LethalLib.Modules.Levels.LevelTypes.All);
    }
}

/// <summary>
/// A request carries the op byte and then the radio's network object id; a state message carries
/// the id, on flag, track index and start time in that order. Only the index is sent, so every peer
/// must build the same Tracks list.
/// </summary>
internal static class RadioNetwork
{
    private const string Req = "LGH_Radio_Req_v1";
    private const string State = "LGH_Radio_State_v1";

    internal sealed class Song
    {
        internal string path;
        internal double duration;
    }

    /// <summary>
    /// Order follows tracks.tsv, and the index into this list is what travels over the network.
    /// </summary>
    internal static readonly List<Song> Tracks = new List<Song>();

    /// <summary>
    /// Each line of Radio/tracks.tsv holds a base file name, a tab and a duration in seconds; e.g.
    /// "Night_Drive", a tab and "183.5" adds Radio/Night_Drive.ogg lasting 183.5. Lines with no
    /// second column, an unparsable or non-positive duration, or no matching .ogg file are skipped,
    /// and a missing tsv leaves the list empty.
    /// </summary>
    internal static void LoadTracks()
    {
        Tracks.Clear();
        string tsv = AssetPaths.Resolve(Path.Combine("Radio", "tracks.tsv"));
        if (!File.Exists(tsv)) return;
        foreach (string line in File.ReadAllLines(tsv))
        {
            string[] parts = line.Split('\t');
            double seconds;
            // Invariant culture keeps '.' as the decimal separator on any system locale.
            if (parts.Length < 2 || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) || seconds <= 0) continue;
            string path = AssetPaths.Resolve(Path.Combine("Radio", parts[0] + ".ogg"));
            if (File.Exists(path)) Tracks.Add(new Song { path = path, duration = seconds });
        }
    }

    internal static void Register()
    {
        // Does nothing while no NetworkManager exists, so it has to run once networking is set up.
        CustomMessagingManager messages = NetworkManager.Singleton?.CustomMessagingManager;
        if (messages == null) return;
        messages.RegisterNamedMessageHandler(Req, OnRequest);
        messages.RegisterNamedMessageHandler(State, OnState);
    }

    // Clients cannot message each other, so every action is relayed through the host
    internal static void Request(RabbidRadio radio, byte op)
    {
        NetworkManager manager = NetworkManager.Singleton;
        if (manager == null || !manager.IsListening || radio == null || radio.NetworkObject == null
            || !radio.NetworkObject.IsSpawned) return;
        // On the host nothing is sent: a reader over the written bytes feeds OnRequest directly,
        // with the host's own client id as the sender.
        using (var w = new FastBufferWriter(64, Allocator.Temp))
        {
            w.WriteValueSafe(op);
            ulong id = radio.NetworkObjectId;
            w.WriteValueSafe(id);
            if (manager.IsServer)
                using (var copy = new FastBufferReader(w, Allocator.Temp))
                    OnRequest(manager.LocalClientId, copy);
            else
                manager.CustomMessagingManager.SendNamedMessage(Req, NetworkManager.ServerClientId, w);
        }
    }

    private static void OnRequest(ulong sender, FastBufferReader r)
    {
        NetworkManager manager = NetworkManager.Singleton;
        // Only the host handles requests, and an empty Tracks list would make the modulo below
        // divide by zero.
        if (manager == null || !manager.IsServer || Tracks.Count == 0) return;
        byte op; ulong id;
        r.ReadValueSafe(out op);
        r.ReadValueSafe(out id);
        NetworkObject n;
        if (!manager.SpawnManager.SpawnedObjects.TryGetValue(id, out n)) return;
        RabbidRadio radio = n.GetComponent<RabbidRadio>();
        if (radio == null) return;

        // Sync is answered to the requester alone and needs no ownership, which SyncLater relies
        // on.
        if (op == Sync) { SendState(radio, sender, radio.playing, radio.track, radio.startTime); return; }
        // A client cannot control someone else's radio.
        if (n.OwnerClientId != sender || !radio.heldByPlayerOnServer) return;

        bool on = radio.playing;
        int index = radio.track;
        if (op == Toggle)
            on = !on;
        else if (op == Next || op == Previous)
            index = (index + (op == Next ? 1 : Tracks.Count - 1)) % Tracks.Count;
        else return;
        Broadcast(radio, on, index);
    }

    /// <summary>
    /// Called from the host's Update at the end of a track; keeps the power state and moves to the
    /// next index, wrapping to 0 after the last.
    /// </summary>
    internal static void AdvanceOnServer(RabbidRadio radio)
    {
        if (Tracks.Count == 0) return;
        Broadcast(radio, radio.playing, (radio.track + 1) % Tracks.Count);
    }

    // The server's own radio takes the new state through Apply in the host's OnState, as every
    // client's does, so the host's tip sees the change too.
    private static void Broadcast(RabbidRadio radio, bool on, int index)
    {
        // Any change resets the start time, so switching back on restarts the track from 0.
        double started = NetworkManager.Singleton.ServerTime.Time;
        foreach (ulong client in NetworkManager.Singleton.ConnectedClientsIds)
            SendState(radio, client, on, index, started);
    }

    /// <summary>
    /// Writes in the order OnState reads. A target that is the local client gets a direct call with
    /// the server id as sender, so OnState's check passes.
    /// </summary>
    private static void SendState(RabbidRadio radio, ulong client, bool on, int index, double started)
    {
        NetworkManager manager = NetworkManager.Singleton;
        using (var w = new FastBufferWriter(64, Allocator.Temp))
        {
            ulong id = radio.NetworkObjectId;
            w.WriteValueSafe(id);
            w.WriteValueSafe(on);
            w.WriteValueSafe(index);
            w.WriteValueSafe(started);
            if (client == manager.LocalClientId)
                using (var copy = new FastBufferReader(w, Allocator.Temp))
                    OnState(NetworkManager.ServerClientId, copy);
            else
                manager.CustomMessagingManager.SendNamedMessage(State, client, w);
        }
    }

    private static void OnState(ulong sender, FastBufferReader r)
    {
        // Only state coming from the host is accepted.
        if (sender != NetworkManager.ServerClientId) return;
        ulong id; bool on; int index; double started;
        r.ReadValueSafe(out id); r.ReadValueSafe(out on); r.ReadValueSafe(out index); r.ReadValueSafe(out started);
        NetworkObject n;
        if (!NetworkManager.Singleton.SpawnManager.SpawnedObjects.TryGetValue(id, out n)) return;
        RabbidRadio radio = n.GetComponent<RabbidRadio>();
        // An index outside this peer's Tracks is dropped, and the old state is kept.
        if (radio == null || index < 0 || index >= Tracks.Count) return;
        // Worked out before Apply overwrites playing and track: the local holder sees the track
        // name only when the radio turns on or moves to a different track while on.
        bool announce = on && radio.playerHeldBy != null && radio.playerHeldBy.IsOwner
            && (!radio.playing || radio.track != index);
        radio.Apply(on, index, started);
        if (announce && HUDManager.Instance != null)
            HUDManager.Instance.DisplayTip("Old radio", Path.GetFileNameWithoutExtension(Tracks[index].path).Replace('_', ' '),
                false, false, "LGH_RadioTrack");
    }

    /// <summary>
    /// Values of the request op byte; OnRequest ignores any other value.
    /// </summary>
    internal const byte Sync = 0;
    internal const byte Toggle = 1;
    internal const byte Next = 2;
    internal const byte Previous = 3;
}
