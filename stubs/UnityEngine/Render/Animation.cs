// Engine stand-in (UnityEngine): Animator parameters and humanoid avatars. A plain stand-in, not the engine.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    /// <summary>Humanoid bones the plug-in maps, with the engine's index order (HumanTrait.BoneName follows it).</summary>
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
    }

    /// <summary>No state machine runs: the Animator keeps its avatar and the triggers set on it.</summary>
    public class Animator : Behaviour
    {
        private readonly Dictionary<string, bool> parameters = new();

        public Avatar avatar { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }

        public void SetTrigger(string name) => parameters[name] = true;
        public void ResetTrigger(string name) => parameters[name] = false;
        public bool GetBool(string name) => parameters.TryGetValue(name, out bool v) && v;
    }

    public class Avatar : Object
    {
        public bool isValid { get; internal set; }
        public bool isHuman { get; internal set; }
    }

    public struct HumanLimit { public bool useDefaultValues; }

    public struct HumanBone
    {
        public string boneName;
        public string humanName;
        public HumanLimit limit;
    }

    public struct SkeletonBone
    {
        public string name;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;
    }

    public struct HumanDescription
    {
        public HumanBone[] human;
        public SkeletonBone[] skeleton;
        public float upperArmTwist, lowerArmTwist, upperLegTwist, lowerLegTwist, armStretch, legStretch, feetSpacing;
    }

    public static class HumanTrait
    {
        public static string[] BoneName { get; } = Enum.GetNames(typeof(HumanBodyBones));
    }

    public static class AvatarBuilder
    {
        private static readonly HumanBodyBones[] Required =
        {
            HumanBodyBones.Hips, HumanBodyBones.Spine, HumanBodyBones.Head,
            HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot,
            HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot,
            HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand,
            HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand,
        };

        /// <summary>
        /// Valid when every human bone has a known human name (used once) and names a transform under the root;
        /// human when it is valid and maps the hips, spine, head, legs, feet, arms and hands.
        /// </summary>
        public static Avatar BuildHumanAvatar(GameObject go, HumanDescription humanDescription)
        {
            var present = new HashSet<string>();
            foreach (Transform t in go.GetComponentsInChildren<Transform>(true)) present.Add(t.name);
            var mapped = new HashSet<string>();
            bool valid = humanDescription.human != null && humanDescription.human.Length > 0;
            if (valid)
                foreach (HumanBone b in humanDescription.human)
                    valid &= b.boneName != null && present.Contains(b.boneName)
                        && Array.IndexOf(HumanTrait.BoneName, b.humanName) >= 0 && mapped.Add(b.humanName);
            bool human = valid && Array.TrueForAll(Required, r => mapped.Contains(r.ToString()));
            return new Avatar { name = go.name + "Avatar", isValid = valid, isHuman = human };
        }
    }
}
