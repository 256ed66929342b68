using System.Collections.Generic;
using System.IO;

namespace ALVERIX.SolvaZo.AssetGenerator
{
    /// <summary>
    /// Reads the bone tables that end files after version 34: lists of node indices.
    /// </summary>
    public class HEOBoneTableReader
    {
        public List<List<int>> BoneTables { get; } = new List<List<int>>();

        /// <summary>
        /// 1. テーブル数: int32, then per table 2. 個数: int32 and 3. ノード番号: int32 * 個数
        /// </summary>
        public void Read(BinaryReader reader, HEOVersion version)
        {
            var tableCount = reader.ReadInt32();
            for (var i = 0; i < tableCount; i++)
            {
                var count = reader.ReadInt32();
                var table = new List<int>();
                for (var j = 0; j < count; j++)
                {
                    table.Add(reader.ReadInt32());
                }
                BoneTables.Add(table);
            }
        }
    }
}
