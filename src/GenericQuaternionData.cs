/*
 * Holds one named track as a dictionary that maps float keys to Unity Quaternion values.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ALVERIX.SolvaZo.AssetGenerator
{
    public class GenericQuaternionData
    {
        public string Name;
        
        public Dictionary<float, Quaternion> QuaternionData = new Dictionary<float, Quaternion>();
    }
}
