/*
 * Reads the cube map list from a binary stream and builds one Cubemap for each entry. Reading
 * happens only from Version42 onward. For each entry, Read takes a name and some size fields, then
 * assembles six PNG faces from srcPath/tex_cube/<name>. The resulting cubemaps are kept in a
 * shared list. GetCubemap indexes that list, and Dispose destroys the cubemaps in it, so Dispose
 * belongs after the cubemaps are no longer used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ALVERIX.SolvaZo.AssetGenerator
{
    public class HEOCubeMapListReader : IDisposable
    {
        public IEnumerable<Cubemap> Cubemaps => _cubemaps;
        private List<Cubemap> _cubemaps = new List<Cubemap>();
        private string _sampleTextureFolder;

        /// <summary>
        /// [cube map リスト]
        /// 1. 個数: int32
        /// </summary>
        public void Read(BinaryReader reader, string srcPath, HEOVersion version)
        {
            // バージョンに応じて変わる
            if (version < HEOVersion.Version42)return;
            //1. 個数: int32
            _cubemaps = new List<Cubemap>();
            // All face images for every entry are looked up beneath this one folder, in a
            // subfolder named after the entry.
            _sampleTextureFolder = Path.Combine(srcPath, "tex_cube");
            var count = reader.ReadInt32();
            for (var i = 0; i < count; i++)
            {
                //2. 名前ポインタ長: int32
                //3. 名前: utf8 string
                var name=reader.ReadNullTerminatedString();
                //4. テクスチャサイズ: int32
                reader.ReadInt32();
                var textureSizes = new int[4];
                //5. 反射しない丸め付きキューブマップの方向視界率: int8 * 4
                for (var k = 0; k < 4; k++)
                {
                    // Each byte is widened to an int, so every stored value lies in 0 to 255.
                    textureSizes[k]=reader.ReadByte();
                }

                //テクスチャの読み込みはtexcube生成時と同じフォルダ直下にcubemap_index番号.pngで保存されている
                var subFolder = Path.Combine(_sampleTextureFolder, name);
                Cubemap cubemap = null;
                
                // Faces are loaded from cubemap_0.png to cubemap_5.png, and k is cast to
                // CubemapFace, so 0 fills PositiveX and 5 fills NegativeZ.
                for(var k = 0; k < 6; k++)
                {
                    //キューブマップのテクスチャファイル名
                    var fileName = "cubemap_" + k + ".png";
                    var tex = BinaryHelper.GetTexture(Path.Combine(subFolder, fileName));

                    // The first face decides the cubemap's size and format, so the other five PNGs
                    // are expected to have the same width and format.
                    if (cubemap == null)
                    {
                        // Cubemapの生成
                        cubemap = new Cubemap(tex.width, tex.format,false);
                    }
                    
                    // PNGからピクセルデータを取り出し
                    var pixels = tex.GetPixels();
                    cubemap.SetPixels(pixels, (CubemapFace)k);
                    // The loaded texture is destroyed once its pixels are copied, so only the
                    // cubemap stays alive.
                    UnityEngine.Object.DestroyImmediate(tex);
                }

                // Apply uploads the pixels set above, and the faces do not reach the GPU without
                // it.
                cubemap.Apply();
                _cubemaps.Add(cubemap);
            }
        }

        public void Dispose()
        {
            if (_cubemaps != null)
            {
                foreach (var cubemap in _cubemaps)
                {
                    UnityEngine.Object.DestroyImmediate(cubemap);
                }
                _cubemaps.Clear();
            }
        }

        public Cubemap GetCubemap(int index)
        {
            // An out-of-range index returns null rather than throwing; for example, index 3 with
            // three cubemaps loaded gives null.
            if (index < 0 || index >= _cubemaps.Count)
            {
                return null;
            }
            return _cubemaps[index];
        }
    }
}
