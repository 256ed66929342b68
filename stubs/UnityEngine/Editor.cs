// Plain stand-in for the game engine's scripting API (not the engine): UnityEditor.AnimationUtility and
// EditorCurveBinding; UnityEditor.Animations AnimatorController, layers, state machines, states and
// transitions (plain data, nothing is played).
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UnityEditor
{
    public struct EditorCurveBinding : IEquatable<EditorCurveBinding>
    {
        public string path;
        public Type type;
        public string propertyName;

        public static EditorCurveBinding FloatCurve(string inPath, Type inType, string inPropertyName) =>
            new EditorCurveBinding { path = inPath, type = inType, propertyName = inPropertyName };

        public bool Equals(EditorCurveBinding other) =>
            path == other.path && type == other.type && propertyName == other.propertyName;

        public override bool Equals(object obj) => obj is EditorCurveBinding other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(path, type, propertyName);
    }

    public static class AnimationUtility
    {
        /// The clip's float curve bindings, in the order the curves were added.
        public static EditorCurveBinding[] GetCurveBindings(AnimationClip clip)
        {
            if (clip == null) throw new ArgumentNullException(nameof(clip));
            var result = new EditorCurveBinding[clip.m_Curves.Count];
            for (var i = 0; i < result.Length; i++)
            {
                var b = clip.m_Curves[i];
                result[i] = EditorCurveBinding.FloatCurve(b.path, b.type, b.propertyName);
            }
            return result;
        }

        /// A copy of the curve bound to binding, or null.
        public static AnimationCurve GetEditorCurve(AnimationClip clip, EditorCurveBinding binding)
        {
            if (clip == null) throw new ArgumentNullException(nameof(clip));
            var path = binding.path ?? "";
            foreach (var b in clip.m_Curves)
                if (b.path == path && b.type == binding.type && b.propertyName == binding.propertyName)
                    return new AnimationCurve(b.curve.keys);
            return null;
        }

        public static void SetEditorCurve(AnimationClip clip, EditorCurveBinding binding, AnimationCurve curve)
        {
            if (clip == null) throw new ArgumentNullException(nameof(clip));
            clip.SetCurve(binding.path, binding.type, binding.propertyName, curve);
        }
    }
}

namespace UnityEditor.Animations
{
    public class AnimatorStateTransition : Object
    {
        public AnimatorState destinationState { get; set; }
        public bool hasExitTime { get; set; } = true;
    }

    public class AnimatorState : Object
    {
        private readonly List<AnimatorStateTransition> m_Transitions = new List<AnimatorStateTransition>();

        public Motion motion { get; set; }
        public AnimatorStateTransition[] transitions => m_Transitions.ToArray();

        public AnimatorStateTransition AddTransition(AnimatorState destinationState)
        {
            var transition = new AnimatorStateTransition { destinationState = destinationState, hasExitTime = true };
            m_Transitions.Add(transition);
            return transition;
        }
    }

    public struct ChildAnimatorState
    {
        public AnimatorState state;
        public Vector3 position;
    }

    public class AnimatorStateMachine : Object
    {
        private readonly List<ChildAnimatorState> m_States = new List<ChildAnimatorState>();

        public ChildAnimatorState[] states => m_States.ToArray();
        /// The first state added, unless set.
        public AnimatorState defaultState { get; set; }

        /// <summary>
        /// The engine makes a repeated state name unique and places each new state apart from the
        /// last one. Here the name is kept as given and every state sits at the origin.
        /// </summary>
        public AnimatorState AddState(string name)
        {
            var state = new AnimatorState { name = name };
            m_States.Add(new ChildAnimatorState { state = state, position = Vector3.zero });
            if (defaultState == null) defaultState = state;
            return state;
        }
    }

    public class AnimatorControllerLayer
    {
        public string name { get; set; }
        public AnimatorStateMachine stateMachine { get; set; }
    }

    public class AnimatorController : RuntimeAnimatorController
    {
        private readonly List<AnimatorControllerLayer> m_Layers = new List<AnimatorControllerLayer>();

        public AnimatorControllerLayer[] layers => m_Layers.ToArray();

        /// <summary>
        /// The engine's AddLayer makes a layer name that is already taken unique. This stub keeps
        /// the name as given, so two layers can share a name.
        /// </summary>
        public void AddLayer(string name)
        {
            var layer = new AnimatorControllerLayer
            {
                name = name,
                stateMachine = new AnimatorStateMachine { name = name },
            };
            m_Layers.Add(layer);
        }
    }
}
