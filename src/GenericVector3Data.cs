/*
 * Holds one named track as a dictionary that maps float keys to Unity Vector3 values.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ALVERIX.SolvaZo.AssetGenerator
{
    public class GenericVector3Data
    {
        public string Name;
        
        public Dictionary<float, Vector3> Vector3Data = new Dictionary<float, Vector3>();
    }
}
