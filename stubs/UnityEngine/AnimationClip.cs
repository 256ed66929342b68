// Plain stand-in for the game engine's scripting API (not the engine): AnimationClip, AnimationCurve and
// Keyframe. Curves interpolate linearly between keys (tangents are stored but not used).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public struct Keyframe
    {
        public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }

        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
    }

    public class AnimationCurve
    {
        private readonly List<Keyframe> m_Keys = new List<Keyframe>();

        public AnimationCurve() { }

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        /// A copy of the keys, sorted by time. Setting replaces all keys (sorted by time).
        public Keyframe[] keys
        {
            get => m_Keys.ToArray();
            set
            {
                m_Keys.Clear();
                if (value == null) return;
                foreach (var key in value)
                {
                    var i = 0;
                    while (i < m_Keys.Count && m_Keys[i].time <= key.time) i++;
                    m_Keys.Insert(i, key);
                }
            }
        }

        public int length => m_Keys.Count;

        public Keyframe this[int index] => m_Keys[index];

        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));

        /// Inserts the key in time order and returns its index; -1 (nothing added) when a key at that
        /// time already exists.
        public int AddKey(Keyframe key)
        {
            var i = 0;
            while (i < m_Keys.Count && m_Keys[i].time < key.time) i++;
            if (i < m_Keys.Count && m_Keys[i].time == key.time) return -1;
            m_Keys.Insert(i, key);
            return i;
        }

        /// Linear interpolation between the keys around time; the first/last value outside them; 0 with no key.
        public float Evaluate(float time)
        {
            if (m_Keys.Count == 0) return 0f;
            if (time <= m_Keys[0].time) return m_Keys[0].value;
            var last = m_Keys[m_Keys.Count - 1];
            if (time >= last.time) return last.value;
            var i = 1;
            while (m_Keys[i].time < time) i++;
            var a = m_Keys[i - 1];
            var b = m_Keys[i];
            var span = b.time - a.time;
            if (span <= 0f) return b.value;
            return a.value + (b.value - a.value) * ((time - a.time) / span);
        }
    }

    public class AnimationClip : Motion
    {
        /// One float curve of the clip, in insertion order (read by UnityEditor.AnimationUtility).
        internal sealed class Binding
        {
            public string path;
            public Type type;
            public string propertyName;
            public AnimationCurve curve;
        }

        internal readonly List<Binding> m_Curves = new List<Binding>();

        public float frameRate { get; set; } = 60f;
        public bool legacy { get; set; }

        /// The latest key time over all curves; 0 with none.
        public float length
        {
            get
            {
                var length = 0f;
                foreach (var binding in m_Curves)
                {
                    var count = binding.curve.length;
                    if (count > 0) length = Math.Max(length, binding.curve[count - 1].time);
                }
                return length;
            }
        }

        /// Stores a copy of curve under (relativePath, type, propertyName), replacing a curve with the same
        /// binding; a null curve removes it.
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            relativePath = relativePath ?? "";
            var index = m_Curves.FindIndex(b =>
                b.path == relativePath && b.type == type && b.propertyName == propertyName);
            if (curve == null)
            {
                if (index >= 0) m_Curves.RemoveAt(index);
                return;
            }
            var copy = new AnimationCurve(curve.keys);
            if (index >= 0) m_Curves[index].curve = copy;
            else m_Curves.Add(new Binding { path = relativePath, type = type, propertyName = propertyName, curve = copy });
        }
    }
}
