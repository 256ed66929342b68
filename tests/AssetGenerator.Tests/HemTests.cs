/*
 * Writes HEM motion files byte by byte and checks how DecodeHEM and HumanoidHelper turn them into
 * Unity animation clips. WriteHem writes Clip descriptions in the layout the decoder reads, and
 * WriteWalkAndWave builds the two-clip file that several tests share. Tests that need a humanoid
 * load a VRM model built in memory through GameObjectGenerator. They read curves back with the
 * Curve helper and compare them with values traced from the keys and the hips' rest height of 1.
 * The checks cover clip order and length, muscle and root curves, generic and blend-shape tracks,
 * per-frame sampling, and restoring the pose on Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ALVERIX.SolvaZo.AssetGenerator;
using UnityEditor;
using UnityEngine;
using Xunit;

namespace AssetGenerator.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection never run in parallel with each other; these tests share
    /// the collection named for engine statics.
    /// </summary>
    [Collection("engine statics")]
    public class HemTests
    {
        /// <summary>A HEM clip as GetClipInfo reads it; null generic sections are left out.</summary>
        private sealed class Clip
        {
            public string Name;
            /// <summary>
            /// Each bone entry is written as its HumanBodyBones number, then its position keys,
            /// then its rotation keys; either key list may be empty.
            /// </summary>
            public List<(HumanBodyBones bone, (float t, Vector3 v)[] positions, (float t, Quaternion q)[] rotations)> Bones = new();
            /// <summary>
            /// Defaults to empty so that a clip without shapes still writes a shape count of zero.
            /// </summary>
            public (string name, (float t, float w)[] keys)[] Shapes = Array.Empty<(string, (float, float)[])>();
            /// <summary>
            /// When Positions is null, WriteHem ends the clip after the shape section and ignores
            /// Rotations and Scales; when Positions is set, both of those must be set too.
            /// </summary>
            public (string path, (float t, Vector3 v)[] keys)[] Positions;
            public (string path, (float t, Quaternion q)[] keys)[] Rotations;
            public (string path, (float t, Vector3 v)[] keys)[] Scales;
        }

        /// <summary>
        /// Writes the clips to a new motion.hem and returns its path. The layout is a
        /// zero-terminated UTF-8 HEM, the int 1 and the clip count. Each clip then gives its name,
        /// bone tracks, shape tracks and, unless Positions is null, its generic position, rotation
        /// and scale tracks. Every track is a name or path, then a key count, then (time, value)
        /// pairs.
        /// </summary>
        private static string WriteHem(params Clip[] clips)
        {
            var path = Path.Combine(TestFiles.NewFolder(), "motion.hem");
            using var writer = new BinaryWriter(File.Create(path));
            // Strings end with a zero byte instead of carrying a length prefix.
            void Text(string s) { writer.Write(Encoding.UTF8.GetBytes(s)); writer.Write((byte)0); }
            void Vector3Keys((float t, Vector3 v)[] keys)
            {
                // Each key list starts with its count as a 32-bit int.
                writer.Write(keys.Length);
                foreach (var (t, v) in keys) { writer.Write(t); writer.WriteVector3(v); }
            }
            void QuaternionKeys((float t, Quaternion q)[] keys)
            {
                writer.Write(keys.Length);
                foreach (var (t, q) in keys) { writer.Write(t); writer.WriteQuaternion(q); }
            }
            Text("HEM");
            writer.Write(1);
            writer.Write(clips.Length);
            foreach (var clip in clips)
            {
                Text(clip.Name);
                writer.Write(clip.Bones.Count);
                foreach (var (bone, positions, rotations) in clip.Bones)
                {
                    writer.Write((int)bone);
                    Vector3Keys(positions);
                    QuaternionKeys(rotations);
                }
                writer.Write(clip.Shapes.Length);
                foreach (var (name, keys) in clip.Shapes)
                {
                    Text(name);
                    writer.Write(keys.Length);
                    // Shape weights are written as given; the decoder scales them to 0..100, as
                    // BlendShapeTracksReachTheRenderer checks.
                    foreach (var (t, w) in keys) { writer.Write(t); writer.Write(w); }
                }
                // A clip with null Positions ends here, without any of the three generic sections.
                if (clip.Positions == null) continue;
                writer.Write(clip.Positions.Length);
                foreach (var (p, keys) in clip.Positions) { Text(p); Vector3Keys(keys); }
                writer.Write(clip.Rotations.Length);
                foreach (var (p, keys) in clip.Rotations) { Text(p); QuaternionKeys(keys); }
                writer.Write(clip.Scales.Length);
                foreach (var (p, keys) in clip.Scales) { Text(p); Vector3Keys(keys); }
            }
            return path;
        }

        /// <summary>Walk: hips and a leg keyed, one generic scale track. Wave: no generic sections.</summary>
        private static string WriteWalkAndWave()
        {
            // The Spine position goes from y 0.2 to 0.25 over one second, and the Head scale goes
            // from 1 to 2 by half a second. Rotations is empty but not null, so a zero count is
            // written for it.
            var walk = new Clip
            {
                Name = "Walk",
                Positions = new[] { ("Root/Hips/Spine", new[] { (0f, new Vector3(0, 0.2f, 0)), (1f, new Vector3(0, 0.25f, 0)) }) },
                Rotations = Array.Empty<(string, (float, Quaternion)[])>(),
                Scales = new[] { ("Root/Hips/Spine/Head", new[] { (0f, Vector3.one), (0.5f, new Vector3(2, 2, 2)) }) },
            };
            // The hips move from zero to y 0.5 over one second; on the model this becomes RootT.y
            // going from 1 to 1.5.
            walk.Bones.Add((HumanBodyBones.Hips,
                new[] { (0f, Vector3.zero), (1f, new Vector3(0, 0.5f, 0)) },
                new[] { (0f, Quaternion.identity) }));
            // The leg has no position keys and turns 90 degrees about x by one second.
            walk.Bones.Add((HumanBodyBones.LeftUpperLeg,
                Array.Empty<(float, Vector3)>(),
                new[] { (0f, Quaternion.identity), (1f, Quaternion.Euler(90, 0, 0)) }));
            // Wave sets no Positions, so it is written without generic sections, and it is the
            // last clip in the file.
            var wave = new Clip { Name = "Wave" };
            // The spine rolls 45 degrees about z by half a second.
            wave.Bones.Add((HumanBodyBones.Spine,
                Array.Empty<(float, Vector3)>(),
                new[] { (0f, Quaternion.identity), (0.5f, Quaternion.Euler(0, 0, 45)) }));
            return WriteHem(walk, wave);
        }

        /// <summary>
        /// Each call writes a fresh model file and generates a new model from it, so tests never
        /// share a GameObject or its pose.
        /// </summary>
        private static async Task<GameObject> LoadModel()
        {
            var path = Path.Combine(TestFiles.NewFolder(), "model.glb");
            File.WriteAllBytes(path, VrmModel.Build());
            return await GameObjectGenerator.GenerateAsync(path);
        }

        /// <summary>
        /// Single throws unless exactly one binding matches the path and property, so a missing or
        /// duplicated curve fails the test.
        /// </summary>
        private static AnimationCurve Curve(AnimationClip clip, string path, string property) =>
            AnimationUtility.GetEditorCurve(clip, AnimationUtility.GetCurveBindings(clip)
                .Single(b => b.path == path && b.propertyName == property));

        [Fact]
        public async Task CreateAnimator_PlaysTheFileOnAVrmModel()
        {
            var model = await LoadModel();
            var decoder = new DecodeHEM(model);
            // Afterwards the model has an Animator, which the decoder exposes as SrcAnimator and
            // which is driven by an AnimatorController.
            decoder.CreateAnimator(model, WriteWalkAndWave());

            var animator = model.GetComponent<Animator>();
            Assert.Same(animator, decoder.SrcAnimator);
            Assert.Equal(new[] { "Walk", "Wave" }, decoder.Clips.Select(c => c.name));
            // Each length is the clip's last key time: 1 s for Walk's hips and leg, 0.5 s for
            // Wave's spine.
            Assert.Equal(new[] { 1f, 0.5f }, decoder.Clips.Select(c => c.length));

            // On the human avatar each clip comes back as muscle and root curves.
            var walk = decoder.Clips[0];
            var bindings = AnimationUtility.GetCurveBindings(walk);
            // Each muscle gets a curve, plus seven root curves: three for RootT and four for
            // RootQ.
            Assert.Equal(HumanTrait.MuscleCount + 7, bindings.Length);
            Assert.All(bindings, b => Assert.Equal(typeof(Animator), b.type));
            // The hips key y of 0.5 plus the rest height of 1 gives 1.5 at one second, and the
            // zero key gives 1 at time 0.
            Assert.Equal(1.5f, Curve(walk, "", "RootT.y").Evaluate(1), 3);
            Assert.Equal(1f, Curve(walk, "", "RootT.y").Evaluate(0), 3);
            // This is the first muscle of the left upper leg. The identity key reads as 0 and the
            // 90 degree turn as a magnitude of 0.5; Abs keeps the check independent of the
            // muscle's sign.
            var leg = HumanTrait.MuscleName[HumanTrait.MuscleFromBone((int)HumanBodyBones.LeftUpperLeg, 0)];
            Assert.Equal(0f, Curve(walk, "", leg).Evaluate(0), 3);
            Assert.Equal(0.5f, Math.Abs(Curve(walk, "", leg).Evaluate(1)), 2);
            // This is the third spine muscle, which the 45 degree turn about z moves to a
            // magnitude of 0.25 at 0.5 s.
            var spine = HumanTrait.MuscleName[HumanTrait.MuscleFromBone((int)HumanBodyBones.Spine, 2)];
            Assert.Equal(0.25f, Math.Abs(Curve(decoder.Clips[1], "", spine).Evaluate(0.5f)), 2);

            // The controller plays the clips in file order, each passing to the next.
            var controller = Assert.IsType<UnityEditor.Animations.AnimatorController>(animator.runtimeAnimatorController);
            var states = controller.layers[0].stateMachine.states.Select(s => s.state).ToArray();
            Assert.Equal(new[] { "Walk", "Wave" }, states.Select(s => s.name));
            Assert.Same(decoder.Clips[0], states[0].motion);
            // Walk has exactly one transition, and it leads to Wave; Wave, the last state, has
            // none.
            Assert.Same(states[1], Assert.Single(states[0].transitions).destinationState);
            Assert.Empty(states[1].transitions);
        }

        [Fact]
        public void GetAnimationClips_ReadsAFileAlone()
        {
            var clips = DecodeHEM.GetAnimationClips(WriteWalkAndWave());

            // Without an Animator the bone tracks bind to nothing; the generic tracks stay.
            Assert.Equal(new[] { "Walk", "Wave" }, clips.Select(c => c.name));
            var walk = clips[0];
            // Only the Spine position and Head scale tracks remain, three components each; the
            // empty Rotations section adds nothing.
            Assert.Equal(new[] { "m_LocalPosition.x", "m_LocalPosition.y", "m_LocalPosition.z", "m_LocalScale.x", "m_LocalScale.y", "m_LocalScale.z" },
                AnimationUtility.GetCurveBindings(walk).Select(b => b.propertyName));
            // Halfway between the keys y 0.2 and 0.25 gives 0.225.
            Assert.Equal(0.225f, Curve(walk, "Root/Hips/Spine", "m_LocalPosition.y").Evaluate(0.5f), 4);
            // At 0.5 s the scale curve sits on its second key, 2.
            Assert.Equal(2f, Curve(walk, "Root/Hips/Spine/Head", "m_LocalScale.z").Evaluate(0.5f));
            // The last clip of an older file ends before its generic sections.
            Assert.Empty(AnimationUtility.GetCurveBindings(clips[1]));
        }

        [Fact]
        public void GetAnimationClips_GivesNoneWithoutTheMagic()
        {
            var path = Path.Combine(TestFiles.NewFolder(), "other.hem");
            File.WriteAllText(path, "not a motion file");

            // A file without the HEM magic gives an empty list rather than an exception.
            Assert.Empty(DecodeHEM.GetAnimationClips(path));
        }

        [Fact]
        public async Task GenericKeyBeatsHumanoidKeyAtTheSameTime()
        {
            var model = await LoadModel();
            // A generic hips position key at time 0 meets humanoid hips keys at times 0 and 1, so
            // the two kinds collide at time 0.
            var clip = new Clip
            {
                Name = "Both",
                Positions = new[] { ("Root/Hips", new[] { (0f, new Vector3(0, 3, 0)) }) },
                Rotations = Array.Empty<(string, (float, Quaternion)[])>(),
                Scales = Array.Empty<(string, (float, Vector3)[])>(),
            };
            clip.Bones.Add((HumanBodyBones.Hips,
                new[] { (0f, Vector3.zero), (1f, Vector3.zero) }, Array.Empty<(float, Quaternion)>()));

            var decoded = DecodeHEM.GetAnimationClips(WriteHem(clip), model.GetComponent<Animator>()).Single();

            // The hips keep the file's generic key at 0 and gain the humanoid key at 1, which is
            // offset by the bone's rest position.
            var rootY = Curve(decoded, "", "RootT.y");
            // At time 0 the generic y of 3 wins over the humanoid 0 + 1; at time 1 only the
            // humanoid key is left, and 0 + 1 = 1.
            Assert.Equal(3f, rootY.Evaluate(0), 3);
            Assert.Equal(1f, rootY.Evaluate(1), 3);
        }

        [Fact]
        public async Task BlendShapeTracksReachTheRenderer()
        {
            var model = await LoadModel();
            var mesh = model.GetComponentInChildren<SkinnedMeshRenderer>().sharedMesh;
            // Adds a Smile frame with all-zero deltas at weight 100, so the mesh has the shape
            // without any vertex moving.
            mesh.AddBlendShapeFrame("Smile", 100, new Vector3[mesh.vertexCount], null, null);
            // Smile goes from 0 to 0.5 over one second; Wink has no matching shape on any mesh.
            var clip = new Clip { Name = "Face", Shapes = new[] { ("Smile", new[] { (0f, 0f), (1f, 0.5f) }), ("Wink", new[] { (0f, 1f) }) } };

            var decoded = DecodeHEM.GetAnimationClips(WriteHem(clip), model.GetComponent<Animator>()).Single();

            // Weights, scaled to 0..100, are bound on the renderer whose mesh has the shape; no
            // mesh has "Wink".
            var shape = AnimationUtility.GetCurveBindings(decoded).Single(b => b.type == typeof(SkinnedMeshRenderer));
            Assert.Equal(("Root/Body", "blendShape.Smile"), (shape.path, shape.propertyName));
            // At 0.5 s the weight is 0.25, which scales to 25.
            Assert.Equal(25f, AnimationUtility.GetEditorCurve(decoded, shape).Evaluate(0.5f), 3);
        }

        [Fact]
        public async Task HumanoidConversionSamplesEveryFrame()
        {
            var model = await LoadModel();
            var source = new AnimationClip { name = "Short", frameRate = 30 };
            // The hips y goes from 1 to 2 in 0.101 s, just past three frames at 30 frames per
            // second.
            source.SetCurve("Root/Hips", typeof(Transform), "m_LocalPosition.y", new AnimationCurve(new Keyframe(0, 1), new Keyframe(0.101f, 2)));
            // A 90 degree turn about x, keyed one component at a time.
            source.SetCurve("Root/Hips/LeftUpperLeg", typeof(Transform), "m_LocalRotation.x", new AnimationCurve(new Keyframe(0, 0.7071068f)));
            // With x and w at 0.7071068 and y and z left unkeyed, these form the unit quaternion
            // for 90 degrees about x.
            source.SetCurve("Root/Hips/LeftUpperLeg", typeof(Transform), "m_LocalRotation.w", new AnimationCurve(new Keyframe(0, 0.7071068f)));

            var converted = HumanoidHelper.Convert(model, source);

            // ceil(0.101 s × 30) = 4 frames after the first, so five keys from 0 to 4/30 s.
            var rootY = Curve(converted, "", "RootT.y");
            Assert.Equal(5, rootY.length);
            Assert.Equal(4 / 30f, rootY.keys.Last().time, 5);
            Assert.Equal(30, converted.frameRate);
            var leg = HumanTrait.MuscleName[HumanTrait.MuscleFromBone((int)HumanBodyBones.LeftUpperLeg, 0)];
            // The 90 degree turn reads as 0.5 on the first leg muscle, as in the HEM test.
            Assert.Equal(0.5f, Math.Abs(Curve(converted, "", leg).Evaluate(0)), 4);
            // The model itself is not moved by the sampling.
            Assert.Equal(1f, model.transform.Find("Root/Hips").localPosition.y);
        }

        [Fact]
        public async Task Dispose_GivesBackThePoseAndDestroysTheController()
        {
            var model = await LoadModel();
            var decoder = new DecodeHEM(model);
            decoder.CreateAnimator(model, WriteWalkAndWave());
            var controller = model.GetComponent<Animator>().runtimeAnimatorController;
            var hips = model.transform.Find("Root/Hips");
            // The pose and Head scale are changed after the animator is set up, so Dispose has
            // something to restore.
            hips.localPosition = new Vector3(5, 5, 5);
            hips.localRotation = Quaternion.Euler(0, 90, 0);
            model.transform.Find("Root/Hips/Spine/Head").localScale = Vector3.zero;

            decoder.Dispose();

            // A destroyed UnityEngine.Object compares equal to null, so this checks that the
            // controller was destroyed.
            Assert.True(controller == null);
            // The hips return to the rest position (0, 1, 0) and the identity rotation, and the
            // Head scale returns to one.
            Assert.Equal(new Vector3(0, 1, 0), hips.localPosition);
            Assert.Equal(Quaternion.identity, hips.localRotation);
            Assert.Equal(Vector3.one, model.transform.Find("Root/Hips/Spine/Head").localScale);
        }
    }
}
