/*
 * Raw per-clip key tables, filled by DecodeHEM.GetClipInfo and turned into curves by
 * DecodeHEM.GetClip.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ALVERIX.SolvaZo.AssetGenerator
{
	public class HEMFieldInfo
	{
		public string Name;
		/// <summary>
		/// Humanoid bone keys; SetBindValue merges them into PositionData and RotationData by bone
		/// path.
		/// </summary>
		public List<HumaoidBodyBoneData> Bones = new List<HumaoidBodyBoneData>();
		public List<BlendShapeListData> ShapeList = new List<BlendShapeListData>();
		public List<GenericVector3Data> PositionData = new List<GenericVector3Data>();
		public List<GenericQuaternionData> RotationData = new List<GenericQuaternionData>();
		public List<GenericVector3Data> ScaleData = new List<GenericVector3Data>();
	}

	public class HumaoidBodyBoneData
	{
		public HumanBodyBones BodyBones;
		/// <summary>
		/// Keyed by key time, so each track holds at most one key per time.
		/// </summary>
		public Dictionary<float, Vector3> Positions = new Dictionary<float, Vector3>();
		public Dictionary<float, Quaternion> Rotations = new Dictionary<float, Quaternion>();

	}
}
