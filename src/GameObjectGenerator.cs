/*
 * Chooses a generator from the first four characters of a file and delegates the whole build to
 * it. It throws NotSupportedHeaderException with the path as message when no key matches.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using System.Threading.Tasks;

namespace ALVERIX.SolvaZo.AssetGenerator
{
    public static class GameObjectGenerator
    {
        /// <summary>
        /// Keys must match exactly, including case and the fourth character; HRM. and HLTF both map
        /// to the HRM generator.
        /// </summary>
        static Dictionary<string,IGenerator> s_map = new()
        {
            {"HEO\0", new HEOGameObjectGenerator()},
            {"HRM.", new HRMGameObjectGenerator()},
            {"HLTF", new HRMGameObjectGenerator()},
            {"glTF", new VRMGameObjectGenerator()}
        };

        public static async Task<GameObject> GenerateAsync(string path)
        {
            // Create Stream For Checking Header
            // デコード前に判別用にヘッダーを持ってくる
            using var reader = new StreamReader(path);
            
            // A file shorter than four characters gives a shorter header, which matches no key.
            var buffer = new char[4];
            var readCount = reader.Read(buffer, 0, buffer.Length);
            var header = new string(buffer, 0, readCount);
            if (!s_map.TryGetValue(header, out var generator))
            {
                // ヘッダーが見つからなかった時は例外を
                throw new NotSupportedHeaderException(path);
            }

            // The header reader stays open until the generator's task completes, because its using
            // declaration ends with the method.
            return await generator.GenerateAsync(path);
        }
    }
}
