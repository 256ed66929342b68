// Plain stand-in for the game engine's scripting API (not the engine): HumanTrait (the engine's bone and
// muscle names and the bone/muscle relation), HumanPose and HumanPoseHandler. HumanPoseHandler is NOT the
// engine's muscle solver: each muscle is just the signed angle of its bone's local rotation, relative to
// the avatar's rest (skeleton) rotation, about one axis (dof 0 = x, 1 = y, 2 = z), divided by 180 degrees
// and clamped to [-1, 1]. bodyPosition/bodyRotation are the hips' pose in the root's space, unscaled.
using System;

namespace UnityEngine
{
    public static class HumanTrait
    {
        private static readonly string[] s_MuscleNames;
        private static readonly string[] s_BoneNames;
        private static readonly int[,] s_BoneMuscles; // [bone, dof] -> muscle or -1
        private static readonly int[] s_MuscleBone;   // muscle -> bone

        static HumanTrait()
        {
            var body = new[]
            {
                "Spine Front-Back", "Spine Left-Right", "Spine Twist Left-Right",
                "Chest Front-Back", "Chest Left-Right", "Chest Twist Left-Right",
                "UpperChest Front-Back", "UpperChest Left-Right", "UpperChest Twist Left-Right",
                "Neck Nod Down-Up", "Neck Tilt Left-Right", "Neck Turn Left-Right",
                "Head Nod Down-Up", "Head Tilt Left-Right", "Head Turn Left-Right",
                "Left Eye Down-Up", "Left Eye In-Out", "Right Eye Down-Up", "Right Eye In-Out",
                "Jaw Close", "Jaw Left-Right",
                "Left Upper Leg Front-Back", "Left Upper Leg In-Out", "Left Upper Leg Twist In-Out",
                "Left Lower Leg Stretch", "Left Lower Leg Twist In-Out",
                "Left Foot Up-Down", "Left Foot Twist In-Out", "Left Toes Up-Down",
                "Right Upper Leg Front-Back", "Right Upper Leg In-Out", "Right Upper Leg Twist In-Out",
                "Right Lower Leg Stretch", "Right Lower Leg Twist In-Out",
                "Right Foot Up-Down", "Right Foot Twist In-Out", "Right Toes Up-Down",
                "Left Shoulder Down-Up", "Left Shoulder Front-Back",
                "Left Arm Down-Up", "Left Arm Front-Back", "Left Arm Twist In-Out",
                "Left Forearm Stretch", "Left Forearm Twist In-Out", "Left Hand Down-Up", "Left Hand In-Out",
                "Right Shoulder Down-Up", "Right Shoulder Front-Back",
                "Right Arm Down-Up", "Right Arm Front-Back", "Right Arm Twist In-Out",
                "Right Forearm Stretch", "Right Forearm Twist In-Out", "Right Hand Down-Up", "Right Hand In-Out",
            };
            // Muscles of the body bones by dof (x, y, z); -1 where the bone has no muscle on that axis.
            int[][] bodyDofs =
            {
                new[] { -1, -1, -1 }, new[] { 23, 22, 21 }, new[] { 31, 30, 29 }, new[] { 25, -1, 24 },
                new[] { 33, -1, 32 }, new[] { -1, 27, 26 }, new[] { -1, 35, 34 }, new[] { 2, 1, 0 },
                new[] { 5, 4, 3 }, new[] { 11, 10, 9 }, new[] { 14, 13, 12 }, new[] { -1, 38, 37 },
                new[] { -1, 47, 46 }, new[] { 41, 40, 39 }, new[] { 50, 49, 48 }, new[] { 43, -1, 42 },
                new[] { 52, -1, 51 }, new[] { -1, 45, 44 }, new[] { -1, 54, 53 }, new[] { -1, -1, 28 },
                new[] { -1, -1, 36 }, new[] { -1, 16, 15 }, new[] { -1, 18, 17 }, new[] { -1, 20, 19 },
            };
            string[] sides = { "Left", "Right" };
            string[] fingers = { "Thumb", "Index", "Middle", "Ring", "Little" };
            string[] phalanges = { "Proximal", "Intermediate", "Distal" };

            s_MuscleNames = new string[95];
            s_BoneNames = new string[55];
            s_BoneMuscles = new int[55, 3];
            for (var b = 0; b < 55; b++)
                for (var d = 0; d < 3; d++)
                    s_BoneMuscles[b, d] = -1;

            Array.Copy(body, s_MuscleNames, body.Length);
            for (var b = 0; b < 24; b++)
            {
                s_BoneNames[b] = ((HumanBodyBones)b).ToString();
                for (var d = 0; d < 3; d++) s_BoneMuscles[b, d] = bodyDofs[b][d];
            }
            s_BoneNames[54] = "UpperChest";
            s_BoneMuscles[54, 0] = 8; s_BoneMuscles[54, 1] = 7; s_BoneMuscles[54, 2] = 6;

            // Fingers: each finger has "1 Stretched", "Spread", "2 Stretched", "3 Stretched";
            // the proximal bone carries Spread (y) and 1 Stretched (z), the others one stretch (z).
            for (var s = 0; s < 2; s++)
            {
                for (var f = 0; f < 5; f++)
                {
                    var m = 55 + s * 20 + f * 4;
                    var prefix = sides[s] + " " + fingers[f] + " ";
                    s_MuscleNames[m] = prefix + "1 Stretched";
                    s_MuscleNames[m + 1] = prefix + "Spread";
                    s_MuscleNames[m + 2] = prefix + "2 Stretched";
                    s_MuscleNames[m + 3] = prefix + "3 Stretched";
                    var b = 24 + s * 15 + f * 3;
                    for (var p = 0; p < 3; p++) s_BoneNames[b + p] = prefix + phalanges[p];
                    s_BoneMuscles[b, 1] = m + 1;
                    s_BoneMuscles[b, 2] = m;
                    s_BoneMuscles[b + 1, 2] = m + 2;
                    s_BoneMuscles[b + 2, 2] = m + 3;
                }
            }

            s_MuscleBone = new int[95];
            for (var b = 0; b < 55; b++)
                for (var d = 0; d < 3; d++)
                    if (s_BoneMuscles[b, d] >= 0) s_MuscleBone[s_BoneMuscles[b, d]] = b;
        }

