// Plain stand-in for the game engine's scripting API (not the engine): Renderer, MeshRenderer, SkinnedMeshRenderer,
// MeshFilter, Collider, BoxCollider, SphereCollider, MeshCollider, CapsuleCollider, ReflectionProbe.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    // Array properties are replaced, never changed in place, so a memberwise copy of a component stays independent.
    public class Renderer : Component
    {
        Material[] m_Materials = new Material[0];

        public bool enabled { get; set; } = true;

        public Material[] sharedMaterials
        {
            get { return (Material[])m_Materials.Clone(); }
            set { m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        }

        public Material sharedMaterial
        {
            get { return m_Materials.Length > 0 ? m_Materials[0] : null; }
            set
            {
                Material[] m = m_Materials.Length > 0 ? (Material[])m_Materials.Clone() : new Material[1];
                m[0] = value;
                m_Materials = m;
            }
        }

        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public ReceiveGI receiveGI { get; set; } = ReceiveGI.Lightmaps;
        public int lightmapIndex { get; set; } = -1;
        public Vector4 lightmapScaleOffset { get; set; } = new Vector4(1, 1, 0, 0);
    }

    public class MeshRenderer : Renderer { }

    public class SkinnedMeshRenderer : Renderer
    {
        Transform[] m_Bones = new Transform[0];

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }

        public Transform[] bones
        {
            get { return (Transform[])m_Bones.Clone(); }
            set { m_Bones = value == null ? new Transform[0] : (Transform[])value.Clone(); }
        }

        // Takes the bounds of the shared mesh again.
        public void ResetBounds()
        {
            localBounds = (object)sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }

        internal override void RemapReferences(Dictionary<Transform, Transform> map)
        {
            if ((object)rootBone != null && map.TryGetValue(rootBone, out Transform root)) rootBone = root;
            var b = (Transform[])m_Bones.Clone();
            for (int i = 0; i < b.Length; i++)
                if ((object)b[i] != null && map.TryGetValue(b[i], out Transform t)) b[i] = t;
            m_Bones = b;
        }
    }

    public class MeshFilter : Component
    {
        Mesh m_Mesh;
        bool m_OwnsMesh;

        public Mesh sharedMesh { get { return m_Mesh; } set { m_Mesh = value; m_OwnsMesh = false; } }

        // As the engine: the first read gives this filter its own copy of the shared mesh (or a new mesh when it has none).
        public Mesh mesh
        {
            get
            {
                if (m_Mesh == null) { m_Mesh = new Mesh(); m_OwnsMesh = true; }
                if (!m_OwnsMesh)
                {
                    Mesh copy = m_Mesh.Copy();
                    copy.name = m_Mesh.name + " Instance";
                    m_Mesh = copy;
                    m_OwnsMesh = true;
                }
                return m_Mesh;
            }
            set { m_Mesh = value; m_OwnsMesh = true; }
        }

        internal override Component CloneComponent()
        {
            var c = (MeshFilter)base.CloneComponent();
            c.m_OwnsMesh = false;
            return c;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
    }

    public class ReflectionProbe : Behaviour
    {
        public Vector3 size { get; set; } = new Vector3(10, 10, 10);
        public Vector3 center { get; set; }
    }
}
