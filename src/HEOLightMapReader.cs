using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ALVERIX.SolvaZo.AssetGenerator
{
    [Serializable]
    public class HEOLightMapReader : IDisposable
    {
        [SerializeField] private List<LightmapData> _lightMap;
        public List<LightmapData> LightMaps => _lightMap;
        
        /// <summary>
        /// [lightmap リスト]
        /// 1. 個数: int32
        /// </summary>
        public void Read(BinaryReader reader, string srcPath)
        {
            // Only the colour texture is set in each LightmapData entry.
            _lightMap = new List<LightmapData>();
            
            //1. 個数: int32
            var lightMapCount = reader.ReadInt32();
            for(var i = 0; i < lightMapCount; i++)
            {
                var data = new LightmapData();
                //2. lightmap 交換可能ファイル名ポインタ长: int32
                //3. lightmap 交換可能ファイル名: utf8 string
                var texName=reader.ReadNullTerminatedString();
                // tex
                var tex = BinaryHelper.GetTexture(Path.Combine(srcPath, "tex", texName));
                data.lightmapColor = tex;
                //4. lightmap バージョン: int32
                //5. lightmap 可用マスク: int8 * 4
                reader.ReadBytes(4);
                _lightMap.Add(data);
            }
            //6. lightmap 非依存ファイル名ポインタ長: int32
            //7. lightmap 非依存ファイル名: utf8 string
            reader.ReadInt32();
            //8. hdr非依存ファイル名ポインタ长: int32
            //9. hdr非依存ファイル名: utf8 string
            reader.ReadInt32();
        }

        public void Dispose()
        {
        }
    }
}
