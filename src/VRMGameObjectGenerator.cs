/*
 * Builds a scene object from a VRM or glTF stream. VRMParserCore parses the stream, and its JSON
 * chunk is deserialized. Textures are read next, then materials: as MToon when TryReadChunk finds
 * material properties, otherwise through the standard path. Meshes and nodes follow. The root
 * object is created last, at identity, and the node reader builds the hierarchy under it.
 * VRMGameObjectGenerator opens a file and passes its stream to this builder.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;


namespace ALVERIX.SolvaZo.AssetGenerator
{
    internal static class VRMGameObjectFromStream
    {
        /// <summary>
        /// The stream is read but not closed by this method; its owner disposes it.
        /// </summary>
        public static GameObject Generate(Stream stream)
        {
            GameObject go = null;
            try
            {
                // VRMデータの読み込みとそれを三角メッシュとマテリアルに変換する事前情報を取得
                var vrm = new VRMParserCore(stream);
                var chunk = JsonConvert.DeserializeObject<VRMChunk>(vrm.GetJSONChunk().JSONText);

                // マテリアル＆テクスチャの読み込み準備
                var textureReader = new HEOTextureListReader();
                textureReader.ReadVRM(chunk, vrm);

                var materialReader = new HEOMaterialReader(HEOVersion.Unused);
                // When TryReadChunk succeeds, the MToon setup receives the texture reader
                // directly; otherwise materials are read first and then set up from the texture
                // reader.
                if (materialReader.TryReadChunk(vrm, out var properties))
                {
                    materialReader.SetMToonMaterial(properties, textureReader);
                }
                else
                {
                    materialReader.ReadVRM(vrm);
                    materialReader.Setup(textureReader);
                }

                var meshReader = new HEOMeshReader();
                meshReader.ReadVRM(vrm);

                var nodeReader = new HEONodeReader(HEOVersion.Unused);
                nodeReader.ReadJson(vrm);
                
                // The root object is created only after all parsing, so a failure before this
                // point leaves nothing to destroy.
                go = new GameObject("ScenePreview");
                go.transform.localPosition = Vector3.zero;
                go.transform.localEulerAngles = Vector3.zero;
                go.transform.localScale = Vector3.one;
                
                nodeReader.SetupJson(go, meshReader, materialReader);

                return go;
            }
            catch (Exception e)
            {
                // Any failure, including one while building the hierarchy, removes the partial
                // root and rethrows as ParseException.
                if (go != default) UnityEngine.Object.DestroyImmediate(go);
                throw new ParseException(e.Message, e);
            }
        }
    }
    
    internal class VRMGameObjectGenerator : IGenerator
    {
        GameObject IGenerator.Generate(string path)
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read);
            return VRMGameObjectFromStream.Generate(stream);
        }

        Task<GameObject>IGenerator.GenerateAsync(string path)
        {
            // Runs synchronously and returns an already completed task.
            return Task.FromResult(((IGenerator)this).Generate(path));
        }
    }
}
