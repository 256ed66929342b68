/*
 * Reads an HEO binary file whose sections follow a fixed order: header and version, textures,
 * probes, lightmaps, cubemaps, texture settings, nodes, meshes and materials, with an optional
 * bone table after them. Both entry points call the ReadUntil helpers in that order on one
 * BinaryReader, because each helper starts where the previous one stopped. GenerateHEOInformation
 * only reports materials and discards the scene object. GenerateAsync hands the readers to the
 * node reader to build the hierarchy under a ScenePreview object. Any failure destroys the partial
 * object, disposes the node reader and rethrows as ParseException carrying the original exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;

#nullable enable
namespace ALVERIX.SolvaZo.AssetGenerator
{
    public class HEOGameObjectGenerator : IGenerator
    {
        /// <summary>
        /// Returns a map from Material_ plus each material's index to its name followed by its
        /// shader name in parentheses, for example Material_0 to Body(Standard).
        /// </summary>
        public async Task<Dictionary<string, string>> GenerateHEOInformation(string path)
        {
            GameObject? go = default;
            HEONodeReader nodeReader = default!;
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read);
                using var reader = new BinaryReader(stream);
                
                var version = ReadUntilVersion(reader);
                // Versions below Version32 or above Version43 are rejected. The exception is
                // thrown inside try, so callers receive it wrapped in ParseException.
                if (version < HEOVersion.Version32 || version > HEOVersion.Version43)
                {
                    throw new NotSupportedVersionException(path);
                }

                // A root object is needed here because the probe reader takes one.
                go = new GameObject("ScenePreview");
                
                var dir = Path.GetDirectoryName(path);
                
                var textureReader = ReadUntilTexture(reader, dir);
                
                ReadUntilProbe(reader, go, dir);
                
                ReadUntilLightmap(reader, dir);
                
                // The cubemap section is read only to advance the stream, and its reader is
                // disposed at once.
                ReadUntilCubeMap(reader, dir, version).Dispose();
                
                ReadUntilTextureSetting(reader, version);
                
                nodeReader = new HEONodeReader(version);
                nodeReader = await ReadUntilNode(reader, nodeReader, version);
                
                // Meshes are read only so that the stream reaches the material section.
                await ReadUntilMesh(reader, version);
                
                var materialReader = ReadUntilMaterial(reader, version);
                materialReader.Setup(textureReader);

                var materialMap = materialReader.Materials
                    .Select((material, index)=> (index, material.name + "(" + material.shader.name + ")"))
                    .ToDictionary(x => string.Format("Material_{0}", x.index), x => x.Item2);
                    
                // The preview object is destroyed before returning because only the material names
                // are kept.
                if (go != default) GameObject.DestroyImmediate(go);
                nodeReader.Dispose();
                return materialMap;
            }
            catch (Exception e)
            {
                if (go != default) GameObject.DestroyImmediate(go);
                if (nodeReader != default) nodeReader.Dispose();
                
                throw new ParseException(e.Message, e);
            }
        }

        /// <summary>
        /// Synchronous generation is not offered for HEO; GameObjectGenerator calls GenerateAsync.
        /// </summary>
        GameObject IGenerator.Generate(string path)
        {
            throw new NotSupportedException();
        }

        async Task<GameObject>IGenerator.GenerateAsync(string path)
        {
            GameObject? go = default;
            HEONodeReader? nodeReader = default;
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read);
                using var reader = new BinaryReader(stream);
                
                var version = ReadUntilVersion(reader);
                
                if (version < HEOVersion.Version32 || version > HEOVersion.Version43)
                {
                    throw new NotSupportedVersionException(path);
                }

                go = new GameObject("ScenePreview");
                
                // Read Until Materials and Build
                var dir = Path.GetDirectoryName(path);
                var textureReader = ReadUntilTexture(reader, dir);
                var probeReader = ReadUntilProbe(reader, go, dir);
                var lightmapReader = ReadUntilLightmap(reader, dir);
                ReadUntilCubeMap(reader, dir, version).Dispose();
                ReadUntilTextureSetting(reader, version);
                
                nodeReader = new HEONodeReader(version);
                nodeReader = await ReadUntilNode(reader, nodeReader, version);
                
                var meshReader = await ReadUntilMesh(reader, version);
                
                var materialReader = ReadUntilMaterial(reader, version);
                var boneTableReader = new HEOBoneTableReader();
                // The bone table is read only for versions above Version34 and only when bytes
                // remain after the materials.
                if(version > HEOVersion.Version34 && reader.BaseStream.Position < reader.BaseStream.Length) // Maybe, bone table Reading
                {
                     boneTableReader.Read(reader, version);
                }
                // Building starts only after every section is read. Textures are attached to
                // materials before the node reader receives the mesh and material readers and
                // creates the hierarchy under go.
                materialReader.Setup(textureReader);
                nodeReader.Setup(meshReader, materialReader, go, path);
                nodeReader.SetupLightMap(lightmapReader);
                nodeReader.SetupProbe(probeReader);
                
                // On success the caller receives go and nodeReader is not disposed; both are
                // released here only on failure.
                return go;
            }
            catch (Exception e)
            {
                if (go != default) GameObject.DestroyImmediate(go);
                if (nodeReader != default) nodeReader.Dispose();
                
                throw new ParseException(e.Message, e);
            }
        }

        /// <summary>
        /// Skips the four-character magic, reads the version and discards the integer after it,
        /// which leaves the stream at the texture section.
        /// </summary>
        private HEOVersion ReadUntilVersion(BinaryReader reader)
        {
            _ = new string(reader.ReadChars(4));
            var value = reader.ReadInt32();
            _ = reader.ReadInt32();
            return new HEOVersion(value);
        }

        private HEOTextureListReader ReadUntilTexture(BinaryReader reader, string directory)
        {
            var textureReader = new HEOTextureListReader();
            textureReader.Read(reader, directory);
            return textureReader;
        }
        
        private HEOProbeInfoReader ReadUntilProbe(BinaryReader reader, GameObject root, string directory)
        {
            var probeReader = new HEOProbeInfoReader();
            probeReader.Read(reader, root, directory);
            return probeReader;
        }

        private HEOLightMapReader ReadUntilLightmap(BinaryReader reader, string directory)
        {
            var lightmapReader = new HEOLightMapReader();
            lightmapReader.Read(reader, directory);
            return lightmapReader;
        }

        private HEOCubeMapListReader ReadUntilCubeMap(BinaryReader reader, string directory, HEOVersion version)
        {
            var cubeMapReader = new HEOCubeMapListReader();
            cubeMapReader.Read(reader, directory, version);
            return cubeMapReader;
        }

        /// <summary>
        /// Reads and discards settings whose layout grows with the version. At or below Version38
        /// only one integer is read. A version above Version39 but not above Version41 reads five
        /// integers and two Vector4Int values in total.
        /// </summary>
        private void ReadUntilTextureSetting(BinaryReader reader, HEOVersion version)
        {
            _ = reader.ReadInt32();
            if (version > HEOVersion.Version38)
            {
                _ = reader.ReadInt32();
                if (version > HEOVersion.Version39)
                {
                    _ = reader.ReadInt32();
                    _ = reader.ReadInt32();
                    if (version > HEOVersion.Version41)
                    {
                        _ = reader.ReadInt32();
                    }
                }
                BinaryHelper.ReadVector4Int(reader);
                BinaryHelper.ReadVector4Int(reader);
                if (version > HEOVersion.Version41)
                {
                    BinaryHelper.ReadVector4Int(reader);
                }
                if (version > HEOVersion.Version39)
                {
                    _ = reader.ReadInt32();
                }
            }
        }
        
        /// <summary>
        /// Returns the same reader it was given, after that reader has consumed the node section.
        /// </summary>
        private async Task<HEONodeReader> ReadUntilNode(BinaryReader reader, HEONodeReader nodeReader, HEOVersion version)
        {
            await nodeReader.Read(reader, version);
            return nodeReader;
        }

        private async Task<HEOMeshReader> ReadUntilMesh(BinaryReader reader, HEOVersion version)
        {
            var meshReader = new HEOMeshReader();
            await  meshReader.Read(reader, version);
            return meshReader;
        }

        private HEOMaterialReader ReadUntilMaterial(BinaryReader reader, HEOVersion version){
            var materialReader = new HEOMaterialReader(version);
            materialReader.Read(reader);
            return materialReader;
        }
    }
}
