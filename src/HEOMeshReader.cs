/*
 * Builds Unity meshes and their per-submesh material index lists from either a binary HEO stream
 * or VRM/glTF data, and keeps them for lookup by mesh index. Read walks the stream in sequence and
 * picks a Draco or default decoder for each mesh. The two ReadVRM overloads decode accessor bytes
 * through BinaryHelper; the JSON one merges every primitive's vertex data into one mesh with one
 * submesh per primitive. Each read entry point replaces both the mesh list and the
 * mesh-to-materials map, so GetMesh and GetMaterialList answer only for the most recent read, and
 * Dispose destroys the meshes of the current list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using ALVERIX.SolvaZo.VRM;
using ALVERIX.SolvaZo.AssetGenerator.VRMSpecification;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using BoneWeight = UnityEngine.BoneWeight;
using Color = UnityEngine.Color;
using Matrix4x4 = UnityEngine.Matrix4x4;
using Mesh = UnityEngine.Mesh;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using Vector4 = UnityEngine.Vector4;

namespace ALVERIX.SolvaZo.AssetGenerator
{
    [Serializable]
    public class HEOMeshReader : IDisposable
    {
        /// <summary>
        /// Maps each mesh to the material indices collected for its submeshes, in submesh order; it
        /// is keyed by the Mesh object, so GetMaterialList goes through _meshes to find the key.
        /// </summary>
        private Dictionary<Mesh, List<int>> _mesh2Materials;
        /// <summary>
        /// Meshes in the order they were read; the position in this list is the meshIndex that
        /// GetMesh and GetMaterialList take.
        /// </summary>
        private List<Mesh> _meshes;

        /// <summary>
        /// The stream holds an Int32 mesh count followed by the meshes back to back, so they must
        /// be decoded in order; a count of zero or less leaves both collections empty.
        /// </summary>
        public async Task Read(BinaryReader reader, HEOVersion version)
        {
            _meshes = new List<Mesh>();
            _mesh2Materials = new Dictionary<Mesh, List<int>>();
            int meshCount = reader.ReadInt32();
            for (int i = 0; i < meshCount; i++)
            {
                bool DracoCompression = false;
                // Only versions after Version39 carry a per-mesh flag byte; older streams have no
                // byte here, and every mesh in them goes through the default decoder. Any nonzero
                // byte selects Draco.
                if (version > HEOVersion.Version39)
                    DracoCompression = reader.ReadByte() != 0;

                if (DracoCompression) await ReadDracoCompression(reader);
                else ReadDefault(reader, i);
            }
        }

        private async Task ReadDracoCompression(BinaryReader reader)
        {
            // Blend shape data follows the Draco block in the stream, so it is read right after
            // and attached to the same mesh.
            var (mesh, materials) = await BinaryHelper.ReadDracoMesh(reader);
            BinaryHelper.ReadBlendShape(reader, mesh);
            _meshes.Add(mesh);
            _mesh2Materials.Add(mesh, materials);
        }

        /// <summary>
        /// A failed mesh is logged and the error is thrown on, since the stream position after it
        /// is whatever ReadMesh left and later meshes could not be read in step.
        /// </summary>
        private void ReadDefault(BinaryReader reader, int MeshIndex)
        {
            try
            {
                var mesh = BinaryHelper.ReadMesh(reader, out var materials);
                _mesh2Materials.Add(mesh, materials);
                _meshes.Add(mesh);
            }
            catch (ArgumentException e)
            {
                // ArgumentException is caught first so its log line carries the failing mesh
                // index; other exceptions are logged without the index.
                Debug.LogError($@"Error Index:{MeshIndex}, {e}");
                throw;
            }
            catch (Exception e)
            {
                Debug.LogError(e);
                throw;
            }
        }

        /// <summary>
        /// Uses the first primitive's attributes as the vertex data of the whole mesh and gives
        /// every primitive its own submesh of indices against those vertices. Example: a mesh with
        /// three primitives gets subMeshCount 3, submeshes 0 to 2, and three material entries in
        /// primitive order.
        /// </summary>
        public void ReadVRM(VRMChunk chunk, VRMParserCore core)
        {
            _meshes = new List<Mesh>();
            _mesh2Materials = new Dictionary<Mesh, List<int>>();
            foreach (var meshChunk in chunk.meshes)
            {
                var mesh = new Mesh {name = meshChunk.name};
                _meshes.Add(mesh);
                bool isCreated = false;
                int subMeshIndex = 0;
                List<int> materials = new List<int>();
                // Set before any SetIndices call, since each primitive writes to the submesh at
                // subMeshIndex.
                mesh.subMeshCount = meshChunk.primitives.Count;

                foreach (var primitive in meshChunk.primitives)
                {
                    // Vertex attributes come only from the first primitive; the attributes of
                    // later primitives are not read.
                    if (!isCreated)
                    {
                        isCreated = true;
                        var attribute = primitive.attributes;
                        var pos = attribute.POSITION;
                        var normal = attribute.NORMAL;

                        var joints = attribute.JOINTS_0;
                        var weights = attribute.WEIGHTS_0;

                        var vBytes = BinaryHelper.GetBytesByAccessors(core, pos);
                        var nBytes = BinaryHelper.GetBytesByAccessors(core, normal);

                        var points = BinaryHelper.ToVector3List(vBytes);
                        var normals = BinaryHelper.ToVector3List(nBytes);

                        // Example: 70000 positions are more than 16-bit indices can address, so
                        // the format switches before the vertices are set.
                        if (points.Count > 65535)
                        {
                            // 32-bit indices; changing the format sets the submesh count back to one.
                            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                            mesh.subMeshCount = meshChunk.primitives.Count;
                        }
                        mesh.SetVertices(points);
                        mesh.SetNormals(normals);
                        // Skin weights only where the primitive has joints, which may be unsigned
                        // bytes or unsigned shorts.
                        if (joints != -1)
                        {
                            var wBytes = BinaryHelper.GetBytesByAccessors(core, weights);
                            var jBytes = BinaryHelper.GetBytesByAccessors(core, joints, out _, out var jointType);
                            var w = BinaryHelper.ToVector4List(wBytes);
                            var j = GetJoint(jBytes, jointType);
                            mesh.boneWeights = ReadWeights(j, w).ToArray();
                        }

                        if (attribute.TEXCOORD_0 != -1)
                        {
                            int uvIndex = attribute.TEXCOORD_0;
                            var uvList = BinaryHelper.ToUVList(BinaryHelper.GetBytesByAccessors(core, uvIndex));
                            mesh.SetUVs(0, uvList);
                        }

                        if (attribute.TEXCOORD_1 != -1)
                        {
                            int uvIndex = attribute.TEXCOORD_1;
                            var uvList = BinaryHelper.ToUVList(BinaryHelper.GetBytesByAccessors(core, uvIndex));
                            mesh.SetUVs(1, uvList);
                        }

                        mesh.RecalculateBounds();
                    }

                    // Offset 0 because every primitive here indexes the first primitive's vertices
                    // directly.
                    var triangles = GetIndices(core, primitive.indices, 0);
                    triangles = InvertTriangles(triangles);
                    mesh.SetIndices(triangles, MeshTopology.Triangles, subMeshIndex);
                    subMeshIndex++;
                    materials.Add(primitive.material);
                }

                // Tangents need the triangles, so they are calculated once every index list is set.
                mesh.RecalculateTangents();
                _mesh2Materials.Add(mesh, materials);
            }
        }

        /// <summary>
        /// Merges all primitives of each mesh into one vertex set through TryCreateMeshData, then
        /// adds one submesh per primitive. Each submesh's indices are shifted by the offset where
        /// that primitive's POSITION data starts in the merged list. A mesh whose primitives array
        /// is missing or empty is still added to _meshes but gets no vertices, submeshes or
        /// material entry.
        /// </summary>
        public void ReadVRM(VRMParserCore core)
        {
            _meshes = new List<Mesh>();
            _mesh2Materials = new Dictionary<Mesh, List<int>>();

            var meshChunks = core.GetJSONChunk().GetProperty("meshes") as JArray;
            foreach (var meshChunk in meshChunks)
            {
                var mesh = new Mesh();
                mesh.name = meshChunk["name"].Value<string>();
                _meshes.Add(mesh);

                var primitives = meshChunk["primitives"] as JArray;
                int subMeshIndex = 0;

                List<int> materials = new List<int>();

                if (TryCreateMeshData(core, mesh, primitives, out var pos2Offset))
                {
                    // Set only once TryCreateMeshData has put the vertex data and index format in
                    // place.
                    mesh.subMeshCount = primitives.Count;
                    foreach (var primitive in primitives)
                    {
                        var attribute = primitive["attributes"];
                        int offset = 0;
                        // Without attributes the offset stays 0. Example: if POSITION accessor 9
                        // was merged starting at vertex 100, this primitive's indices and blend
                        // shape deltas are shifted by 100.
                        if (attribute != null)
                        {
                            var positionAccessor = attribute["POSITION"].Value<int>();
                            if (pos2Offset.ContainsKey(positionAccessor))
                            {
                                offset = pos2Offset[positionAccessor];
                            }
                        }

                        ReadBlendShape(core, mesh, primitive, offset);

                        int indices = primitive["indices"].Value<int>();
                        var triangles = GetIndices(core, indices, offset);
                        triangles = InvertTriangles(triangles);
                        mesh.SetIndices(triangles, MeshTopology.Triangles, subMeshIndex);

                        // Primitives without a material add nothing, so the list can hold fewer
                        // entries than the mesh has submeshes.
                        int? material = primitive["material"]?.Value<int>();
                        if (material != null)
                        {
                            materials.Add(material.Value);
                        }

                        subMeshIndex++;
                    }

                    mesh.RecalculateTangents();
                    mesh.RecalculateBounds();
                    _mesh2Materials.Add(mesh, materials);
                }
            }
        }

        /// <summary>
        /// Concatenates the vertex attributes of the primitives into single lists and writes them
        /// to mesh, reading each distinct POSITION accessor once; pos2Offset records where each
        /// accessor's vertices start. Example: primitives with POSITION 5 (100 vertices), 9 (50)
        /// and 5 again yield offsets {5:0, 9:100} and 150 vertices, and the third reuses the
        /// first's. Returns false without touching the mesh when primitives is null or empty.
        /// </summary>
        private bool TryCreateMeshData(VRMParserCore core, Mesh mesh, JArray primitives,
            out Dictionary<int, int> pos2Offset)
        {
            pos2Offset = new Dictionary<int, int>();
            if (primitives == null || primitives.Count == 0)
            {
                return false;
            }

            var verticesList = new List<Vector3>();
            var normalsList = new List<Vector3>();
            var colorsList = new List<Color>();
            var boneWeights = new List<BoneWeight>();

            var uvLists = new List<Vector2>[8];
            int vertexOffset = 0;
            foreach (var primitive in primitives)
            {
                // The typed copy supplies the attribute indices, with -1 treated as an absent
                // accessor; the raw token taken next is kept for looking up TEXCOORD_n by name.
                var primitiveChunk = JsonConvert.DeserializeObject<PrimitiveChunk>(primitive.ToString());
                if (primitiveChunk.attributes != null)
                {
                    var attribute = primitive["attributes"];

                    AttributeChunk primitiveAttributes = primitiveChunk.attributes;
                    int pos;
                    // A POSITION accessor already seen adds no new vertices, colors, weights or
                    // UVs.
                    if (!pos2Offset.ContainsKey(primitiveAttributes.POSITION))
                    {
                        pos = primitiveAttributes.POSITION;
                        int normal = primitiveAttributes.NORMAL;
                        int colorIndex = primitiveAttributes.COLOR_0;

                        var vBytes = BinaryHelper.GetBytesByAccessors(core, pos);
                        var nBytes = BinaryHelper.GetBytesByAccessors(core, normal);

                        var points = BinaryHelper.ToVector3List(vBytes);
                        var normals = BinaryHelper.ToVector3List(nBytes);

                        verticesList.AddRange(points);
                        normalsList.AddRange(normals);
                        pos2Offset.Add(pos, vertexOffset);
                        vertexOffset += points.Count;

                        if (colorIndex != -1)
                        {
                            string colorName;
                            WebComponentType type;
                            var colors = BinaryHelper.ToColors(
                                BinaryHelper.GetBytesByAccessors(core, colorIndex, out colorName, out type), type);
                            colorsList.AddRange(colors);
                        }
                        else
                        {
                            // no color
                            for (int j = 0; j < points.Count; j++)
                            {
                                // The white fill keeps the color list as long as the vertex list,
                                // so the colors of later primitives stay on their own vertices.
                                colorsList.Add(Color.white);
                            }
                        }

                        // Weights are added only when joints exist; vertices of primitives without
                        // joints get empty weights, so each weight stays on its own vertex.
                        if (primitiveAttributes.JOINTS_0 != -1)
                        {
                            var weights = BinaryHelper.ToVector4List(BinaryHelper.GetBytesByAccessors(core,
                                primitiveAttributes.WEIGHTS_0));

                            string jointComponentName;
                            WebComponentType jointComponentType;
                            var joints = GetJoint(BinaryHelper.GetBytesByAccessors(core,
                                    primitiveAttributes.JOINTS_0, out jointComponentName, out jointComponentType),
                                jointComponentType);

                            var boneWeight =
                                ReadWeights(joints, weights);
                            // Example: if the first primitive (100 vertices) had no joints and
                            // this one starts at offset 100, 100 empty weights go in before its
                            // own.
                            boneWeights.AddRange(new BoneWeight[pos2Offset[pos] - boneWeights.Count]);
                            boneWeights.AddRange(boneWeight);
                        }

                        string tex = "TEXCOORD_";
                        // Channels are read from 0 upward and stop at the first missing
                        // TEXCOORD_n, so a channel after a gap is never read; at most eight
                        // channels are kept.
                        for (int i = 0; i < 8; i++)
                        {
                            var uv = attribute[$"{tex}{i}"];
                            if (uv == null) break;

                            int uvIndex = uv.Value<int>();
                            if (uvIndex != -1)
                            {
                                var uvList = BinaryHelper.ToUVList(BinaryHelper.GetBytesByAccessors(core, uvIndex));
                                // UV lists are appended per channel; vertices of primitives lacking
                                // the channel get zero UVs, so each UV stays on its own vertex.
                                if (uvLists[i] == null)
                                {
                                    uvLists[i] = new List<Vector2>();
                                }

                                // Example: if channel 1 first appears on a primitive at offset
                                // 100, 100 zero UVs are added before its own.
                                uvLists[i].AddRange(new Vector2[pos2Offset[pos] - uvLists[i].Count]);
                                uvLists[i].AddRange(uvList);
                            }
                        }
                    }
                }
            }

            // More than 65535 vertices need 32-bit indices.
            if (verticesList.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(verticesList);
            mesh.SetNormals(normalsList);
            mesh.SetColors(colorsList);
            // Trailing vertices from primitives without joints get empty weights so the array
            // matches the vertex count; a mesh with no joints at all keeps an empty array.
            if (boneWeights.Count != 0) boneWeights.AddRange(new BoneWeight[verticesList.Count - boneWeights.Count]);
            mesh.boneWeights = boneWeights.ToArray();

            for (int i = 0; i < 8; i++)
            {
                if (uvLists[i] != null)
                {
                    // Pads each used channel to the full vertex count, covering the primitives
                    // after the last one that had that channel.
                    uvLists[i].AddRange(new Vector2[verticesList.Count - uvLists[i].Count]);
                    mesh.SetUVs(i, uvLists[i]);
                }
            }

            return true;
        }

        /// <summary>
        /// Sets vertices, normals, skin weights and UV channels from one primitive's attributes
        /// straight onto mesh, replacing what it held, with no offset or merging.
        /// </summary>
        private void ReadAttribute(VRMParserCore core, Mesh mesh, JToken primitive)
        {
            var attribute = primitive["attributes"];

            AttributeChunk primitiveAttributes =
                JsonConvert.DeserializeObject<AttributeChunk>(attribute.ToString());

            var pos = primitiveAttributes.POSITION;
            var normal = primitiveAttributes.NORMAL;

            var vBytes = BinaryHelper.GetBytesByAccessors(core, pos);
            var nBytes = BinaryHelper.GetBytesByAccessors(core, normal);

            var points = BinaryHelper.ToVector3List(vBytes);
            var normals = BinaryHelper.ToVector3List(nBytes);

            mesh.SetVertices(points);
            mesh.SetNormals(normals);

            if (primitiveAttributes.JOINTS_0 != -1)
            {
                var wIndex = primitiveAttributes.WEIGHTS_0;
                var jIndex = primitiveAttributes.JOINTS_0;

                var wBytes = BinaryHelper.GetBytesByAccessors(core, wIndex);
                var jBytes = BinaryHelper.GetBytesByAccessors(core, jIndex, out var jointName,
                    out var componentType);
                var w = BinaryHelper.ToVector4List(wBytes);
                var j = GetJoint(jBytes, componentType);

                mesh.boneWeights = ReadWeights(j, w).ToArray();
            }

            string tex = "TEXCOORD_";
            for (int i = 0; i < 8; i++)
            {
                var uv = attribute[$"{tex}{i}"];
                if (uv == null) break;

                int uvIndex = uv.Value<int>();
                if (uvIndex != -1)
                {
                    var uvList = BinaryHelper.ToUVList(BinaryHelper.GetBytesByAccessors(core, uvIndex));
                    mesh.SetUVs(i, uvList);
                }
            }
        }

        /// <summary>
        /// Joint indices arrive as four unsigned bytes or four unsigned shorts per vertex; both
        /// come back as Vector4UShort, and any other component type throws.
        /// </summary>
        private List<Vector4UShort> GetJoint(byte[] bytes, WebComponentType componentType)
        {
            if (componentType == WebComponentType.UnsignedShort)
            {
                return BinaryHelper.ToVector4UShort(bytes);
            }

            if (componentType == WebComponentType.UnsignedByte)
            {
                return BinaryHelper.ToVector4UByte(bytes);
            }

            throw new Exception($"Invalid componentType:{componentType}");
        }


        /// <summary>
        /// Blend shapes need both targets and extras.targetNames with matching lengths; otherwise
        /// the primitive adds none. The deltas go to the primitive's vertices, which start at
        /// offset in the merged vertex list; the other vertices get zero deltas.
        /// </summary>
        private void ReadBlendShape(VRMParserCore core, Mesh mesh, JToken primitive, int offset)
        {
            if (primitive["targets"] == null) return;
            if (primitive["extras"] == null) return;
            if (primitive["extras"]["targetNames"] == null) return;

            var targets = primitive["targets"].ToObject<MeshChunk.Primitives.TargetData[]>();
            var targetNames = primitive["extras"]["targetNames"].ToObject<string[]>();
            if (targetNames.Length != targets.Length) return;
            for (int i = 0; i < targetNames.Length; i++)
            {
                string bsName = targetNames[i];

                // A name already on the mesh is skipped, so when several primitives carry the same
                // target names, only the first primitive's deltas are stored.
                if (mesh.GetBlendShapeIndex(bsName) == -1)
                {
                    var target = targets[i];
                    var vBytes = BinaryHelper.GetBytesByAccessors(core, target.POSITION);
                    var nBytes = BinaryHelper.GetBytesByAccessors(core, target.NORMAL);

                    // Example: with offset 100 and a 50-vertex target, elements 100 to 149 receive
                    // the deltas and every other element keeps its default of zero.
                    var points = new Vector3[mesh.vertexCount];
                    var normals = new Vector3[mesh.vertexCount];
                    BinaryHelper.ToVector3List(vBytes).CopyTo(points, offset);
                    BinaryHelper.ToVector3List(nBytes).CopyTo(normals, offset);
                    Vector3[] tangents = new Vector3[points.Length];
                    for (int j = 0; j < points.Length; j++)
                    {
                        tangents[j] = Vector3.zero;
                    }

                    // Each shape gets a single frame at weight 100, with zero tangent deltas.
                    mesh.AddBlendShapeFrame(bsName, 100, points, normals, tangents);
                }
            }
        }

        /// <summary>
        /// Reads an index accessor as 16- or 32-bit unsigned values and adds offset to each, so the
        /// indices refer to the merged vertex list. Example: index 3 with offset 100 becomes 103.
        /// Any other component type throws.
        /// </summary>
        private List<int> GetIndices(VRMParserCore core, int indices, int offset)
        {
            Accessors accessors = BinaryHelper.GetAccessor(core, indices);
            var indexBytes = BinaryHelper.GetBytesByAccessors(core, accessors, out var triangleName,
                out var triangleComponentType);
            if (triangleComponentType == WebComponentType.UnsignedShort)
            {
                return BinaryHelper.ToUInt16List(indexBytes).Select(x => x + offset).ToList();
            }

            if (triangleComponentType == WebComponentType.UnsignedInt)
            {
                return BinaryHelper.ToUInt32List(indexBytes).Select(x => x + offset).ToList();
            }

            throw new Exception($"Invalid indices type:{triangleComponentType}");
        }

        /// <summary>
        /// Swaps the first and third index of each triangle, which reverses its winding and so the
        /// side Unity treats as front-facing. Example: [0,1,2,3,4,5] becomes [2,1,0,5,4,3]. The
        /// list is read in groups of three, so its count is expected to be a multiple of three.
        /// </summary>
        private static List<int> InvertTriangles(List<int> triangles)
        {
            List<int> newTri = new List<int>();
            for (int i = 0; i < triangles.Count; i += 3)
            {
                newTri.Add(triangles[i + 2]);
                newTri.Add(triangles[i + 1]);
                newTri.Add(triangles[i]);
            }

            return newTri;
        }

        /// <summary>
        /// The reader owns its meshes: every mesh in the current list is destroyed, including ones
        /// already returned by GetMesh.
        /// </summary>
        public void Dispose()
        {
            if (_meshes != null)
            {
                foreach (var mesh in _meshes)
                {
                    UnityEngine.Object.DestroyImmediate(mesh);
                }
            }
        }

        /// <summary>
        /// Pairs the joints and weights at each vertex position into one BoneWeight; the count
        /// follows joints, so weights needs at least as many entries.
        /// </summary>
        public List<BoneWeight> ReadWeights(List<Vector4UShort> joints, List<Vector4> weights)
        {
            int count = joints.Count;
            List<BoneWeight> boneWeights = new List<BoneWeight>();
            for (int i = 0; i < count; i++)
            {
                var joint = joints[i];
                var weight = weights[i];

                var boneWeight = new BoneWeight()
                {
                    boneIndex0 = joint.x,
                    boneIndex1 = joint.y,
                    boneIndex2 = joint.z,
                    boneIndex3 = joint.w,

                    weight0 = weight.x,
                    weight1 = weight.y,
                    weight2 = weight.z,
                    weight3 = weight.w
                };
                boneWeights.Add(boneWeight);
            }

            return boneWeights;
        }

        /// <summary>
        /// Throws for an index outside the current mesh list.
        /// </summary>
        public Mesh GetMesh(int meshIndex)
        {
            return _meshes[meshIndex];
        }

        /// <summary>
        /// Returns the stored list itself rather than a copy, and throws for an index outside the
        /// current mesh list.
        /// </summary>
        public IEnumerable<int> GetMaterialList(int meshIndex)
        {
            return _mesh2Materials[_meshes[meshIndex]];
        }
    }
}
