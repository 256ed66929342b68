// Plain stand-in for the game engine's scripting API (not the engine): Object, GameObject, Component, Behaviour, Transform.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        string m_Name = "";
        internal bool m_Destroyed;

        public virtual string name { get { return m_Name; } set { m_Name = value; } }

        /// <summary>
        /// Only DestroyImmediate exists in this stub; Unity also has the deferred Object.Destroy.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            if ((object)obj == null || obj.m_Destroyed) return;
            if (obj is Transform t && t.gameObject != null && !t.gameObject.m_Destroyed)
            {
                Debug.LogError("Destroying the transform component is not allowed.");
                return;
            }
            obj.m_Destroyed = true;
            obj.OnDestroyImmediate();
        }

        internal virtual void OnDestroyImmediate() { }

        public static T Instantiate<T>(T original) where T : Object
        {
            if ((object)original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return (T)(Object)GameObject.CloneHierarchy(go);
            if (original is Component c && c.gameObject != null)
            {
                // As the engine: the whole GameObject is copied, the matching component is returned.
                GameObject copy = GameObject.CloneHierarchy(c.gameObject);
                return (T)(Object)copy.m_Components[c.gameObject.m_Components.IndexOf(c)];
            }
            // Objects other than GameObjects and components are copied shallowly here, so array
            // and list fields stay shared with the original; Unity gives such a copy its own data.
            Object clone = (Object)original.MemberwiseClone();
            clone.m_Destroyed = false;
            clone.name = original.name + "(Clone)";
            return (T)clone;
        }

        public static implicit operator bool(Object o) { return o != null; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null, bNull = (object)b == null;
            if (aNull && bNull) return true;
            if (bNull) return a.m_Destroyed;
            if (aNull) return b.m_Destroyed;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }
        /// <summary>
        /// This returns the bare name; Unity's ToString also appends the type in parentheses.
        /// </summary>
        public override string ToString() { return name; }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }

        public override string name
        {
            get { return (object)gameObject != null ? gameObject.name : base.name; }
            set { if ((object)gameObject != null) gameObject.name = value; else base.name = value; }
        }

        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
        public T[] GetComponentsInChildren<T>() where T : class { return gameObject.GetComponentsInChildren<T>(); }

        internal virtual Component CloneComponent() { return (Component)MemberwiseClone(); }

        internal virtual void RemapReferences(Dictionary<Transform, Transform> map) { }

        internal override void OnDestroyImmediate()
        {
            if ((object)gameObject != null && !gameObject.m_Destroyed) gameObject.m_Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        readonly Transform m_Transform;

        /// <summary>
        /// The default name here is "GameObject"; Unity's parameterless constructor names the
        /// object "New Game Object".
        /// </summary>
        public GameObject() : this("GameObject") { }

        public GameObject(string name)
        {
            this.name = name;
            m_Transform = new Transform();
            m_Transform.gameObject = this;
            m_Components.Add(m_Transform);
        }

        public Transform transform { get { return m_Transform; } }
        public bool isStatic { get; set; }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            c.gameObject = this;
            m_Components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component c in m_Components)
                if (c is T t) return t;
            return null;
        }

        public bool TryGetComponent<T>(out T component) where T : class
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>() where T : class
        {
            T found = GetComponent<T>();
            if (found != null) return found;
            foreach (Transform child in m_Transform.m_Children)
            {
                found = child.gameObject.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() where T : class
        {
            var list = new List<T>();
            CollectComponents(list);
            return list.ToArray();
        }

        void CollectComponents<T>(List<T> list) where T : class
        {
            foreach (Component c in m_Components)
                if (c is T t) list.Add(t);
            foreach (Transform child in m_Transform.m_Children)
                child.gameObject.CollectComponents(list);
        }

        internal override void OnDestroyImmediate()
        {
            Transform p = m_Transform.m_Parent;
            if ((object)p != null) p.m_Children.Remove(m_Transform);
            m_Transform.m_Parent = null;
            foreach (Transform child in m_Transform.m_Children.ToArray())
                DestroyImmediate(child.gameObject);
            m_Transform.m_Children.Clear();
            foreach (Component c in m_Components.ToArray())
                DestroyImmediate(c);
            m_Components.Clear();
        }

        internal static GameObject CloneHierarchy(GameObject original)
        {
            var map = new Dictionary<Transform, Transform>();
            var copies = new List<Component>();
            GameObject root = CloneNode(original, map, copies);
            root.name = original.name + "(Clone)";
            foreach (Component c in copies) c.RemapReferences(map);
            return root;
        }

        static GameObject CloneNode(GameObject src, Dictionary<Transform, Transform> map, List<Component> copies)
        {
            var go = new GameObject(src.name);
            go.isStatic = src.isStatic;
            Transform st = src.m_Transform, t = go.m_Transform;
            t.m_LocalPosition = st.m_LocalPosition;
            t.m_LocalRotation = st.m_LocalRotation;
            t.m_LocalScale = st.m_LocalScale;
            map[st] = t;
            for (int i = 1; i < src.m_Components.Count; i++)
            {
                Component c = src.m_Components[i].CloneComponent();
                c.m_Destroyed = false;
                c.gameObject = go;
                go.m_Components.Add(c);
                copies.Add(c);
            }
            foreach (Transform child in st.m_Children)
            {
                GameObject cc = CloneNode(child.gameObject, map, copies);
                cc.m_Transform.m_Parent = t;
                t.m_Children.Add(cc.m_Transform);
            }
            return go;
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_LocalPosition = Vector3.zero;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();

        public Transform parent { get { return m_Parent; } }

        public void SetParent(Transform p) { SetParent(p, true); }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if ((object)p == this || (object)p == m_Parent) return;
            for (Transform a = p; (object)a != null; a = a.m_Parent)
                if (a == this) { Debug.LogError("Cannot make a Transform a child of itself or of its descendants."); return; }

            Vector3 pos = position;
            Quaternion rot = rotation;
            Matrix4x4 world = localToWorldMatrix;

            if ((object)m_Parent != null) m_Parent.m_Children.Remove(this);
            m_Parent = p;
            if ((object)p != null) p.m_Children.Add(this);

            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                // Scale: what is left of the old world matrix, seen from the new parent, once rotation is taken out.
                Matrix4x4 rel = (object)p != null ? p.worldToLocalMatrix * world : world;
                Matrix4x4 s = Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(m_LocalRotation), Vector3.one) * rel;
                m_LocalScale = new Vector3(s.m00, s.m11, s.m22);
            }
        }

        public int childCount { get { return m_Children.Count; } }

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count) throw new ArgumentOutOfRangeException(nameof(index), "Transform child out of bounds");
            return m_Children[index];
        }

        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform cur = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in cur.m_Children)
                    if (c.name == part) { next = c; break; }
                if ((object)next == null) return null;
                cur = next;
            }
            return cur;
        }

        public Vector3 localPosition { get { return m_LocalPosition; } set { m_LocalPosition = value; } }

        public Quaternion localRotation
        {
            get { return m_LocalRotation; }
            set
            {
                float d = value.x * value.x + value.y * value.y + value.z * value.z + value.w * value.w;
                m_LocalRotation = (d > 0f && !float.IsInfinity(d) && !float.IsNaN(d)) ? Quaternion.Normalize(value) : Quaternion.identity;
            }
        }

        public Vector3 localScale { get { return m_LocalScale; } set { m_LocalScale = value; } }

        /// <summary>
        /// localEulerAngles can only be set in this stub; Unity's can also be read.
        /// </summary>
        public Vector3 localEulerAngles
        {
            set { localRotation = Quaternion.Euler(value); }
        }

        public Vector3 position
        {
            get { return (object)m_Parent == null ? m_LocalPosition : m_Parent.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition); }
            set { m_LocalPosition = (object)m_Parent == null ? value : m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value); }
        }

        public Quaternion rotation
        {
            get { return (object)m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation; }
            set { localRotation = (object)m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value; }
        }

        public void SetLocalPositionAndRotation(Vector3 localPosition, Quaternion localRotation)
        {
            this.localPosition = localPosition;
            this.localRotation = localRotation;
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return (object)m_Parent == null ? local : m_Parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

        public IEnumerator GetEnumerator() { return m_Children.ToArray().GetEnumerator(); }

        internal override Component CloneComponent() { throw new InvalidOperationException("Transforms are copied with their GameObject."); }
    }
}
