/*
 * Turns a generic AnimationClip into a humanoid clip of muscle and body curves by playing it back
 * on a temporary copy of the target object. For each sampled frame, Convert calls
 * SetTransformFromCurves, which writes the source curves into the copy's transforms and uses
 * GetTransform to find or create each binding path. A HumanPoseHandler on the copy then reads the
 * resulting pose. The muscle values, body position and body rotation become float curves bound to
 * the Animator in a new clip. The copy is destroyed whether the conversion returns or throws.
 */
using System;
using System.Collections.Generic;
using UnityEditor;
using UnityEngine;

namespace ALVERIX.SolvaZo.AssetGenerator
{
    public static class HumanoidHelper
    {
        /// <summary>
        /// Animation Clipが含まれるGameObject
        /// 直下にAnimatorが必要
        /// このAnimatorはGenericにしておくこと
        /// Avatarを示す目的で使われるため、Animation Type = Humanoid のGameObjectにAnimation Clipを渡してもうまくいかないので注意
        /// </summary>
        /// <param name="targetGo"></param>
        /// <param name="srcClip"></param>
        /// <returns></returns>
        public static AnimationClip Convert(GameObject targetGo, AnimationClip srcClip)
        {
            // AvatarをHumanoidで正しく取得するため現在のHierarchyにObjectをコピーした情報を生成しHumanTraitとして利用できるようにする
            var animator = targetGo.GetComponent<Animator>();
            // Only the avatar is taken from targetGo's Animator, and every pose is read through it
            // on the copy.
            var avatar = animator?.avatar;
            if (avatar == null)
            {
                throw new Exception("TargetGo must have an Animator component with an Avatar");
            }
            // All sampled poses and any children created by GetTransform land on this copy, so the
            // sampling leaves targetGo untouched.
            var localCopy = UnityEngine.Object.Instantiate(targetGo);
        
            //計算結果を貯めるClipを作成
            var clip = new AnimationClip()
            {
                name = srcClip.name ?? "",
                frameRate = srcClip.frameRate,
                legacy = false,
            };
            // The finally block destroys the copy on both the returning and the throwing path.
            try
            {
                // The handler reads the pose from the copy's transforms, so it must be built on
                // localCopy and not on targetGo.
                var poseHandler = new HumanPoseHandler(avatar, localCopy.transform);

                //Bindingsを取得し
                var bindings = AnimationUtility.GetCurveBindings(srcClip);
                // Each source curve is fetched once up front, so the per-frame loop only has to
                // evaluate them.
                var curves= new Dictionary<EditorCurveBinding, AnimationCurve>();
                foreach (var srcCurveBinding in bindings)
                {
                    var curve = AnimationUtility.GetEditorCurve(srcClip, srcCurveBinding);
                    curves[srcCurveBinding] = curve;
                }
                var length = srcClip.length;
                float frameRate = srcClip.frameRate;
                // For a 1.0 s clip at 30 fps this is 30, and the loop below runs i from 0 to 30
                // inclusive, giving 31 samples from 0 to 1.0 s. CeilToInt rounds a partial last
                // frame up, so 1.01 s at 30 fps gives 31 and a last sample at about 1.033 s.
                int keyFrameCount=Mathf.CeilToInt(length * frameRate);
                
                int muscleCount = HumanTrait.MuscleCount;
                // There is one curve per human muscle, in the same order as HumanTrait.MuscleName,
                // so the binding loop below pairs them by index.
                var muscleCurves = new AnimationCurve[muscleCount];
                for (int i = 0; i < muscleCount; i++)
                {
                    muscleCurves[i] = new AnimationCurve();
                }
                // Body position and rotation are stored as seven scalar curves because each clip
                // binding carries a single float.
                var rootTPosXAnimationCurve = new AnimationCurve();
                var rootTPosYAnimationCurve = new AnimationCurve();
                var rootTPosZAnimationCurve = new AnimationCurve();
                var rootQuaternionXAnimationCurve = new AnimationCurve();
                var rootQuaternionYAnimationCurve = new AnimationCurve();
                var rootQuaternionZAnimationCurve = new AnimationCurve();
                var rootQuaternionWAnimationCurve = new AnimationCurve();
            
                //全フレームを再生
                for (var i = 0; i <= keyFrameCount; i++)
                {
                    var currentTime = i / frameRate;
                    // The transforms are posed before GetHumanPose so that the handler reads this
                    // frame and not the previous one.
                    SetTransformFromCurves(localCopy.transform, curves, currentTime);

                    // A fresh pose is made for each frame, and GetHumanPose fills its muscles,
                    // bodyPosition and bodyRotation.
                    var pose = new HumanPose();
                    poseHandler.GetHumanPose(ref pose);

                    for (var m = 0; m < muscleCount; m++)
                    {
                        // Each muscle gets one key per sample at the same time, so every muscle
                        // curve ends up with keyFrameCount + 1 keys.
                        muscleCurves[m].AddKey(currentTime, pose.muscles[m]);
                    }
                    rootTPosXAnimationCurve.AddKey(currentTime, pose.bodyPosition.x);
                    rootTPosYAnimationCurve.AddKey(currentTime, pose.bodyPosition.y);
                    rootTPosZAnimationCurve.AddKey(currentTime, pose.bodyPosition.z);

                    rootQuaternionXAnimationCurve.AddKey(currentTime, pose.bodyRotation.x);
                    rootQuaternionYAnimationCurve.AddKey(currentTime, pose.bodyRotation.y);
                    rootQuaternionZAnimationCurve.AddKey(currentTime, pose.bodyRotation.z);
                    rootQuaternionWAnimationCurve.AddKey(currentTime, pose.bodyRotation.w);
                }

                //Humanoidの差分の値を貯めたAnimationClipを作成
                var path = "";
                // Using an empty path with typeof(Animator) binds each muscle name as a property
                // of the Animator on the clip's root.
                for(var i = 0; i < muscleCount; i++)
                {
                    var muscleName = HumanTrait.MuscleName[i];
                    var binding = EditorCurveBinding.FloatCurve(path, typeof(Animator), muscleName);
                    AnimationUtility.SetEditorCurve(clip, binding, muscleCurves[i]);
                }
            
                // RootT and RootQ carry the body position and body rotation read from each sampled
                // pose.
                AnimationUtility.SetEditorCurve(clip,
                    EditorCurveBinding.FloatCurve("", typeof(Animator), "RootT.x"),
                    rootTPosXAnimationCurve);
                AnimationUtility.SetEditorCurve(clip,
                    EditorCurveBinding.FloatCurve("", typeof(Animator), "RootT.y"),
                    rootTPosYAnimationCurve);
                AnimationUtility.SetEditorCurve(clip,
                    EditorCurveBinding.FloatCurve("", typeof(Animator), "RootT.z"),
                    rootTPosZAnimationCurve);
                AnimationUtility.SetEditorCurve(clip,
                    EditorCurveBinding.FloatCurve("", typeof(Animator), "RootQ.x"),
                    rootQuaternionXAnimationCurve);
                AnimationUtility.SetEditorCurve(clip,
                    EditorCurveBinding.FloatCurve("", typeof(Animator), "RootQ.y"),
                    rootQuaternionYAnimationCurve);
                AnimationUtility.SetEditorCurve(clip,
                    EditorCurveBinding.FloatCurve("", typeof(Animator), "RootQ.z"),
                    rootQuaternionZAnimationCurve);
                AnimationUtility.SetEditorCurve(clip,
                    EditorCurveBinding.FloatCurve("", typeof(Animator), "RootQ.w"),
                    rootQuaternionWAnimationCurve);
                
                return clip;
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                //ローカルのインスタンスを削除
                UnityEngine.Object.DestroyImmediate(localCopy);
            }
            
        }
        /// <summary>
        /// Applies each non-empty curve's value at the given time to the transform found under root
        /// by its binding path. Only properties starting with m_LocalPosition, m_LocalRotation or
        /// m_LocalScale are written. Any other property is evaluated but ignored, although its path
        /// is still resolved and may create a transform.
        /// </summary>
        private static void SetTransformFromCurves(Transform root, Dictionary<EditorCurveBinding, AnimationCurve> curves, float time)
        {
            // Rotation components are gathered per transform and set once after the loop, since
            // each write of localRotation normalises it and would alter the components set before.
            var rotations = new Dictionary<Transform, Quaternion>();
            foreach (var curveData in curves)
            {
                var curveBinding = curveData.Key;
                var curve = curveData.Value;
                // An empty curve is skipped before its path is resolved, so it creates no
                // transform.
                if (curve.length == 0) continue;

                var propertyName = curveBinding.propertyName;
                var path = curveBinding.path;
                // This never returns null, because GetTransform creates any missing segment of the
                // path.
                var targetTransform = GetTransform(root, path);

                var value = curve.Evaluate(time);

                // Each component is a read-modify-write, so a transform with x, y and z curves has
                // its position assigned three times, and each write keeps the latest values of the
                // others.
                if (propertyName.StartsWith("m_LocalPosition"))
                {
                    var pos = targetTransform.localPosition;
                    if (propertyName.EndsWith(".x")) pos.x = value;
                    else if (propertyName.EndsWith(".y")) pos.y = value;
                    else if (propertyName.EndsWith(".z")) pos.z = value;
                    targetTransform.localPosition = pos;
                }
                else if (propertyName.StartsWith("m_LocalRotation"))
                {
                    // A rotation starts from the components already gathered this frame, or else
                    // from the current rotation, so a component with no curve keeps its previous
                    // value.
                    var rot = rotations.TryGetValue(targetTransform, out var gathered) ? gathered : targetTransform.localRotation;
                    if (propertyName.EndsWith(".x")) rot.x = value;
                    else if (propertyName.EndsWith(".y")) rot.y = value;
                    else if (propertyName.EndsWith(".z")) rot.z = value;
                    else if (propertyName.EndsWith(".w")) rot.w = value;
                    rotations[targetTransform] = rot;
                }
                else if (propertyName.StartsWith("m_LocalScale"))
                {
                    var scale = targetTransform.localScale;
                    if (propertyName.EndsWith(".x")) scale.x = value;
                    else if (propertyName.EndsWith(".y")) scale.y = value;
                    else if (propertyName.EndsWith(".z")) scale.z = value;
                    targetTransform.localScale = scale;
                }
            }
            foreach (var (targetTransform, rot) in rotations) targetTransform.localRotation = rot;
        }
        
        /// <summary>
        /// Walks the path one '/'-separated segment at a time from root. For each segment that Find
        /// does not locate, it creates an empty child. For "Hips/Spine" it finds or makes Hips
        /// under root, then Spine under Hips.
        /// </summary>
        private static Transform GetTransform(Transform root, string path)
        {
            // パスを区切って最終的なTransformを探索
            var parts = path.Split('/');
            var current = root;

            foreach (var part in parts)
            {
                var child = current.Find(part);
                if (child == null)
                {
                    // A created object becomes a child of the copy, so DestroyImmediate on the
                    // copy in Convert also removes it.
                    child = new GameObject(part).transform;
                    child.SetParent(current);
                }
                current = child;
            }

            return current;
        }
        
    }
}
