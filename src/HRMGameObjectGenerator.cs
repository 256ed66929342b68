/*
 * Loads an HRM or HLTF file in three steps. It skips the four-character header, lets HLTFLoader
 * read the JSON part, and builds the scene from the glTF bytes GetData returns, using the VRM
 * builder.
 */
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

//hrm用のGAmeObjectGenerator
namespace ALVERIX.SolvaZo.AssetGenerator
{
    class HRMGameObjectGenerator : IGenerator
    {
        GameObject IGenerator.Generate(string path)
        {
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read);
                
                using var reader = new BinaryReader(stream);
                var header = new string(reader.ReadChars(4));
                var loader = new HLTFLoader(reader);
                // A failed JSON read throws ParseException with the file path as its message.
                if (!loader.ReadJson())
                {
                    throw new ParseException(path);
                }

                using var gltfStream = new MemoryStream(loader.GetData());
                // VRM Deserialize
                return VRMGameObjectFromStream.Generate(gltfStream);

            }
        }

        Task<GameObject>IGenerator.GenerateAsync(string path)
        {
            // Runs synchronously and returns an already completed task.
            return Task.FromResult(((IGenerator)this).Generate(path));
        }
    }

}
