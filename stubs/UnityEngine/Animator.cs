// Plain stand-in for the game engine's scripting API (not the engine): Animator, RuntimeAnimatorController,
// Motion, Avatar, AvatarBuilder, HumanDescription, HumanBone, HumanLimit, SkeletonBone, HumanBodyBones.
using System;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips = 0, LeftUpperLeg = 1, RightUpperLeg = 2, LeftLowerLeg = 3, RightLowerLeg = 4, LeftFoot = 5,
        RightFoot = 6, Spine = 7, Chest = 8, Neck = 9, Head = 10, LeftShoulder = 11, RightShoulder = 12,
        LeftUpperArm = 13, RightUpperArm = 14, LeftLowerArm = 15, RightLowerArm = 16, LeftHand = 17,
        RightHand = 18, LeftToes = 19, RightToes = 20, LeftEye = 21, RightEye = 22, Jaw = 23,
        LeftThumbProximal = 24, LeftThumbIntermediate = 25, LeftThumbDistal = 26,
        LeftIndexProximal = 27, LeftIndexIntermediate = 28, LeftIndexDistal = 29,
        LeftMiddleProximal = 30, LeftMiddleIntermediate = 31, LeftMiddleDistal = 32,
        LeftRingProximal = 33, LeftRingIntermediate = 34, LeftRingDistal = 35,
        LeftLittleProximal = 36, LeftLittleIntermediate = 37, LeftLittleDistal = 38,
        RightThumbProximal = 39, RightThumbIntermediate = 40, RightThumbDistal = 41,
        RightIndexProximal = 42, RightIndexIntermediate = 43, RightIndexDistal = 44,
        RightMiddleProximal = 45, RightMiddleIntermediate = 46, RightMiddleDistal = 47,
        RightRingProximal = 48, RightRingIntermediate = 49, RightRingDistal = 50,
        RightLittleProximal = 51, RightLittleIntermediate = 52, RightLittleDistal = 53,
        UpperChest = 54, LastBone = 55,
    }

    /// <summary>
    /// HumanLimit holds only useDefaultValues in this stub. Unity's also has min, max, center and
    /// axisLength, which a human bone with its own limits would set.
    /// </summary>
    public struct HumanLimit
    {
        public bool useDefaultValues { get; set; }
    }

    public struct HumanBone
    {
        public string boneName { get; set; }
        public string humanName { get; set; }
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
        public float upperArmTwist;
        public float lowerArmTwist;
        public float upperLegTwist;
        public float lowerLegTwist;
        public float armStretch;
        public float legStretch;
        public float feetSpacing;
        public bool hasTranslationDoF;
    }

    public class Motion : Object
    {
    }

    public class RuntimeAnimatorController : Object
    {
    }

    public class Avatar : Object
    {
        internal Avatar() { }

        public bool isHuman { get; internal set; }
        public bool isValid { get; internal set; }
        public HumanDescription humanDescription { get; internal set; }

        /// The transform name mapped to a human bone (by its HumanTrait.BoneName display name), or null.
        internal string BoneNameOf(int humanBone)
        {
            if (!isHuman || humanBone < 0 || humanBone >= HumanTrait.BoneCount) return null;
            var humanName = HumanTrait.BoneName[humanBone];
            var human = humanDescription.human;
            if (human == null) return null;
            foreach (var bone in human)
                if (bone.humanName == humanName && !string.IsNullOrEmpty(bone.boneName)) return bone.boneName;
            return null;
        }

        /// The transform named name in root's hierarchy: root itself first, then depth first in child order.
        internal static Transform FindInHierarchy(Transform root, string name)
        {
            if (root == null || name == null) return null;
            if (root.name == name) return root;
            for (var i = 0; i < root.childCount; i++)
            {
                var found = FindInHierarchy(root.GetChild(i), name);
                if (found != null) return found;
            }
            return null;
        }
    }

    public static class AvatarBuilder
    {
        /// Keeps the description; the avatar is human when at least one human bone has a known humanName
        /// and a boneName found in go's hierarchy. No retargeting data is computed.
        public static Avatar BuildHumanAvatar(GameObject go, HumanDescription humanDescription)
        {
            if (go == null) throw new ArgumentNullException(nameof(go));
            var description = humanDescription;
            description.human = (HumanBone[])humanDescription.human?.Clone();
            description.skeleton = (SkeletonBone[])humanDescription.skeleton?.Clone();
            var human = false;
            var boneNames = HumanTrait.BoneName;
            if (description.human != null)
            {
                foreach (var bone in description.human)
                {
                    // In this stub, one mapped bone found in the hierarchy makes the avatar both
                    // human and valid. Unity instead needs every required bone mapped before the
                    // avatar is valid: hips, spine, head, upper and lower legs, feet, upper and
                    // lower arms, and hands. Unity also builds retargeting data from the skeleton
                    // poses.
                    if (Array.IndexOf(boneNames, bone.humanName) >= 0 &&
                        Avatar.FindInHierarchy(go.transform, bone.boneName) != null)
                    {
                        human = true;
                        break;
                    }
                }
            }
            return new Avatar { humanDescription = description, isHuman = human, isValid = human };
        }
    }

    public class Animator : Behaviour
    {
        public Avatar avatar { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool isHuman => avatar != null && avatar.isHuman;

        /// The transform mapped to humanBoneId by the avatar, searched by name in this Animator's hierarchy;
        /// null without a human avatar or when the bone is not mapped.
        public Transform GetBoneTransform(HumanBodyBones humanBoneId)
        {
            if (humanBoneId < 0 || humanBoneId >= HumanBodyBones.LastBone)
                throw new IndexOutOfRangeException("humanBoneId must be between 0 and " + HumanBodyBones.LastBone);
            if (!isHuman) return null;
            var boneName = avatar.BoneNameOf((int)humanBoneId);
            return boneName == null ? null : Avatar.FindInHierarchy(transform, boneName);
        }
    }
}
