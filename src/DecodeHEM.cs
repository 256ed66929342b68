/*
 * Reads a binary HEM animation file into AnimationClips and plays them through an Animator under a
 * given object, then restores that object's pose. The constructor snapshots the local position,
 * rotation and scale of every active Transform under the root. CreateAnimator finds or adds an
 * Animator, parses the clips and chains them in a new AnimatorController. Dispose destroys that
 * controller and writes the snapshot back. Parsing runs GetAnimationClips, then GetClipInfo for
 * each clip to read raw key tables, then GetClip to turn them into curves. GetClip folds humanoid
 * bone keys into the generic position and rotation tracks by bone path before writing Transform
 * curves, may convert the clip to humanoid, and binds blend shape curves last.
 */
using System.Collections.Generic;
using System.IO;
using UnityEditor.Animations;
using UnityEngine;

namespace ALVERIX.SolvaZo.AssetGenerator
{
    public class DecodeHEM : System.IDisposable
    {
        /// <summary>
        /// Local pose of one Transform, captured by the constructor and restored by Dispose.
        /// </summary>
        private struct TransformValue
        {
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Scale;
        }
        
        public const string FILE_PATH = "E:\\WorkSpaceSSD\\SolvaZo\\Assets\\sample_heo\\HumanoidDefault.hem";

        //Check HEM Type
        public const string HEAD_FLAG = "HEM";

        // Created animator by HEM
        private Animator _createdAnim;
        // Create Animator Controller
        private AnimatorController _animCtrl;
        
        /// <summary>
        /// Object whose hierarchy was snapshotted; Dispose restores the poses only while this
        /// object still exists.
        /// </summary>
        private readonly GameObject _root;

        // 以下固定
        private const string BLEND_SHAPE_TYPE = "blendShape.";
        /// <summary>
        /// Transform property names used in curve bindings. The SetDefault methods append a
        /// component suffix, so position keys bind to m_LocalPosition.x, .y and .z.
        /// </summary>
        private const string POSITION_TYPE = "m_LocalPosition";
        private const string ROTATE_TYPE = "m_LocalRotation";
        private const string SCALE_TYPE = "m_LocalScale";

        /// <summary>
        /// Every call to CreateAnimator appends its clips here, so calling it twice keeps both
        /// sets.
        /// </summary>
        private readonly List<AnimationClip> _clips = new List<AnimationClip>();
        /// <summary>
        /// Filled once in the constructor. Dispose looks each Transform up here, so the same
        /// Transforms must be under the root as at construction, or the lookup throws
        /// KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<Transform, TransformValue> _transformValues = new Dictionary<Transform, TransformValue>();

        public List<AnimationClip> Clips => _clips;
        public Animator SrcAnimator => _createdAnim;

        public DecodeHEM(GameObject go)
        {
            _root = go;
            // GetComponentsInChildren includes the root itself but skips inactive objects by
            // default, so inactive Transforms are not snapshotted.
            foreach (var eachTransform in go.GetComponentsInChildren<Transform>())
            {
                _transformValues.Add(
                    eachTransform,
                    new TransformValue()
                    {
                        Position = eachTransform.localPosition,
                        Rotation = eachTransform.localRotation,
                        Scale = eachTransform.localScale,
                    });
            }
        }

        /// <summary>
        /// // HEM parse and Create animator
        /// </summary>
        /// <param name="go"> target Scene Gameobject</param>
        /// <param name="filePath"> hem file path </param>
        public void CreateAnimator(GameObject go, string filePath)
        {
            // An existing Animator on the object or any active descendant is reused. Otherwise one
            // is added to the first child, which requires the object to have at least one child.
            _createdAnim = go.GetComponentInChildren<Animator>();
            if (!_createdAnim)
            {
                _createdAnim = go.transform.GetChild(0).gameObject.AddComponent<Animator>();
            }

            // Passing the Animator lets the parser resolve humanoid bones and blend shape
            // renderers; the parsed clips are both stored and turned into states.
            var clips = GetAnimationClips(filePath, _createdAnim);
            _clips.AddRange(clips);

            _animCtrl = new AnimatorController { name = "Play Controller" };
            _animCtrl.AddLayer("BaseLayer");
            var layer = _animCtrl.layers[0];
            // Each clip after the first gets a transition from the previous state. Clips A, B and
            // C give A to B and B to C, and C has no outgoing transition.
            AnimatorState lastState = default;
            foreach (var clip in clips)
            {
                var state = layer.stateMachine.AddState(clip.name);
                state.motion = clip;
                if (lastState != default)
                {
                    lastState.AddTransition(state);
                }
                lastState = state;
            }
            // The controller exists only in memory; Dispose destroys it.
            _createdAnim.runtimeAnimatorController = _animCtrl;
        }

