/*
 * Reads the rig file into a temporary Transform hierarchy, asks Unity's AvatarBuilder for a
 * humanoid avatar from it, logs whether the result is valid and humanoid, then destroys both. Run
 * does the file parsing and cleanup, while BuildAvatar does the bone mapping; the player model
 * factory also calls BuildAvatar with its own rig nodes. Any read or build error is caught and
 * logged as a warning.
 */
using System;
using System.IO;
using System.Text;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LethalGoHome;

/// <summary>
/// One-shot check that Unity's humanoid AvatarBuilder accepts the skeleton read from
/// collector.rig. It logs the result and installs nothing.
/// </summary>
internal static class RabbidAvatarProbe
{
    internal static void Run()
    {
        GameObject root = null;
        Avatar avatar = null;
        try
        {
            root = new GameObject("Rabbid humanoid probe");
            using (var r = new BinaryReader(File.OpenRead(AssetPaths.Resolve(Path.Combine("Collector", "collector.rig")))))
            {
                // The rig starts with an 8-byte ASCII header that must match exactly. Next comes
                // an int32 joint count, then for each joint a length-prefixed UTF-8 name, an int32
                // parent index, a position (3 floats), a rotation (4 floats, x y z w) and a scale
                // (3 floats).
                if (Encoding.ASCII.GetString(r.ReadBytes(8)) != "RGHCOL01")
                    throw new InvalidDataException("Unknown rig format");
                int n = r.ReadInt32();
                // The lower bound also keeps BuildAvatar's fixed node indices, which go up to 20,
                // inside the array.
                if (n < 53 || n > 512) throw new InvalidDataException("Unexpected skeleton size");
                var nodes = new Transform[n];
                var parents = new int[n];
                for (int j = 0; j < n; j++)
                {
                    int len = r.ReadInt32();
                    if (len < 1 || len > 4096) throw new InvalidDataException("Invalid joint name");
                    string name = Encoding.UTF8.GetString(r.ReadBytes(len));
                    nodes[j] = new GameObject(name).transform;
                    // Under root at once, so a read that throws later leaves no joint outside it.
                    nodes[j].SetParent(root.transform, false);
                    // A negative parent means a child of root; an index outside 0..n-1 throws, and
                    // the catch below logs it.
                    parents[j] = r.ReadInt32();
                    nodes[j].localPosition = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    nodes[j].localRotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                    nodes[j].localScale = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                }
                // Parents must all exist before any transform is parented to its own.
                for (int j = 0; j < n; j++) nodes[j].SetParent(parents[j] < 0 ? root.transform : nodes[parents[j]], false);
                avatar = BuildAvatar(root, nodes);
                Plugin.Log.LogInfo($"Rabbid humanoid probe: valid={avatar != null && avatar.isValid}, human={avatar != null && avatar.isHuman}. "
                                   + "Bone names and pose still need visual verification; no player replacement was installed.");
            }
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"Rabbid humanoid probe failed: {e}");
        }
        finally
        {
            // Runs on success and failure alike, so neither the avatar nor the temporary hierarchy
            // outlives the probe.
            if (avatar != null) Object.Destroy(avatar);
            if (root != null) Object.Destroy(root);
        }
    }

    /// <summary>
    /// Maps fixed rig node indices to humanoid bones and builds the avatar, taking the
    /// current hierarchy under <paramref name="root"/> as the skeleton pose.
    /// </summary>
    internal static Avatar BuildAvatar(GameObject root, Transform[] nodes)
    {
        var map = new[]
        {
            (HumanBodyBones.Hips, 2), (HumanBodyBones.Spine, 3), (HumanBodyBones.Chest, 4),
            (HumanBodyBones.Neck, 5), (HumanBodyBones.Head, 6),
            (HumanBodyBones.LeftUpperLeg, 7), (HumanBodyBones.LeftLowerLeg, 8), (HumanBodyBones.LeftFoot, 9),
            (HumanBodyBones.RightUpperLeg, 10), (HumanBodyBones.RightLowerLeg, 11), (HumanBodyBones.RightFoot, 12),
            (HumanBodyBones.LeftShoulder, 13), (HumanBodyBones.LeftUpperArm, 14), (HumanBodyBones.LeftLowerArm, 15),
            (HumanBodyBones.LeftHand, 16),
            (HumanBodyBones.RightShoulder, 17), (HumanBodyBones.RightUpperArm, 18), (HumanBodyBones.RightLowerArm, 19),
            (HumanBodyBones.RightHand, 20),
        };
        var human = new HumanBone[map.Length];
        // Each HumanBone pairs Unity's humanoid name for the enum value with the name of the rig
        // node at the fixed index, so AvatarBuilder finds the bone by that node name.
        for (int m = 0; m < map.Length; m++)
            human[m] = new HumanBone { humanName = HumanTrait.BoneName[(int)map[m].Item1], boneName = nodes[map[m].Item2].name, limit = new HumanLimit { useDefaultValues = true } };
        // Includes root itself, so the skeleton lists root plus every joint with its current local
        // pose.
        var transforms = root.GetComponentsInChildren<Transform>();
        var skeleton = new SkeletonBone[transforms.Length];
        for (int s = 0; s < transforms.Length; s++)
            skeleton[s] = new SkeletonBone { name = transforms[s].name, position = transforms[s].localPosition, rotation = transforms[s].localRotation, scale = transforms[s].localScale };
        var desc = new HumanDescription { human = human, skeleton = skeleton, armStretch = 0.05f, legStretch = 0.05f, upperArmTwist = 0.5f, lowerArmTwist = 0.5f, upperLegTwist = 0.5f, lowerLegTwist = 0.5f, feetSpacing = 0f };
        return AvatarBuilder.BuildHumanAvatar(root, desc);
    }
}
