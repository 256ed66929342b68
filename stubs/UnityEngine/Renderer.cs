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

        public Material[] sharedMaterials
        {
            get { return (Material[])m_Materials.Clone(); }
            set { m_Materials = value == null ? new Material[0] : (Material[])value.Clone(); }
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

        public Mesh sharedMesh { get { return m_Mesh; } set { m_Mesh = value; } }
    }

    public class Collider : Component
    {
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
    }
}
