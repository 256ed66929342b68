/*
 * Converts between binary data and Unity types for loading model data. BinaryReader extensions
 * decode vectors, colors, bone weights and whole meshes from a custom stream layout, including
 * meshes built from Draco-compressed submeshes that are decoded one by one and joined into a
 * single Mesh. VRMParserCore extensions look up accessors and buffer views in the JSON chunk and
 * copy the matching byte range out of a binary chunk. The byte[] extensions then turn those slices
 * into typed lists, and some of them convert axes, such as ToUVList mirroring v and ToVector3List
 * negating z. The class holds no state besides one constant byte table, but within a stream each
 * reader method must be called in the exact order the data was written.
 */
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using Accessors = ALVERIX.SolvaZo.AssetGenerator.VRMSpecification.Accessors;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using BufferView = ALVERIX.SolvaZo.AssetGenerator.VRMSpecification.BufferView;
using Unity.Collections;
using WebComponentType = ALVERIX.SolvaZo.AssetGenerator.WebComponentType;
using System.Threading.Tasks;

namespace ALVERIX.SolvaZo.AssetGenerator
{
    public static class BinaryHelper
    {
        /// <summary>
        /// Eight fixed bytes that HeadExchange writes over the start of an image file's contents
        /// before GetTexture hands them to Unity for decoding.
        /// </summary>
        private static readonly byte[] PNG_HEAD = {137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>
        /// Overwrites bytes 0 to 7 of the array in place with PNG_HEAD. An array shorter than eight
        /// bytes throws IndexOutOfRangeException part-way, after the bytes that fit have already
        /// been changed.
        /// </summary>
        public static void HeadExchange(this byte[] bytes){
            for(int i = 0; i < PNG_HEAD.Length; i++){
                bytes[i] = PNG_HEAD[i];
            }
        }
        /// <summary>
        /// Read floating points of vector2.
        ///
        /// x, y
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        ///
        public static Vector2 ReadVector2(this BinaryReader reader)
        {
            // Consumes 8 bytes: two little-endian 4-byte floats, x before y.
            var x = reader.ReadSingle();
            var y = reader.ReadSingle();
            return new Vector2(x, y);
        }

        /// <summary>
        /// Read floating points of vector3.
        ///
        /// x, y, z
        /// </summary>
        public static Vector3 ReadVector3(this BinaryReader reader)
        {
            // Consumes 12 bytes in x, y, z order, the same layout WriteVector3 produces, so the
            // two round-trip.
            var x = reader.ReadSingle();
            var y = reader.ReadSingle();
            var z = reader.ReadSingle();
            return new Vector3(x, y, z);
        }

        /// <summary>
        /// Read floating points of quaternion.
        ///
        /// x, y, z, w
        /// </summary>
        public static Quaternion ReadQuaternion(this BinaryReader reader)
        {
            // Consumes 16 bytes. The components are taken as stored and are not normalized,
            // matching WriteQuaternion's x, y, z, w order.
            var x = reader.ReadSingle();
            var y = reader.ReadSingle();
            var z = reader.ReadSingle();
            var w = reader.ReadSingle();
            return new Quaternion(x, y, z, w);
        }

        /// <summary>
        /// Read the bytes up to a 0 byte or the end of the stream, decoded as UTF-8; the 0 byte is
        /// consumed.
        /// </summary>
        public static string ReadNullTerminatedString(this BinaryReader reader)
        {
            var bytes = new List<byte>();
            byte value;
            // The position check runs before ReadByte, so a string that runs to the end of the
            // stream ends cleanly instead of throwing EndOfStreamException. This requires a
            // seekable stream, because Position and Length are read for every byte.
            while (reader.BaseStream.Position < reader.BaseStream.Length && (value = reader.ReadByte()) != 0)
            {
                bytes.Add(value);
            }
            // Bytes are collected first and decoded once, so multi-byte UTF-8 characters decode as
            // whole characters.
            return System.Text.Encoding.UTF8.GetString(bytes.ToArray());
        }

        /// <summary>
        /// Read an int32, or 0 where the stream has ended (optional sections of older files).
        /// </summary>
        public static int TryReadInt32(this BinaryReader reader)
        {
            // Checks only that at least one byte remains, so a stream with one to three bytes left
            // still calls ReadInt32, which then throws EndOfStreamException.
            return reader.BaseStream.Position < reader.BaseStream.Length ? reader.ReadInt32() : 0;
        }

        /// <summary>
        /// Read floating points of quaternion.
        ///
        /// x, y ,z, w
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        public static Vector4 ReadVector4(this BinaryReader reader)
        {
            // Uses the same 16-byte layout as ReadQuaternion but returns a Vector4. ToVector4List
            // and the float branch of ToColors depend on it.
            var x = reader.ReadSingle();
            var y = reader.ReadSingle();
            var z = reader.ReadSingle();
            var w = reader.ReadSingle();
            return new Vector4(x, y, z, w);
        }

        /// <summary>
        /// Read byte of color.
        ///
        /// r, g, b, a
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        public static Color32 ReadColor32(this BinaryReader reader)
        {
            // Consumes 4 bytes, one per channel, each in the range 0 to 255.
            var r = reader.ReadByte();
            var g = reader.ReadByte();
            var b = reader.ReadByte();
            var a = reader.ReadByte();

            return new Color32(r, g, b, a);
        }

        /// <summary>
        /// Read floating points of color.
        ///
        /// r, g, b, a
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        public static Color ReadColor(this BinaryReader reader)
        {
            // Consumes 16 bytes. Values are used as given, so channels outside 0 to 1 pass through
            // unclamped.
            var r = reader.ReadSingle();
            var g = reader.ReadSingle();
            var b = reader.ReadSingle();
            var a = reader.ReadSingle();

            return new Color(r, g, b, a);
        }

        /// <summary>
        /// Read BoneWeight.
        ///
        /// boneIndex0, boneIndex1, boneIndex2, boneIndex3, weight0, weight1, weight2, weight3
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        public static BoneWeight ReadBoneWeight(this BinaryReader reader)
        {
            var bw = new BoneWeight();

            // Consumes 24 bytes: four 2-byte signed bone indices widened into the int fields, then
            // four 4-byte weights. The weights are not renormalized here.
            bw.boneIndex0 = reader.ReadInt16();
            bw.boneIndex1 = reader.ReadInt16();
            bw.boneIndex2 = reader.ReadInt16();
            bw.boneIndex3 = reader.ReadInt16();
            bw.weight0 = reader.ReadSingle();
            bw.weight1 = reader.ReadSingle();
            bw.weight2 = reader.ReadSingle();
            bw.weight3 = reader.ReadSingle();

            return bw;
        }

        /// <summary>
        /// Get Texture.
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public static Texture2D GetTexture(string filePath)
        {
            // Starts as a 1 by 1 placeholder. LoadImage replaces its size and pixels with those of
            // the decoded image.
            var tex = new Texture2D(1, 1);
            tex.name = Path.GetFileNameWithoutExtension(filePath);
            using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            // The whole file is read into memory at once, with the buffer sized from the stream
            // length.
            var bytes = new byte[fileStream.Length];
            fileStream.Read(bytes, 0, bytes.Length);
            // The header is overwritten before decoding, so the file's own first eight bytes are
            // replaced whatever they held. A file under eight bytes throws here.
            BinaryHelper.HeadExchange(bytes);
            tex.LoadImage(bytes);

            return tex;
        }

        /// <summary>
        /// Read Mesh.
        /// </summary>
        /// <param name="reader"></param>
        /// <returns></returns>
        public static Mesh ReadMesh(this BinaryReader reader)
        {
            var mesh = new Mesh();

            // Layout read here: vertex count, six header bytes, interleaved per-vertex data, a
            // bounding box, then the submesh index lists.
            int vertexCount = reader.ReadInt32();
            // Only a byte equal to 1 counts as true; any other value, such as 2, reads as false.
            var hasNormal = reader.ReadByte() == 1;
            var hasTangent = reader.ReadByte() == 1;
            // The remaining four header bytes are consumed and not interpreted, which keeps this
            // header the same six bytes wide as the one in the overload that takes
            // materialIndices.
            reader.ReadByte();
            reader.ReadByte();
            reader.ReadByte();
            reader.ReadByte();

            var vertexArray = new List<Vector3>();
            var normalArray = new List<Vector3>();
            var tangentArray = new List<Vector4>();

            // Per-vertex data is interleaved: each position is followed by its normal and then its
            // tangent when flagged. The flags therefore set the stride, for example 12 bytes with
            // no flags and 36 bytes with both.
            for (int index = 0; index < vertexCount; index++)
            {
                vertexArray.Add(reader.ReadVector3());
                if (hasNormal) normalArray.Add(reader.ReadVector3());
                if (hasTangent) tangentArray.Add(reader.ReadVector3());
            }

            // The bounding box is read to move the stream on to the submesh count. SetIndices
            // below recomputes the bounds.
            var minimum = reader.ReadVector3();
            var maximum = reader.ReadVector3();

            // A 16-bit index mesh holds at most 65535 vertices.
            if (vertexCount > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            // The format must be switched to 32-bit before SetVertices, because assigning more
            // than 65535 vertices to a 16-bit mesh is rejected.
            mesh.SetVertices(vertexArray);

            // Without normals the list stays empty and is not set. Normals are computed at the end
            // instead, once the triangles exist.
            if (hasNormal){
                mesh.SetNormals(normalArray);
            }

            // Index width in the stream follows the vertex count. Up to 65536 vertices, each index
            // takes 2 unsigned bytes; above that, 4 signed bytes. For example, 70000 vertices
            // means 4-byte indices.
            var indices16Bit = vertexCount <= 65536;

            var subMeshCount = reader.ReadInt32();
            // Setting subMeshCount before SetIndices gives every index i in the loop a slot to
            // write into.
            mesh.subMeshCount = subMeshCount;

            for (var i = 0; i < subMeshCount; i++)
            {
                var submeshIndexList = new List<int>();

                int indicesCount = reader.ReadInt32();
                for (int index = 0; index < indicesCount; index++)
                {
                    int vertexIndex;
                    if (indices16Bit)
                    {
                        vertexIndex = reader.ReadUInt16();
                    }
                    else
                    {
                        vertexIndex = reader.ReadInt32();
                    }

                    submeshIndexList.Add(vertexIndex);
                }

                // Indices are treated as triangle lists, so each count is expected to be a
                // multiple of three. The last argument recomputes bounds from the vertices.
                mesh.SetIndices(submeshIndexList, MeshTopology.Triangles, i, true);
            }

            // Runs after all submesh indices are set, because normals are derived from the
            // triangles.
            if (!hasNormal){
                mesh.RecalculateNormals();
            }

            return mesh;
        }

        // 複数の Mesh インスタンスを一つの Mesh に結合する。
        //  vertices -> configの形式に従い、uv、normal等もone meshに格納する前提
        //  indices -> 0~vertices.Count としているため、indicesは常に内部で続き番号
        private static Mesh JoinDracoMesh(List<Mesh> dracoSubMeshList)
        {
            var mesh = new Mesh();

            // The first pass sizes the shared buffers. Entries that are null or hold other than
            // exactly one submesh are skipped here and in both later passes, so all three loops
            // agree on which meshes count.
            var totalVertexCount = 0;
            for (var i = 0; i < dracoSubMeshList.Count; i++)
            {
                var dracoSubMesh = dracoSubMeshList[i];
                if(dracoSubMesh == null || dracoSubMesh.subMeshCount != 1){
                    continue;
                }
                totalVertexCount += dracoSubMesh.vertices.Count();
            }
            // With nothing usable, including an empty list, the method throws rather than
            // returning an empty mesh.
            if(totalVertexCount == 0){
                throw new InvalidOperationException("No vertices in draco sub meshes.");
            }

            // These Temp allocations are freed by the Dispose calls below, after ToArray has
            // copied them into managed arrays for the Mesh setters.
            var meshVertices = new NativeArray<Vector3>(totalVertexCount, Allocator.Temp);
            var meshNormals = new NativeArray<Vector3>(totalVertexCount, Allocator.Temp);
            var meshTangents = new NativeArray<Vector4>(totalVertexCount, Allocator.Temp);

            var meshUv = new NativeArray<Vector2>(totalVertexCount, Allocator.Temp);
            var meshUv2 = new NativeArray<Vector2>(totalVertexCount, Allocator.Temp);

            // vertexCount is the running write offset. With inputs of 100 and 50 vertices, the
            // second mesh is copied starting at element 100.
            var vertexCount = 0;
            for (var i = 0; i < dracoSubMeshList.Count; i++)
            {
                var dracoSubMesh = dracoSubMeshList[i];
                if(dracoSubMesh == null || dracoSubMesh.subMeshCount != 1){
                    continue;
                }

                // Each attribute is copied only where the submesh has it. A missing attribute
                // leaves its range zero-filled, since NativeArray memory is cleared by default.
                if (dracoSubMesh.vertices.Count() != 0)
                    NativeArray<Vector3>.Copy(dracoSubMesh.vertices, 0, meshVertices, vertexCount, dracoSubMesh.vertices.Length);
                if (dracoSubMesh.normals.Count() != 0)
                    NativeArray<Vector3>.Copy(dracoSubMesh.normals, 0, meshNormals, vertexCount, dracoSubMesh.normals.Length);
                if (dracoSubMesh.tangents.Count() != 0)
                    NativeArray<Vector4>.Copy(dracoSubMesh.tangents, 0, meshTangents, vertexCount, dracoSubMesh.tangents.Length);
                if (dracoSubMesh.uv.Count() != 0)
                    NativeArray<Vector2>.Copy(dracoSubMesh.uv, 0, meshUv, vertexCount, dracoSubMesh.uv.Length);
                if (dracoSubMesh.uv2.Count() != 0)
                    NativeArray<Vector2>.Copy(dracoSubMesh.uv2, 0, meshUv2, vertexCount, dracoSubMesh.uv2.Length);

                vertexCount += dracoSubMesh.vertices.Count();
            }

            // As in ReadMesh, 32-bit indices must be chosen before the vertices are set.
            if (totalVertexCount > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            // All five attribute streams are set with totalVertexCount entries, so every vertex
            // gets normals, tangents and two UV sets even where its submesh supplied none.
            mesh.SetVertices(meshVertices.ToArray());
            mesh.SetNormals(meshNormals.ToArray());
            mesh.SetTangents(meshTangents.ToArray());

            mesh.SetUVs(0, meshUv.ToArray());
            mesh.SetUVs(1, meshUv2.ToArray());

            meshVertices.Dispose();
            meshNormals.Dispose();
            meshTangents.Dispose();
            meshUv.Dispose();
            meshUv2.Dispose();

            // indexOffset mirrors vertexCount above. Each submesh's indices, numbered from zero
            // within that submesh, are shifted by the number of vertices placed before it, so
            // index 0 of the second mesh in the example becomes 100.
            var indexOffset = 0;
            // Set to the full list length so that submesh i matches list position i, and therefore
            // material index i from ReadDracoMesh, even when skipped entries leave empty slots.
            mesh.subMeshCount = dracoSubMeshList.Count;

            for (var i = 0; i < dracoSubMeshList.Count; i++)
            {
                var dracoSubMesh = dracoSubMeshList[i];
                if(dracoSubMesh == null || dracoSubMesh.subMeshCount != 1){
                    continue;
                }

                var indices = dracoSubMesh.GetIndices(0);
                for (var indexIndex = 0; indexIndex < indices.Length; indexIndex++)
                {
                    indices[indexIndex] += indexOffset;
                }
                // Uses the default bounds recalculation, which works because all vertices were set
                // earlier.
                mesh.SetIndices(indices, MeshTopology.Triangles, i);
                indexOffset += dracoSubMesh.vertices.Count();
            }
            return mesh;
        }

        public static async Task<(Mesh, List<int>)> ReadDracoMesh(this BinaryReader reader)
        {
            var materialIndices = new List<int>();
            // Stream layout per submesh: two skipped 4-byte values, a size-prefixed Draco blob, a
            // count of 12-byte records that are skipped, and a material index. A bounding box
            // follows the last submesh.
            var submeshCount = reader.ReadInt32();

            var dracoSubMeshList = new List<Mesh>();
            var subIndex = 0;
            while(subIndex < submeshCount){
                reader.ReadUInt32(); // submeshSize
                reader.ReadUInt32(); // vertexCount

                var meshSize = reader.ReadInt32();
                var bytes = reader.ReadBytes(meshSize);
                // Each blob is awaited before the next read, so the reader always advances in
                // stream order. A null result is still added, which keeps list positions aligned
                // with materialIndices, and JoinDracoMesh skips it.
                var dracoSubMesh = await Draco.DracoDecoder.DecodeMesh(bytes);
                dracoSubMeshList.Add(dracoSubMesh);

                var IndicesValCount = reader.ReadInt32();
                // Each record is three 4-byte values that are read only to step past them; a count
                // of 2 skips 24 bytes.
                for (var j = 0; j < IndicesValCount; j++)
                {
                    reader.ReadInt32();
                    reader.ReadUInt32();
                    reader.ReadInt32();
                }

                var materialIndex = reader.ReadInt32();
                materialIndices.Add(materialIndex);
                subIndex++;
            }

            // Joining happens before the bounding box is read, which works because JoinDracoMesh
            // does not use the reader.
            var mesh = JoinDracoMesh(dracoSubMeshList);

            // Read so that the stream ends up past this mesh's data for whatever follows.
            var min = reader.ReadVector3();
            var max = reader.ReadVector3();

            // materialIndices has one entry per submesh read, in stream order, matching the joined
            // mesh's submesh numbers.
            return (mesh, materialIndices);
        }

        public static Vector4 ReadVector4Int(this BinaryReader reader)
        {
            // Reads four 4-byte ints and widens each to float. Values above 16777216 in magnitude
            // can lose precision; for example, 16777217 becomes 16777216.
            var x = (float)reader.ReadInt32();
            var y = (float)reader.ReadInt32();
            var z = (float)reader.ReadInt32();
            var w = (float)reader.ReadInt32();
            return new Vector4(x, y, z, w);
        }

        public static Mesh ReadMesh(this BinaryReader reader, out List<int> materialIndices)
        {
            var mesh = new Mesh();

            // Filled with one material index per submesh, in submesh order.
            materialIndices = new List<int>();

            // Same six-byte header as the other ReadMesh overload, but here all six flags are
            // used.
            int vertexCount = reader.ReadInt32();
            var hasNormal = reader.ReadByte() == 1;
            var hasTangent = reader.ReadByte() == 1;
            var hasUv = reader.ReadByte() == 1;
            var hasUv2 = reader.ReadByte() == 1;
            var hasColor = reader.ReadByte() == 1;
            var hasBoneWeight = reader.ReadByte() == 1;

            var vertexArray = new List<Vector3>();
            var normalArray = new List<Vector3>();
            var tangentArray = new List<Vector4>();
            var uv1Array = new List<Vector2>();
            var uv2Array = new List<Vector2>();
            var colorArray = new List<Color>();
            var weightArray = new List<BoneWeight>();

            // Data is interleaved per vertex in flag order. With every flag set, one vertex takes
            // 12+12+12+8+8+4+24 = 80 bytes.
            for (int index = 0; index < vertexCount; index++)
            {
                vertexArray.Add(reader.ReadVector3());
                if (hasNormal) normalArray.Add(reader.ReadVector3());
                // Tangents are stored as three floats; the implicit Vector3 to Vector4 conversion
                // sets w to 0.
                if (hasTangent) tangentArray.Add(reader.ReadVector3());
                if (hasUv)
                {
                    var uv = reader.ReadVector2();
                    // The v coordinate is mirrored, so a stored 0.25 becomes 0.75.
                    uv.y = 1 - uv.y;
                    uv1Array.Add(uv);
                }
                if (hasUv2)
                {
                    var uv = reader.ReadVector2();
                    uv.y = 1 - uv.y;
                    uv2Array.Add(uv);
                }
                // Colors are stored as four bytes and converted to Color when added, with each
                // channel divided by 255.
                if (hasColor) colorArray.Add(reader.ReadColor32());
                if (hasBoneWeight) weightArray.Add(reader.ReadBoneWeight());
            }

            // The bounds are read to reach the submesh count; SetIndices recomputes them.
            var minimum = reader.ReadVector3();
            var maximum = reader.ReadVector3();

            if (vertexCount > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(vertexArray);
            // Normals and tangents are set even when their lists are empty. This overload has no
            // RecalculateNormals fallback.
            mesh.SetNormals(normalArray);
            mesh.SetTangents(tangentArray.ToArray());
            mesh.SetUVs(0, uv1Array);
            mesh.SetUVs(1, uv2Array);

            // Same index width rule as the other overload: 2-byte unsigned indices up to 65536
            // vertices, 4-byte signed indices above that.
            var indices16Bit = vertexCount <= 65536;

            int subMeshCount = reader.ReadInt32();
            mesh.subMeshCount = subMeshCount;

            for (int i = 0; i < subMeshCount; i++)
            {
                var submeshIndexList = new List<int>();

                // Each submesh record here starts with its material index, which the record in the
                // other ReadMesh overload does not have.
                var materialIndex = reader.ReadInt32();
                materialIndices.Add(materialIndex);

                var indicesCount = reader.ReadInt32();
                for (int index = 0; index < indicesCount; index++)
                {
                    int vertexIndex;
                    if (indices16Bit)
                    {
                        vertexIndex = reader.ReadUInt16();
                    }
                    else
                    {
                        vertexIndex = reader.ReadInt32();
                    }

                    submeshIndexList.Add(vertexIndex);
                }

                mesh.SetIndices(submeshIndexList, MeshTopology.Triangles, i, true);
            }

            // The blend-shape section follows directly after the last submesh. It must be consumed
            // here to leave the stream at the next item.
            ReadBlendShape(reader, mesh);

            return mesh;
        }

        public static void ReadBlendShape(BinaryReader reader, Mesh mesh)
        {
            var blendShapeCount = reader.ReadInt32();
            for (var index = 0; index < blendShapeCount; index++)
            {
                var name = reader.ReadNullTerminatedString();

                // Reads one 12-byte vector per vertex of mesh, so the mesh must already hold the
                // vertex count used when the data was written. Two shapes on a 100-vertex mesh
                // consume two names plus 2400 bytes.
                for (var sub = 0; sub < mesh.vertexCount; sub++)
                {
                    reader.ReadVector3();
                }
            }
        }

        /// <summary>
        /// Get bytes from Accessors.
        /// </summary>
        /// <param name="core"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static byte[] GetBytesByAccessors(this VRMParserCore core, int index)
        {
            // Looks up the accessor by position and discards the type information that the full
            // overload returns.
            var accessor = core.GetAccessor(index);
            string type;
            WebComponentType compType;
            return core.GetBytesByAccessors(accessor, out type, out compType);
        }
        public static byte[] GetBytesByAccessors(this VRMParserCore core, int index, out string type, out WebComponentType componentType)
        {
            var accessor = core.GetAccessor(index);
            return core.GetBytesByAccessors(accessor, out type, out componentType);
        }

        public static Accessors GetAccessor(this VRMParserCore core, int index)
        {
            // Takes the accessors array from the JSON chunk, re-serializes the entry at index to
            // text and deserializes it into Accessors. An index outside the array throws.
            return JsonConvert.DeserializeObject<Accessors>(((core.GetJSONChunk().GetProperty("accessors") as JArray)[index]).ToString());
        }

        public static byte[] GetBytesByAccessors(this VRMParserCore core, Accessors accessor, out string type, out WebComponentType compType)
        {
            var jsonChunk = core.GetJSONChunk();
            var bufferViewIndex = accessor.bufferView;
            var accessorByteOffset = accessor.byteOffset;
            var accessorCount = accessor.count;
            type = accessor.type;
            compType = (WebComponentType)accessor.componentType;
            // The byte size is count times components times component width; for example, 100 VEC3
            // floats give 100 * 3 * 4 = 1200. An unknown type or component type makes the size 0
            // and yields an empty array.
            var accessorBufferSize = accessorCount * ComponentCount(type) * ComponentTypeLength(compType);

            var bufferView = (jsonChunk.GetProperty("bufferViews") as JArray)[bufferViewIndex];
            // A missing byteOffset counts as 0.
            var bufferViewByteOffset = bufferView["byteOffset"]?.Value<int>() ?? 0;
            var bufferIndex = bufferView["buffer"].Value<int>();

            // Binary chunks are looked up at buffer index plus one, so buffer 0 is chunk 1.
            var buffer = core.GetChunk<BinaryChunk>(bufferIndex + 1).binaryData;
            // Data starts at the buffer view's offset plus the accessor's own offset, for example
            // 64 + 12 = 76. Array.Copy throws if the range runs past the end of the chunk.
            var offset = bufferViewByteOffset + accessorByteOffset;
            var bytes = new byte[accessorBufferSize];
            Array.Copy(buffer, offset, bytes, 0, accessorBufferSize);

            return bytes;
        }

        /// <summary>
        /// Get bytes from BufferView.
        /// </summary>
        /// <param name="core"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        public static byte[] GetBytesWithBufferView(this VRMParserCore core, int index)
        {
            var jsonChunk = core.GetJSONChunk();
            var bufferViewList = jsonChunk.GetProperty("bufferViews") as JArray;

            var bufferView = bufferViewList[index];

            // Unlike the accessor path, the whole byteLength of the view is copied, and a missing
            // byteOffset counts as 0.
            var byteOffset = bufferView["byteOffset"]?.Value<int>() ?? 0;
            var bufferID = bufferView["buffer"].Value<int>();
            var byteLength = bufferView["byteLength"].Value<int>();

            // Uses the same buffer-to-chunk mapping as GetBytesByAccessors: buffer index plus one.
            var buffer = core.GetChunk<BinaryChunk>(bufferID + 1).binaryData;

            var bytes = new byte[byteLength];
            Array.Copy(buffer, byteOffset, bytes, 0, byteLength);

            return bytes;
        }

        public static byte[] GetBytesWithBufferView(this VRMParserCore core, BufferView bufferView)
        {
            // Typed counterpart of the index overload, using the same offset, buffer and length
            // fields and the same chunk mapping.
            var byteOffset = bufferView.byteOffset;
            var bufferID = bufferView.buffer;
            var byteLength = bufferView.byteLength;

            var buffer = core.GetChunk<BinaryChunk>(bufferID + 1).binaryData;

            var bytes = new byte[byteLength];
            Array.Copy(buffer, byteOffset, bytes, 0, byteLength);

            return bytes;
        }

        /// <summary>
        /// Convert type name to the number of components per element.
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private static int ComponentCount(string type)
        {
            // Unknown types return 0.
            switch (type)
            {
                case "SCALAR":
                    return 1;
                case "VEC2":
                    return 2;
                case "VEC3":
                    return 3;
                case "VEC4":
                    return 4;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Convert type to byte length.
        ///
        /// e.g. ComponentType.Float -> 4
        /// </summary>
        /// <param name="type"></param>
        /// <returns></returns>
        private static int ComponentTypeLength(WebComponentType type)
        {
            // Signed and unsigned types of the same size share a width. Any other value gives 0,
            // which turns into a zero-byte read in GetBytesByAccessors.
            switch (type)
            {
                case WebComponentType.Byte:
                case WebComponentType.UnsignedByte:
                    return 1;
                case WebComponentType.Short:
                case WebComponentType.UnsignedShort:
                    return 2;
                case WebComponentType.UnsignedInt:
                case WebComponentType.Float:
                    return 4;
                default:
                    return 0;
            }
        }
        /// <summary>
        /// Convert bytes to vector3 list.
        /// This format is 4byte float. x,y z
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>

        public static List<Vector3> ToVector3List(this byte[] bytes)
        {
            var vec3Size = 3 * sizeof(float);
            // Integer division drops a trailing partial vector; for example, 30 bytes yield 2
            // vectors and the last 6 bytes are ignored.
            var len = bytes.Length / vec3Size;
            var dst = new List<Vector3>();
            using (var stream = new MemoryStream(bytes))
            using (var reader = new BinaryReader(stream))
            {
                for (var i = 0; i < len; i++)
                {
                    var vec = reader.ReadVector3();
                    // Z is negated on every vector, so (1, 2, 3) becomes (1, 2, -3).
                    vec.z *= -1;
                    dst.Add(vec);
                }
            }
            return dst;
        }

        public static List<Color> ToColors(this byte[] bytes, WebComponentType type)
        {
            // UnsignedShort colors come in RGBA groups of four. Each value is divided by 65535, so
            // 65535 maps to 1 and 32768 to about 0.5.
            if (type == WebComponentType.UnsignedShort)
            {
                var colorShorts = bytes.ToUInt16List();
                var colors = new List<Color>();
                // The loop steps by four and reads i+1 to i+3, so a value count not divisible by
                // four throws on the last group.
                for (var i = 0; i < colorShorts.Count; i += 4)
                {
                    var r = colorShorts[i] / (float)ushort.MaxValue;
                    var g = colorShorts[i + 1] / (float)ushort.MaxValue;
                    var b = colorShorts[i + 2] / (float)ushort.MaxValue;
                    var a = colorShorts[i + 3] / (float)ushort.MaxValue;
                    colors.Add(new Color(r, g, b, a));
                }
                return colors;
            }
            else if (type == WebComponentType.Float)
            {
                // Float colors are read as Vector4 values and copied channel for channel without
                // clamping.
                var colorFloats = bytes.ToVector4List();
                var colors = new List<Color>();
                for (var i = 0; i < colorFloats.Count; i++)
                {
                    var r = colorFloats[i].x;
                    var g = colorFloats[i].y;
                    var b = colorFloats[i].z;
                    var a = colorFloats[i].w;
                    colors.Add(new Color(r, g, b, a));
                }
                return colors;
            }

            // Any other component type, such as UnsignedByte, throws.
            throw new Exception($"Invalid color type:{type}");
        }

        /// <summary>
        /// Convert bytes to vector2 list.
        ///
        /// This format is 4byte float.
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static List<Vector2> ToVector2List(this byte[] bytes)
        {
            var vec2Size = 2 * sizeof(float);
            // No axis change is made here, unlike in ToUVList; a partial trailing vector is
            // dropped.
            var len = bytes.Length / vec2Size;
            var dst = new List<Vector2>();
            using (var stream = new MemoryStream(bytes))
            using (var reader = new BinaryReader(stream))
            {
                for (var i = 0; i < len; i++)
                {
                    var x = reader.ReadSingle();
                    var y = reader.ReadSingle();
                    dst.Add(new Vector2(x, y));
                }
            }
            return dst;
        }

        public static List<Vector2> ToUVList(this byte[] bytes)
        {
            var vec2Size = 2 * sizeof(float);
            var len = bytes.Length / vec2Size;
            var dst = new List<Vector2>();
            using (var stream = new MemoryStream(bytes))
            using (var reader = new BinaryReader(stream))
            {
                for (var i = 0; i < len; i++)
                {
                    var x = reader.ReadSingle();
                    // Mirrors v as 1 - y, so 0.2 becomes 0.8 and 1.5 becomes -0.5.
                    var y = 1 - reader.ReadSingle();
                    dst.Add(new Vector2(x, y));
                }
            }
            return dst;
        }

        /// <summary>
        /// Convert bytes to vector4 list.
        /// This format is 4byte float.
        /// e.g. [ [x, y, z, w], [x, y, z, w], ....] => [Vector4(x, y, z, w), ....]
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static List<Vector4> ToVector4List(this byte[] bytes)
        {
            var vec4Size = 4 * sizeof(float);
            // Each element takes 16 bytes, so 40 bytes give 2 elements.
            var len = bytes.Length / vec4Size;
            var dst = new List<Vector4>();
            using (var stream = new MemoryStream(bytes))
            using (var reader = new BinaryReader(stream))
            {
                for (var i = 0; i < len; i++)
                {
                    dst.Add(reader.ReadVector4());
                }
            }
            return dst;
        }

        /// <summary>
        /// Convert bytes to int list.
        ///
        /// This format is 4byte int.
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static List<int> ToInt32List(this byte[] bytes)
        {
            var intSize = sizeof(int);
            // Reads signed little-endian ints; trailing bytes short of four are ignored.
            var len = bytes.Length / intSize;
            var dst = new List<int>();
            using (var stream = new MemoryStream(bytes))
            using (var reader = new BinaryReader(stream))
            {
                for (var i = 0; i < len; i++)
                {
                    dst.Add(reader.ReadInt32());
                }
            }
            return dst;
        }

        /// <summary>
        /// Convert bytes to unsigned int list
        ///
        /// This format is 4byte int.
        /// This format is unsigned.
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static List<int> ToUInt32List(this byte[] bytes)
        {
            var intSize = sizeof(uint);
            var len = bytes.Length / intSize;
            var dst = new List<int>();
            using (var stream = new MemoryStream(bytes))
            using (var reader = new BinaryReader(stream))
            {
                for (var i = 0; i < len; i++)
                {
                    // The cast to int is unchecked by default, so values above int.MaxValue come
                    // back negative; for example, 4294967295 becomes -1.
                    dst.Add((int)reader.ReadUInt32());
                }
            }
            return dst;
        }

        public static List<ushort> ToUInt16List(this byte[] bytes)
        {
            var intSize = sizeof(UInt16);
            // Two bytes per value, so an odd byte count drops the last byte.
            var len = bytes.Length / intSize;
            var dst = new List<ushort>();
            using (var stream = new MemoryStream(bytes))
            using (var reader = new BinaryReader(stream))
            {
                for (var i = 0; i < len; i++)
                {
                    dst.Add(reader.ReadUInt16());
                }
            }
            return dst;
        }

        public static List<Vector4UShort> ToVector4UShort(this byte[] bytes)
        {
            // Eight bytes per group of four 2-byte components.
            var vec4Size = 4 * sizeof(UInt16);
            var len = bytes.Length / vec4Size;
            var dst = new List<Vector4UShort>();
            using (var stream = new MemoryStream(bytes))
            using (var reader = new BinaryReader(stream))
            {
                for (var i = 0; i < len; i++)
                {
                    var vector = new Vector4UShort();
                    vector.x = reader.ReadUInt16();
                    vector.y = reader.ReadUInt16();
                    vector.z = reader.ReadUInt16();
                    vector.w = reader.ReadUInt16();
                    dst.Add(vector);
                }
            }
            return dst;
        }

        public static List<Vector4UShort> ToVector4UByte(this byte[] bytes)
        {
            // Four bytes per group. Each byte is stored in the same Vector4UShort element type
            // that ToVector4UShort returns, so callers get one type for both widths.
            var vec4Size = 4 * sizeof(byte);
            var len = bytes.Length / vec4Size;
            var dst = new List<Vector4UShort>();
            using (var stream = new MemoryStream(bytes))
            using (var reader = new BinaryReader(stream))
            {
                for (var i = 0; i < len; i++)
                {
                    var vector = new Vector4UShort();
                    vector.x = reader.ReadByte();
                    vector.y = reader.ReadByte();
                    vector.z = reader.ReadByte();
                    vector.w = reader.ReadByte();
                    dst.Add(vector);
                }
            }
            return dst;
        }
        /// <summary>
        /// Convert JArray to Array
        ///
        /// e.g. [ 0, 1, 2 ....] => [0, 1, 2, ....]
        /// </summary>
        /// <param name="arr"></param>
        /// <typeparam name="T"></typeparam>
        /// <returns></returns>
        public static T[] ConvertToArray<T>(this JArray arr)
        {
            // Each token is converted with Value<T>; a token that cannot convert to T throws.
            return arr.Select(x => x.Value<T>()).ToArray();
        }

        public static Vector3 ToVector3(this float[] floats)
        {
            // Needs at least three elements. Extras are ignored, and a shorter array throws
            // IndexOutOfRangeException.
            return new Vector3(floats[0], floats[1], floats[2]);
        }

        public static Vector4 ToVector4(this float[] floats)
        {
            // Needs at least four elements; extras are ignored.
            return new Vector4(floats[0], floats[1], floats[2], floats[3]);
        }

        public static Quaternion ToQuaternion(this float[] floats)
        {
            // The four components are used as stored and are not normalized.
            return new Quaternion(floats[0], floats[1], floats[2], floats[3]);
        }

        public static float[] ToArray(this Vector2 vector)
        {
            return new float[] { vector.x, vector.y };
        }

        public static float[] ToArray(this Color color)
        {
            // Channel order r, g, b, a matches the order ReadColor reads.
            return new float[] { color.r, color.g, color.b, color.a };
        }

        public static float[] ToArray(this Vector4 vector)
        {
            return new float[] { vector.x, vector.y, vector.z, vector.w };
        }

        public static float[] ToArray(this Quaternion quat)
        {
            return new float[] { quat.x, quat.y, quat.z, quat.w };
        }

        public static float[] ToArray(this Vector3 vector)
        {
            return new float[] { vector.x, vector.y, vector.z };
        }

        public static BinaryWriter WriteVector3(this BinaryWriter writer, Vector3 v)
        {
            // Writes 12 bytes in the order ReadVector3 expects and returns the writer so calls can
            // be chained.
            writer.Write(v.x);
            writer.Write(v.y);
            writer.Write(v.z);
            return writer;
        }

        public static BinaryWriter WriteQuaternion(this BinaryWriter writer, Quaternion q)
        {
            // Writes 16 bytes in x, y, z, w order, the layout ReadQuaternion reads back.
            writer.Write(q.x);
            writer.Write(q.y);
            writer.Write(q.z);
            writer.Write(q.w);
            return writer;
        }
    }
}
