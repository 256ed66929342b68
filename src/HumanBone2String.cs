using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ALVERIX.SolvaZo.AssetGenerator
{
    /// <summary>
    /// The engine's display names of the human bones, keyed by HumanBodyBones member name, for the
    /// bones whose display name differs from the member name ("LeftThumbProximal" to
    /// "Left Thumb Proximal").
    /// </summary>
    public static class HumanBone2String
    {
        public static readonly Dictionary<string, string> Map = Enumerable.Range(0, HumanTrait.BoneCount)
            .Where(i => ((HumanBodyBones)i).ToString() != HumanTrait.BoneName[i])
            .ToDictionary(i => ((HumanBodyBones)i).ToString(), i => HumanTrait.BoneName[i]);
    }
}