        /// <summary>
        /// Read HEM , get animationClip until EOF
        /// </summary>
        /// <param name="path"> hem file path</param>
        /// <param name="anim">  </param>
        /// <returns></returns>
        public static List<AnimationClip> GetAnimationClips(string path, Animator anim = default)
        {
            // Disposing the reader also closes the FileStream it wraps.
            using var reader = new BinaryReader(new FileStream(path, FileMode.Open, FileAccess.Read));
            var animClips = new List<AnimationClip>();
            // A file whose leading string is not HEM yields an empty list rather than an
            // exception.
            if (reader.ReadNullTerminatedString() == HEAD_FLAG)
            {
                // This integer is read only to move past it; the clip count follows it.
                reader.ReadInt32();
                var clipCount = reader.ReadInt32();
                for (var i = 0; i < clipCount; i++)
                {
                    // Clips are stored back to back, so each GetClipInfo must consume exactly one
                    // clip's bytes, or every later clip is read from the wrong offset.
                    animClips.Add(GetClip(GetClipInfo(reader), anim));
                }
            }
            return animClips;
        }

        /// <summary>
        /// read HEMD file info
        /// </summary>
        /// <param name="reader"> file byte reader </param>
        /// <returns> file info data</returns>
        static HEMFieldInfo GetClipInfo(BinaryReader reader)
        {
            // Section order within a clip is fixed: name, humanoid bone keys, blend shape keys,
            // then generic position, rotation and scale tracks.
            var info = new HEMFieldInfo
            {
                Name = reader.ReadNullTerminatedString(),
            };

            #region ReadHumaoidBodyBone
            {
                var bodyCount = reader.ReadInt32();
                for (var j = 0; j < bodyCount; j++)
                {
                    // The bone id is cast from the raw integer without a range check; bones the
                    // Animator cannot map are skipped later in SetBindValue.
                    var bodyData = new HumaoidBodyBoneData
                    {
                        BodyBones = (HumanBodyBones)reader.ReadInt32()
                    };
                    {
                        var posCount = reader.ReadInt32();
                        for (var i = 0; i < posCount; i++)
                        {
                            var localTime = reader.ReadSingle();
                            var value = reader.ReadVector3();
                            // Keys are stored in a dictionary by time, so two keys with the same
                            // time in one track make Add throw ArgumentException.
                            bodyData.Positions.Add(localTime, value);
                        }
                    }
                    {
                        var rotCount = reader.ReadInt32();
                        for (var i = 0; i < rotCount; i++)
                        {
                            var localTime = reader.ReadSingle();
                            var value = reader.ReadQuaternion();
                            bodyData.Rotations.Add(localTime, value);
                        }
                    }

                    info.Bones.Add(bodyData);
                }
            }
            #endregion

            #region ReadHumanoidBlendShape
            {
                var shapeCount = reader.ReadInt32();
                for (var i = 0; i < shapeCount; i++)
                {
                    var blendShape = new BlendShapeListData();
                    blendShape.Name = reader.ReadNullTerminatedString();
                    
                    var keyCount = reader.ReadInt32();
                    for (var j = 0; j < keyCount; j++)
                    {
                        var time = reader.ReadSingle();
                        // Stored weights are multiplied by 100 to match the 0 to 100 blend shape
                        // weight range, so 0.5 in the file becomes a curve value of 50.
                        var weight = reader.ReadSingle() * 100;
                        blendShape.BlendShapeValues.Add(time, weight);
                    }

                    info.ShapeList.Add(blendShape);
                }
            }
            #endregion

            #region Generic Position Reader
            {
                // Each of the three generic sections is a count followed by that many named
                // tracks; a count of zero leaves that list empty.
                var count = reader.TryReadInt32();
                for (var i = 0; i < count; i++)
                {
                    // Name is used unchanged as the Transform path of the curve binding in
                    // SetDefaultPosition.
                    var data = new GenericVector3Data
                    {
                        Name = reader.ReadNullTerminatedString()
                    };
                    var keyCount = reader.ReadInt32();
                    for (var j = 0; j < keyCount; j++)
                    {
                        var time = reader.ReadSingle();
                        var value = reader.ReadVector3();
                        data.Vector3Data.Add(time, value);
                    }

                    info.PositionData.Add(data);
                }
            }
            #endregion

            #region Generic Rotate Reader
            {
                var count = reader.TryReadInt32();
                for (var i = 0; i < count; i++)
                {
                    var data = new GenericQuaternionData
                    {
                        Name = reader.ReadNullTerminatedString()
                    };
                    var keyCount = reader.ReadInt32();
                    for (var j = 0; j < keyCount; j++)
                    {
                        var time = reader.ReadSingle();
                        var value = reader.ReadQuaternion();
                        data.QuaternionData.Add(time, value);
                    }

                    info.RotationData.Add(data);
                }
            }
            #endregion

            #region Generic Scale Reader
            {
                var count = reader.TryReadInt32();
                for (var i = 0; i < count; i++)
                {
                    var data = new GenericVector3Data
                    {
                        Name = reader.ReadNullTerminatedString()
                    };
                    var keyCount = reader.ReadInt32();
                    for (var j = 0; j < keyCount; j++)
                    {
                        var time = reader.ReadSingle();
                        var value = reader.ReadVector3();
                        data.Vector3Data.Add(time, value);
                    }

                    info.ScaleData.Add(data);
                }
            }
            #endregion

            return info;
        }

