using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ALVERIX.SolvaZo.AssetGenerator
{
    /// <summary>
    /// Reads the scene's reflection probes, each placed as an object under the root.
    /// </summary>
    public class HEOProbeInfoReader
    {
        private readonly List<GameObject> _reflectionProbes = new List<GameObject>();

        public IEnumerable<GameObject> ReflectionProbes => _reflectionProbes;

        /// <summary>
        /// [probe リスト]
        /// 1. 個数: int32
        /// 2. 名前: utf8 string, 3. 位置: float * 3, 4. ボックスサイズ: float * 3
        /// </summary>
        public void Read(BinaryReader reader, GameObject root, string directory)
        {
            var count = reader.ReadInt32();
            for (var i = 0; i < count; i++)
            {
                var go = new GameObject(reader.ReadNullTerminatedString());
                go.transform.SetParent(root.transform);
                go.transform.localPosition = reader.ReadVector3();
                go.AddComponent<ReflectionProbe>().size = reader.ReadVector3();
                _reflectionProbes.Add(go);
            }
        }
    }
}