        public static int MuscleCount => 95;
        public static int BoneCount => 55;
        public static string[] MuscleName => (string[])s_MuscleNames.Clone();
        public static string[] BoneName => (string[])s_BoneNames.Clone();

        /// The muscle moving bone i about axis dofIndex (0 = x, 1 = y, 2 = z), or -1.
        public static int MuscleFromBone(int i, int dofIndex)
        {
            if (i < 0 || i >= BoneCount || dofIndex < 0 || dofIndex > 2) return -1;
            return s_BoneMuscles[i, dofIndex];
        }

        /// The bone that muscle i moves, or -1.
        public static int BoneFromMuscle(int i) => i >= 0 && i < MuscleCount ? s_MuscleBone[i] : -1;
    }

    public struct HumanPose
    {
        public Vector3 bodyPosition;
        public Quaternion bodyRotation;
        public float[] muscles;
    }

    /// <summary>
    /// This stub only reads poses. Unity's class also writes them, through SetHumanPose.
    /// </summary>
    public class HumanPoseHandler
    {
        /// <summary>
        /// Here every muscle is divided by this one fixed range. Unity maps each muscle between
        /// that muscle's own limits from the avatar, so the stub's values differ from Unity's for
        /// the same bone rotation.
        /// </summary>
        private const float MuscleRange = 180f;

        private readonly Transform m_Root;
        private readonly Transform[] m_Bones = new Transform[HumanTrait.BoneCount];
        private readonly Quaternion[] m_Rest = new Quaternion[HumanTrait.BoneCount];

        public HumanPoseHandler(Avatar avatar, Transform root)
        {
            if (avatar == null) throw new ArgumentNullException(nameof(avatar));
            if (root == null) throw new ArgumentNullException(nameof(root));
            if (!avatar.isHuman) throw new ArgumentException("HumanPoseHandler avatar is not human", nameof(avatar));
            m_Root = root;
            var skeleton = avatar.humanDescription.skeleton;
            for (var b = 0; b < HumanTrait.BoneCount; b++)
            {
                m_Rest[b] = Quaternion.identity;
                var boneName = avatar.BoneNameOf(b);
                if (boneName == null) continue;
                m_Bones[b] = Avatar.FindInHierarchy(root, boneName);
                if (skeleton == null) continue;
                foreach (var bone in skeleton)
                {
                    if (bone.name != boneName) continue;
                    m_Rest[b] = bone.rotation;
                    break;
                }
            }
        }

        /// Reads the pose from the bones' current transforms (see the header comment for the simple rule).
        public void GetHumanPose(ref HumanPose humanPose)
        {
            var hips = m_Bones[(int)HumanBodyBones.Hips];
            if (hips != null)
            {
                // For bodyPosition, Unity gives the body's center of mass scaled by the avatar's
                // human scale. This stub gives the hips position itself.
                humanPose.bodyPosition = m_Root.worldToLocalMatrix.MultiplyPoint3x4(hips.position);
                humanPose.bodyRotation = Quaternion.Inverse(m_Root.rotation) * hips.rotation;
            }
            else
            {
                humanPose.bodyPosition = Vector3.zero;
                humanPose.bodyRotation = Quaternion.identity;
            }

            var muscles = new float[HumanTrait.MuscleCount];
            for (var m = 0; m < muscles.Length; m++)
            {
                var b = HumanTrait.BoneFromMuscle(m);
                var bone = b >= 0 ? m_Bones[b] : null;
                if (bone == null) continue;
                var dof = 0;
                while (dof < 2 && HumanTrait.MuscleFromBone(b, dof) != m) dof++;
                var q = Quaternion.Inverse(m_Rest[b]) * bone.localRotation;
                if (q.w < 0) { q.x = -q.x; q.y = -q.y; q.z = -q.z; q.w = -q.w; }
                // Signed twist angle of q about the dof's axis, in -180..180 degrees.
                var axisPart = dof == 0 ? q.x : dof == 1 ? q.y : q.z;
                var angle = 2f * Mathf.Atan2(axisPart, q.w) * Mathf.Rad2Deg;
                muscles[m] = Mathf.Clamp(angle / MuscleRange, -1f, 1f);
            }
            humanPose.muscles = muscles;
        }
    }
}