        /// <summary>
        /// Retarget and create animationCLip
        /// </summary>
        /// <param name="info">  animation File Info </param>
        /// <param name="anim">  Target Animator for retarget </param>
        /// <returns></returns>
        static AnimationClip GetClip(HEMFieldInfo info, Animator anim)
        {
            // The clip takes the HEM clip name, which CreateAnimator also uses as the state name.
            var baseClip = new AnimationClip
            {
                name = info.Name
            };
            if (anim != default)
            {
                var boneName2Humanbone = new Dictionary<string, HumanBodyBones>();
                // This runs before the SetDefault calls because it adds humanoid bone keys to
                // info.PositionData and info.RotationData, which those calls then write as
                // Transform curves.
                SetBindValue(info, anim, ref boneName2Humanbone);
            }

            // Without an Animator, this call and the one after conversion do nothing, so the clip
            // carries only Transform curves.
            SetBlendShape(info, baseClip, anim);
            SetDefaultPosition(info, baseClip);
            SetDefaultRotate(info, baseClip);
            SetDefaultScale(info, baseClip);

            // Humanoid Retarget
            // Matrix[] -> Position, Rotate
            if (anim != default && anim.avatar != default && anim.avatar.isHuman)
            {
                // Conversion happens only for a humanoid Avatar, and the returned clip replaces
                // baseClip.
                baseClip = HumanoidHelper.Convert(anim.gameObject, baseClip);
            }

            // The humanoid clip holds only muscle and root curves, so the blend shape curves are
            // bound to it again.
            SetBlendShape(info, baseClip, anim);
            return baseClip;
        }

