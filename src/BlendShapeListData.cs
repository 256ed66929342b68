/*
 * Holds one named blend shape track as a dictionary that maps float keys to float values.
 */
using System.Collections.Generic;

namespace ALVERIX.SolvaZo.AssetGenerator
{
    public class BlendShapeListData
    {
        public string Name;
        
        public Dictionary<float, float> BlendShapeValues = new Dictionary<float, float>();
    }
}
