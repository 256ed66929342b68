// Plain stand-in for the game engine's scripting API (not the engine): Mesh, Bounds, BoneWeight, MeshTopology.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    /// <summary>
    /// Bounds here has only min, max, SetMinMax and Encapsulate; Unity's also exposes center, size
    /// and extents, among other members.
    /// </summary>
    public struct Bounds
    {
        Vector3 m_Center, m_Extents;

        public Bounds(Vector3 center, Vector3 size) { m_Center = center; m_Extents = size * 0.5f; }

        public Vector3 min { get { return m_Center - m_Extents; } }
        public Vector3 max { get { return m_Center + m_Extents; } }

        public void SetMinMax(Vector3 min, Vector3 max)
        {
            m_Extents = (max - min) * 0.5f;
            m_Center = min + m_Extents;
        }

        public void Encapsulate(Vector3 point)
        {
            Vector3 lo = min, hi = max;
            SetMinMax(new Vector3(Math.Min(lo.x, point.x), Math.Min(lo.y, point.y), Math.Min(lo.z, point.z)),
                      new Vector3(Math.Max(hi.x, point.x), Math.Max(hi.y, point.y), Math.Max(hi.z, point.z)));
        }

        public override string ToString() { return "Center: " + m_Center + ", Extents: " + m_Extents; }
    }

    public sealed class Mesh : Object
    {
        class SubMesh { public int[] indices = new int[0]; public MeshTopology topology = MeshTopology.Triangles; }
        class BlendFrame { public float weight; public Vector3[] dv, dn, dt; }
        class BlendShape { public string name; public List<BlendFrame> frames = new List<BlendFrame>(); }

        Vector3[] m_Vertices = new Vector3[0];
        Vector3[] m_Normals = new Vector3[0];
        Vector4[] m_Tangents = new Vector4[0];
        Color[] m_Colors = new Color[0];
        BoneWeight[] m_BoneWeights = new BoneWeight[0];
        Matrix4x4[] m_Bindposes = new Matrix4x4[0];
        Vector2[][] m_UVs = new Vector2[8][];
        List<SubMesh> m_SubMeshes = new List<SubMesh> { new SubMesh() };
        List<BlendShape> m_BlendShapes = new List<BlendShape>();
        Bounds m_Bounds;
        IndexFormat m_IndexFormat = IndexFormat.UInt16;

        public Mesh()
        {
            for (int i = 0; i < 8; i++) m_UVs[i] = new Vector2[0];
        }

        // ---- vertex attributes ----

        public int vertexCount { get { return m_Vertices.Length; } }

        /// <summary>
        /// In this stub vertices, normals, tangents, colors, uv and uv2 have only getters, so they
        /// can be changed only through the Set methods; Unity's properties can also be assigned.
        /// </summary>
        public Vector3[] vertices
        {
            get { return (Vector3[])m_Vertices.Clone(); }
        }

        public Vector3[] normals { get { return (Vector3[])m_Normals.Clone(); } }
        public Vector4[] tangents { get { return (Vector4[])m_Tangents.Clone(); } }
        public Color[] colors { get { return (Color[])m_Colors.Clone(); } }
        public BoneWeight[] boneWeights { get { return (BoneWeight[])m_BoneWeights.Clone(); } set { SetChannel(ref m_BoneWeights, value, "boneWeights"); } }
        public Vector2[] uv { get { return (Vector2[])m_UVs[0].Clone(); } }
        public Vector2[] uv2 { get { return (Vector2[])m_UVs[1].Clone(); } }

        public Matrix4x4[] bindposes
        {
            get { return (Matrix4x4[])m_Bindposes.Clone(); }
            set { m_Bindposes = value == null ? new Matrix4x4[0] : (Matrix4x4[])value.Clone(); }
        }

        public void SetVertices(List<Vector3> inVertices) { SetVertices(inVertices == null ? null : inVertices.ToArray()); }

        public void SetVertices(Vector3[] inVertices)
        {
            Vector3[] v = inVertices == null ? new Vector3[0] : (Vector3[])inVertices.Clone();
            if (m_IndexFormat == IndexFormat.UInt16 && v.Length > 65535)
            {
                Debug.LogError("Mesh.vertices is too large. A mesh may not have more than 65535 vertices.");
                return;
            }
            int maxIndex = -1;
            foreach (SubMesh s in m_SubMeshes) foreach (int i in s.indices) maxIndex = Math.Max(maxIndex, i);
            if (maxIndex >= v.Length)
            {
                Debug.LogError("Mesh.vertices is too small. The supplied vertex array has less vertices than are referenced by the triangles array.");
                return;
            }
            int n = v.Length;
            if (n != m_Vertices.Length)
            {
                // As the engine: the other vertex attributes are resized with the vertex array.
                Resize(ref m_Normals, n); Resize(ref m_Tangents, n); Resize(ref m_Colors, n); Resize(ref m_BoneWeights, n);
                for (int i = 0; i < 8; i++) Resize(ref m_UVs[i], n);
            }
            m_Vertices = v;
            RecalculateBounds();
        }

        static void Resize<T>(ref T[] a, int n)
        {
            if (a.Length != 0) Array.Resize(ref a, n);
        }

        // An empty (or null) array clears the attribute; any other length must match the vertex count.
        void SetChannel<T>(ref T[] field, T[] value, string what)
        {
            if (value == null || value.Length == 0) { field = new T[0]; return; }
            if (value.Length != m_Vertices.Length)
            {
                Debug.LogError("Mesh." + what + " is out of bounds. The supplied array needs to be the same size as the Mesh.vertices array.");
                return;
            }
            field = (T[])value.Clone();
        }

        public void SetNormals(List<Vector3> inNormals) { SetChannel(ref m_Normals, inNormals == null ? null : inNormals.ToArray(), "normals"); }
        public void SetNormals(Vector3[] inNormals) { SetChannel(ref m_Normals, inNormals, "normals"); }
        /// <summary>
        /// Only the array form of SetTangents and the list form of SetColors exist here; Unity
        /// offers both forms of each.
        /// </summary>
        public void SetTangents(Vector4[] inTangents) { SetChannel(ref m_Tangents, inTangents, "tangents"); }
        public void SetColors(List<Color> inColors) { SetChannel(ref m_Colors, inColors == null ? null : inColors.ToArray(), "colors"); }

        static void CheckChannel(int channel)
        {
            if (channel < 0 || channel > 7)
                throw new ArgumentOutOfRangeException(nameof(channel), channel, "The uv index is invalid. Must be in the range 0 to 7.");
        }

        public void SetUVs(int channel, List<Vector2> uvs) { SetUVs(channel, uvs == null ? null : uvs.ToArray()); }

        public void SetUVs(int channel, Vector2[] uvs)
        {
            CheckChannel(channel);
            SetChannel(ref m_UVs[channel], uvs, channel == 0 ? "uv" : "uv" + (channel + 1));
        }

        // ---- sub-meshes and indices ----

        // 16 bit (the default) holds up to 65535 vertices; a change sets subMeshCount to one and clears the indices.
        public IndexFormat indexFormat
        {
            get { return m_IndexFormat; }
            set { m_IndexFormat = value; m_SubMeshes = new List<SubMesh> { new SubMesh() }; }
        }

        public int subMeshCount
        {
            get { return m_SubMeshes.Count; }
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount can't be negative.");
                while (m_SubMeshes.Count > value) m_SubMeshes.RemoveAt(m_SubMeshes.Count - 1);
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new SubMesh());
            }
        }

        SubMesh GetSubMesh(int submesh)
        {
            if (submesh < 0 || submesh >= m_SubMeshes.Count)
                throw new IndexOutOfRangeException("Specified sub mesh is out of range. Must be greater or equal to 0 and less than subMeshCount.");
            return m_SubMeshes[submesh];
        }

        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true)
        {
            SetIndices(indices == null ? null : indices.ToArray(), topology, submesh, calculateBounds);
        }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true)
        {
            SubMesh s = GetSubMesh(submesh);
            int[] idx = indices == null ? new int[0] : (int[])indices.Clone();
            int per = topology == MeshTopology.Triangles ? 3 : topology == MeshTopology.Quads ? 4 : topology == MeshTopology.Lines ? 2 : 1;
            if (idx.Length % per != 0)
            {
                Debug.LogError("Mesh.SetIndices: the index count must be a multiple of " + per + " for " + topology + ".");
                return;
            }
            foreach (int i in idx)
            {
                if (i < 0 || i >= m_Vertices.Length)
                {
                    Debug.LogError("Failed setting triangles. Some indices are referencing out of bounds vertices. IndexCount: "
                        + idx.Length + ", VertexCount: " + m_Vertices.Length);
                    return;
                }
            }
            s.indices = idx;
            s.topology = topology;
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetIndices(int submesh) { return (int[])GetSubMesh(submesh).indices.Clone(); }

        // ---- bounds, normals, tangents ----

        public Bounds bounds { get { return m_Bounds; } }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0) { m_Bounds = new Bounds(Vector3.zero, Vector3.zero); return; }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (Vector3 v in m_Vertices) b.Encapsulate(v);
            m_Bounds = b;
        }

        static Vector3 Normalized(Vector3 v)
        {
            double m = Math.Sqrt((double)v.x * v.x + (double)v.y * v.y + (double)v.z * v.z);
            return m > 0 ? new Vector3((float)(v.x / m), (float)(v.y / m), (float)(v.z / m)) : Vector3.zero;
        }

        // Each triangle adds its unnormalized face normal (length = twice its area) to its three corners.
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (SubMesh s in m_SubMeshes)
            {
                if (s.topology != MeshTopology.Triangles) continue;
                for (int t = 0; t + 2 < s.indices.Length; t += 3)
                {
                    int a = s.indices[t], b = s.indices[t + 1], c = s.indices[t + 2];
                    Vector3 face = Vector3.Cross(m_Vertices[b] - m_Vertices[a], m_Vertices[c] - m_Vertices[a]);
                    n[a] += face; n[b] += face; n[c] += face;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = Normalized(n[i]);
            m_Normals = n;
        }

        public void RecalculateTangents()
        {
            int count = m_Vertices.Length;
            var result = new Vector4[count];
            Vector2[] uv = m_UVs[0];
            if (uv.Length == 0)
            {
                for (int i = 0; i < count; i++) result[i] = new Vector4(1, 0, 0, 1);
                m_Tangents = result;
                return;
            }
            var sdir = new Vector3[count];
            var tdir = new Vector3[count];
            foreach (SubMesh s in m_SubMeshes)
            {
                if (s.topology != MeshTopology.Triangles) continue;
                for (int t = 0; t + 2 < s.indices.Length; t += 3)
                {
                    int a = s.indices[t], b = s.indices[t + 1], c = s.indices[t + 2];
                    Vector3 e1 = m_Vertices[b] - m_Vertices[a], e2 = m_Vertices[c] - m_Vertices[a];
                    float du1 = uv[b].x - uv[a].x, dv1 = uv[b].y - uv[a].y;
                    float du2 = uv[c].x - uv[a].x, dv2 = uv[c].y - uv[a].y;
                    float det = du1 * dv2 - du2 * dv1;
                    if (det == 0f) continue;
                    float r = 1f / det;
                    Vector3 sd = (e1 * dv2 - e2 * dv1) * r;
                    Vector3 td = (e2 * du1 - e1 * du2) * r;
                    sdir[a] += sd; sdir[b] += sd; sdir[c] += sd;
                    tdir[a] += td; tdir[b] += td; tdir[c] += td;
                }
            }
            for (int i = 0; i < count; i++)
            {
                Vector3 n = i < m_Normals.Length ? m_Normals[i] : Vector3.zero;
                Vector3 tan = Normalized(sdir[i] - n * Vector3.Dot(n, sdir[i]));
                if (tan == Vector3.zero) tan = new Vector3(1, 0, 0);
                float w = Vector3.Dot(Vector3.Cross(n, tan), tdir[i]) < 0f ? -1f : 1f;
                result[i] = new Vector4(tan.x, tan.y, tan.z, w);
            }
            m_Tangents = result;
        }

        // ---- blend shapes ----

        public int blendShapeCount { get { return m_BlendShapes.Count; } }

        BlendShape GetShape(int shapeIndex)
        {
            if (shapeIndex < 0 || shapeIndex >= m_BlendShapes.Count) throw new ArgumentOutOfRangeException(nameof(shapeIndex));
            return m_BlendShapes[shapeIndex];
        }

        BlendFrame GetFrame(int shapeIndex, int frameIndex)
        {
            BlendShape s = GetShape(shapeIndex);
            if (frameIndex < 0 || frameIndex >= s.frames.Count) throw new ArgumentOutOfRangeException(nameof(frameIndex));
            return s.frames[frameIndex];
        }

        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            int n = m_Vertices.Length;
            if (deltaVertices == null) throw new ArgumentNullException(nameof(deltaVertices));
            if (deltaVertices.Length != n) throw new ArgumentException("Mesh.AddBlendShapeFrame: The deltaVertices array must have the same length as the vertex count.");
            if (deltaNormals != null && deltaNormals.Length != n) throw new ArgumentException("Mesh.AddBlendShapeFrame: The deltaNormals array must have the same length as the vertex count.");
            if (deltaTangents != null && deltaTangents.Length != n) throw new ArgumentException("Mesh.AddBlendShapeFrame: The deltaTangents array must have the same length as the vertex count.");
            int index = GetBlendShapeIndex(shapeName);
            BlendShape shape = index < 0 ? new BlendShape { name = shapeName } : m_BlendShapes[index];
            if (shape.frames.Count > 0 && frameWeight <= shape.frames[shape.frames.Count - 1].weight)
            {
                Debug.LogError("Blend shape frame weight must be greater than the previous frame's weight (" + shapeName + ").");
                return;
            }
            shape.frames.Add(new BlendFrame
            {
                weight = frameWeight,
                dv = (Vector3[])deltaVertices.Clone(),
                dn = deltaNormals == null ? new Vector3[n] : (Vector3[])deltaNormals.Clone(),
                dt = deltaTangents == null ? new Vector3[n] : (Vector3[])deltaTangents.Clone(),
            });
            if (index < 0) m_BlendShapes.Add(shape);
        }

        public int GetBlendShapeIndex(string blendShapeName)
        {
            for (int i = 0; i < m_BlendShapes.Count; i++)
                if (m_BlendShapes[i].name == blendShapeName) return i;
            return -1;
        }

        public string GetBlendShapeName(int shapeIndex) { return GetShape(shapeIndex).name; }
        public float GetBlendShapeFrameWeight(int shapeIndex, int frameIndex) { return GetFrame(shapeIndex, frameIndex).weight; }

        public void GetBlendShapeFrameVertices(int shapeIndex, int frameIndex, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            BlendFrame f = GetFrame(shapeIndex, frameIndex);
            CopyDelta(f.dv, deltaVertices, nameof(deltaVertices));
            CopyDelta(f.dn, deltaNormals, nameof(deltaNormals));
            CopyDelta(f.dt, deltaTangents, nameof(deltaTangents));
        }

        static void CopyDelta(Vector3[] src, Vector3[] dst, string what)
        {
            if (dst == null) return;
            if (dst.Length != src.Length) throw new ArgumentException("Mesh.GetBlendShapeFrameVertices: " + what + " must have the same length as the vertex count of the frame.");
            Array.Copy(src, dst, src.Length);
        }
    }
}