        /// <summary>
        /// Maps each humanoid bone record to the Animator's bone Transform and merges its keys into
        /// the generic tracks under that bone's path relative to the Animator.
        /// </summary>
        private static void SetBindValue(HEMFieldInfo info, Animator anim,
            ref Dictionary<string, HumanBodyBones> boneName2Humanbone)
        {
            foreach (var body in info.Bones)
            {
                var bodyBones = body.BodyBones;
                var boneTransform = anim.GetBoneTransform(bodyBones);
                // Bones the Avatar does not map give null and are skipped, so their keys are
                // dropped.
                if (boneTransform == default) continue;
                var relativePath = GetRelativePath(anim, boneTransform);
                // Two records for the same bone produce the same path and make Add throw.
                boneName2Humanbone.Add(relativePath, bodyBones);
                // Create Transform curves
                var pos = GetVector3Position(relativePath, info.PositionData);
                foreach (var v in body.Positions)
                {
                    // A generic key already present at the same time wins over the humanoid key.
                    if (pos.Vector3Data.ContainsKey(v.Key))
                    {
                        continue;
                    }

                    // The file value is offset by the bone's current local position and then
                    // rotated by its current local rotation. With an identity rotation and local
                    // position (0, 1, 0), a stored (0, 0.1, 0) becomes (0, 1.1, 0). The result
                    // therefore depends on the pose at call time.
                    var value = boneTransform.localRotation * (v.Value + boneTransform.localPosition);
                    pos.Vector3Data.Add(v.Key, value);
                }

                var rot = GetQuaternionData(relativePath, info.RotationData);
                foreach (var v in body.Rotations)
                {
                    if (rot.QuaternionData.ContainsKey(v.Key))
                    {
                        continue;
                    }

                    // The stored rotation is applied after the bone's current local rotation, so
                    // an identity key yields the current local rotation.
                    rot.QuaternionData.Add(v.Key, boneTransform.localRotation * v.Value);
                }
            }
        }

        /// <summary>
        /// BlendShape AnimationSet: each track is bound on every SkinnedMeshRenderer under the
        /// Animator whose mesh has a blend shape of that name; without an Animator none is bound.
        /// </summary>
        static void SetBlendShape(HEMFieldInfo info, AnimationClip clip, Animator anim)
        {
            if (anim == default) return;
            foreach (var shape in info.ShapeList)
            {
                var shapeName = $"{BLEND_SHAPE_TYPE}{shape.Name}";
                // One curve is built per shape and shared by every matching renderer.
                var curve = new AnimationCurve();
                foreach (var shapeData in shape.BlendShapeValues)
                {
                    curve.AddKey(shapeData.Key, shapeData.Value);
                }

                foreach (var renderer in anim.GetComponentsInChildren<SkinnedMeshRenderer>())
                {
                    // GetBlendShapeIndex returns -1 when the mesh has no shape of that name, so
                    // renderers without it get no curve.
                    if (renderer.sharedMesh && renderer.sharedMesh.GetBlendShapeIndex(shape.Name) >= 0)
                    {
                        clip.SetCurve(GetRelativePath(anim, renderer.transform), typeof(SkinnedMeshRenderer), shapeName, curve);
                    }
                }
            }
        }

        /// <summary>
        /// Humanoid Position Rotate Reader
        /// </summary>
        static void SetDefaultPosition(HEMFieldInfo info, AnimationClip clip)
        {
            // Each track becomes three float curves, one per component, bound at the track's Name
            // as a Transform path.
            foreach (var posData in info.PositionData)
            {
                var path = posData.Name;
                var x = new AnimationCurve();
                var y = new AnimationCurve();
                var z = new AnimationCurve();
                foreach (var v in posData.Vector3Data)
                {
                    x.AddKey(v.Key, v.Value.x);
                    y.AddKey(v.Key, v.Value.y);
                    z.AddKey(v.Key, v.Value.z);
                }

                clip.SetCurve(path, typeof(Transform), $"{POSITION_TYPE}.x", x);
                clip.SetCurve(path, typeof(Transform), $"{POSITION_TYPE}.y", y);
                clip.SetCurve(path, typeof(Transform), $"{POSITION_TYPE}.z", z);
            }
        }

        /// <summary>
        /// Quaternions are split into four independent component curves bound to m_LocalRotation.
        /// </summary>
        static void SetDefaultRotate(HEMFieldInfo info, AnimationClip clip)
        {
            foreach (var rotData in info.RotationData)
            {
                var path = rotData.Name;
                var x = new AnimationCurve();
                var y = new AnimationCurve();
                var z = new AnimationCurve();
                var w = new AnimationCurve();
                foreach (var (key, value) in rotData.QuaternionData)
                {
                    x.AddKey(key, value.x);
                    y.AddKey(key, value.y);
                    z.AddKey(key, value.z);
                    w.AddKey(key, value.w);
                }

                clip.SetCurve(path, typeof(Transform), $"{ROTATE_TYPE}.x", x);
                clip.SetCurve(path, typeof(Transform), $"{ROTATE_TYPE}.y", y);
                clip.SetCurve(path, typeof(Transform), $"{ROTATE_TYPE}.z", z);
                clip.SetCurve(path, typeof(Transform), $"{ROTATE_TYPE}.w", w);
            }
        }

        static void SetDefaultScale(HEMFieldInfo info, AnimationClip clip)
        {
            foreach (var scaleData in info.ScaleData)
            {
                var path = scaleData.Name;
                var x = new AnimationCurve();
                var y = new AnimationCurve();
                var z = new AnimationCurve();
                foreach (var (key, value) in scaleData.Vector3Data)
                {
                    x.AddKey(key, value.x);
                    y.AddKey(key, value.y);
                    z.AddKey(key, value.z);
                }

                clip.SetCurve(path, typeof(Transform), $"{SCALE_TYPE}.x", x);
                clip.SetCurve(path, typeof(Transform), $"{SCALE_TYPE}.y", y);
                clip.SetCurve(path, typeof(Transform), $"{SCALE_TYPE}.z", z);
            }
        }

        /// <summary>
        /// Builds the slash-separated path from the Animator's Transform down to child, leaving out
        /// the Animator's own name. For Hips/Spine/Chest under the Animator it returns
        /// "Hips/Spine/Chest"; for the Animator's own Transform it returns an empty string. child
        /// must be the Animator's Transform or a descendant, otherwise the walk reaches a null
        /// parent and throws.
        /// </summary>
        static string GetRelativePath(Animator anim, Transform child)
        {
            var current = child;
            var path = "";
            while (current != anim.transform)
            {
                if (path == "")
                {
                    path = current.name;
                }
                else
                {
                    path = current.name + "/" + path;//根から対象ボーンまでの相対パスを決定します。
                }
                current = current.parent;
            }
            return path;
        }

        /// <summary>
        /// Check already binding GenericVector3Data
        /// </summary>
        /// <param name="name"> bone's relativePath </param>
        /// <param name="v3Datas"> GenericVector3Data datas </param>
        /// <returns></returns>
        static GenericVector3Data GetVector3Position(string name, List<GenericVector3Data> v3Datas)
        {
            // Find-or-create by name. A bone whose path already has a generic track has its keys
            // merged into that track. Otherwise a new track is appended, so SetDefaultPosition
            // writes it too. The search is linear.
            var pos = v3Datas.Find(v => v.Name == name);
            if (pos == null)
            {
                pos = new GenericVector3Data()
                {
                    Name = name
                };
                v3Datas.Add(pos);
            }

            return pos;
        }

        /// <summary>
        /// Check already binding QuaternionData
        /// </summary>
        /// <param name="name"> bone's relativePath </param>
        /// <param name="quatDatas"> GenericQuaternion datas </param>
        /// <returns></returns>
        static GenericQuaternionData GetQuaternionData(string name, List<GenericQuaternionData> quatDatas)
        {
            // Same find-or-create lookup as GetVector3Position, for rotation tracks.
            var rot = quatDatas.Find(q => q.Name == name);
            if (rot == null)
            {
                rot = new GenericQuaternionData()
                {
                    Name = name
                };
                quatDatas.Add(rot);
            }

            return rot;
        }

        /// <summary>
        /// Destroys the in-memory controller and writes the constructor's snapshot back onto every
        /// active Transform under the root. An Animator added by CreateAnimator is left in place.
        /// </summary>
        public void Dispose()
        {
            if (_animCtrl)
            {
                GameObject.DestroyImmediate(_animCtrl);
            }

            if (_root)
            {
                foreach (var eachTransform in _root.GetComponentsInChildren<Transform>())
                {
                    var eachTransformValue = _transformValues[eachTransform];
                    eachTransform.localPosition = eachTransformValue.Position;
                    eachTransform.localRotation = eachTransformValue.Rotation;
                    eachTransform.localScale = eachTransformValue.Scale;
                }

            }
        }
    }
}
