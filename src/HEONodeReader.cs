/*
 * Builds a Unity GameObject hierarchy from node records, either from a binary HEO stream or from
 * the JSON chunk of a VRM/glTF file. Both read paths create one GameObject per node up front and
 * keep a NodeData in a parallel list, so later passes can look up both by node index. The binary
 * path is Read and then Setup, with SetupLightMap and SetupProbe as extra passes; it adds
 * colliders, spin animation and shadow renderers while reading, and attaches meshes and materials
 * during setup. The JSON path is ReadJson and then SetupJson; it also records skins and VRM
 * humanoid bones, binds skinned renderers and builds a humanoid Avatar. Dispose destroys every
 * created object and collider mesh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Matrix4x4 = UnityEngine.Matrix4x4;
using Quaternion = UnityEngine.Quaternion;
using Vector3 = UnityEngine.Vector3;
using Vector4 = UnityEngine.Vector4;

namespace ALVERIX.SolvaZo.AssetGenerator
{
    [Serializable]
    public class HEONodeReader : IDisposable
    {
        /// <summary>
        /// Humanoid settings from the VRM "humanoid" extension, copied into a HumanDescription by
        /// SetAvatar. BoneName2Index maps a VRM bone name to the index of its node.
        /// </summary>
        public class HumanBoneData
        {
            public float ArmStretch;
            public float FeetSpacing;
            public float LegStretch;
            public float LowerArmTwist;
            public float UpperArmTwist;
            public float LowerLegTwist;
            public float UpperLegTwist;
            public bool HasTranslationDoF;
            public Dictionary<string, int> BoneName2Index = new Dictionary<string, int>();
        }

        /// <summary>
        /// Per-node values read from either source, kept at the same index as the node's GameObject
        /// in _goes.
        /// </summary>
        class NodeData
        {
            public class NodeAnimation
            {
                public Vector3 RotatePerSec;
            }

            /// <summary>
            /// Collider settings read from the binary stream. Which fields are filled depends on
            /// ColliderShape: Radius only for sphere, capsule and cylinder; Height and
            /// CapsuleDirection only for capsule and cylinder; ColliderMesh only for mesh.
            /// </summary>
            public class NodeCollider
            {
                public HEOColliderShape ColliderShape;
                public HEOColliderType ColliderType;
                public HEOColliderTarget ColliderTarget;
                public bool UsePhysic;
                public bool Fixed;
                public bool EnableBody;
                public float Mass;
                public float Restitution;
                public Vector3 Center;
                public Vector3 Size;
                public float Radius;
                public float Height;
                public int CapsuleDirection;
                public int MeshFlag;
                public Mesh ColliderMesh;
            }

            public class LightMapData
            {
                /// <summary>
                /// -1 means the node uses no lightmap, and SetupLightMap skips it.
                /// </summary>
                public int LightMapIndex = -1;
                public Vector4 LightMapTileScale;
            }

            public string Name;
            public Vector3 LocalPosition;
            public Quaternion LocalRotation;
            public Vector3 LocalScale;
            public int MeshIndex;
            public int ParentNodeIndex;

            public NodeCollider Collider;

            public NodeAnimation Animation;
            public LightMapData LightMap;
            /// <summary>
            /// -1 means no reflection probe, and SetupProbe leaves the renderer alone.
            /// </summary>
            public int ReflectionProbeIndex = -1;
            public int SkinIndex;

            /// <summary>
            /// Absolute stream positions of the three transform values inside the node record,
            /// worked out in Read from where the record starts.
            /// </summary>
            public long LocalPositionDataOffset;
            public long LocalRotationDataOffset;
            public long LocalScaleDataOffset;

            public bool AlphaAnimation;

            public int ReflectionProbeType;

            /// <summary>
            /// Destroys only the collider mesh, which ReadDracoMesh or ReadMesh created for this
            /// node; the GameObjects are destroyed by the outer Dispose.
            /// </summary>
            public void Dispose()
            {
                if (Collider != null)
                    UnityEngine.Object.DestroyImmediate(Collider.ColliderMesh);
            }
        }

        /// <summary>
        /// _nodes and _goes always have the same length and order: entry i of each describes node
        /// i, and ParentNodeIndex, skin joints and humanoid bones all index into them.
        /// </summary>
        List<NodeData> _nodes;
        List<GameObject> _goes;
        HumanBoneData _humanBoneData;
        /// <summary>
        /// Skin index (the order of the "skins" array) to the node indices of its joints, in the
        /// order used for bones and bind poses.
        /// </summary>
        Dictionary<int, List<int>> _bones;
        /// <summary>
        /// Skin index to the node given as that skin's "skeleton". Skins without one have no entry.
        /// </summary>
        Dictionary<int, int> _skinRoot;
        /// <summary>
        /// Fixed at construction. It decides which optional fields Read takes from the stream, so
        /// it must match the file being read or every later field is misaligned.
        /// </summary>
        private readonly HEOVersion _version;

        public HEONodeReader(HEOVersion version)
        {
            _version = version;
        }

        /// <summary>
        /// Second binary pass, run after Read: parents each node, applies its local transform, and
        /// gives mesh nodes a filter and renderer. Every parent GameObject already exists, so the
        /// order of nodes does not matter for SetParent.
        /// </summary>
        public void Setup(HEOMeshReader meshes, HEOMaterialReader materials, GameObject rootParent, string path)
        {
            EventBridge.RequestSelectingObject(rootParent, path);
            for (var i = 0; i < _nodes.Count; i++)
            {
                var nodeData = _nodes[i];
                var go = _goes[i];

                // A ParentNodeIndex of -1 marks a top-level node, which hangs directly under
                // rootParent.
                if (nodeData.ParentNodeIndex != -1)
                {
                    var parent = _goes[nodeData.ParentNodeIndex];
                    go.transform.SetParent(parent.transform);
                }
                else
                {
                    go.transform.SetParent(rootParent.transform);
                }

                go.transform.SetLocalPositionAndRotation(nodeData.LocalPosition, nodeData.LocalRotation);
                go.transform.localScale = nodeData.LocalScale;

                // Materials are looked up per submesh entry. An index of -1 is skipped, so the
                // material array can be shorter than the mesh's submesh count.
                if (nodeData.MeshIndex != -1)
                {
                    var mesh = meshes.GetMesh(nodeData.MeshIndex);
                    var matIndices = meshes.GetMaterialList(nodeData.MeshIndex);
                    var materialList = new List<Material>();
                    foreach (var matIndex in matIndices)
                    {
                        if (matIndex == -1)
                            continue;
                        var mat = materials.GetMaterial(matIndex);

                        materials.TryAddUVScroll(matIndex, go);
                        materialList.Add(mat);
                    }
                    
                    go.AddComponent<MeshFilter>().sharedMesh = mesh;
                    // Read may already have added a MeshRenderer for the shadow flags, so it is
                    // reused here to keep those settings and avoid a second renderer.
                    if (!go.TryGetComponent(out MeshRenderer meshRenderer))
                        meshRenderer = go.AddComponent<MeshRenderer>();
                    meshRenderer.sharedMaterials = materialList.ToArray();

                    if (nodeData.AlphaAnimation) EventBridge.RequestAlphaAnimation(go);
                    // Type 1 turns on probe blending for both light probes and reflection probes;
                    // any other value turns both off.
                    meshRenderer.lightProbeUsage = nodeData.ReflectionProbeType == 1
                        ? UnityEngine.Rendering.LightProbeUsage.BlendProbes
                        : UnityEngine.Rendering.LightProbeUsage.Off;
                    meshRenderer.reflectionProbeUsage = nodeData.ReflectionProbeType == 1
                        ? UnityEngine.Rendering.ReflectionProbeUsage.BlendProbes
                        : UnityEngine.Rendering.ReflectionProbeUsage.Off;
                }
            }
        }

        /// <summary>
        /// Reads a node count and then that many node records in sequence. Each record is:
        /// null-terminated name, position, rotation, scale, parent index, mesh index, collider
        /// block, optional spin animation, probe and lightmap data, and version-gated render flags.
        /// The field order must stay exactly as written, because each read moves the stream on.
        /// </summary>
        public async Task Read(BinaryReader reader, HEOVersion version)
        {
            _nodes = new List<NodeData>();
            var goes = new List<GameObject>();
            _goes = goes;
            var nodeCount = reader.ReadInt32();
            for (var i = 0; i < nodeCount; i++)
            {
                // The GameObject is created before its record is parsed so that colliders and
                // animation can be attached while reading.
                GameObject go = new GameObject();
                goes.Add(go);
                // The record's start position, remembered so the byte offsets of the transform
                // fields can be worked out after the name is read.
                var dataOffset = reader.BaseStream.Position;

                NodeData nodeData = new NodeData
                {
                    Name = reader.ReadNullTerminatedString(),
                    LocalPosition = reader.ReadVector3(),
                    LocalRotation = reader.ReadQuaternion(),
                    LocalScale = reader.ReadVector3(),
                    ParentNodeIndex = reader.ReadInt32(),
                    MeshIndex = reader.ReadInt32(),
                    Collider = new NodeData.NodeCollider(),
                    Animation = new NodeData.NodeAnimation(),
                    LightMap = new NodeData.LightMapData(),
                };

                // Skips the name plus its terminator, counting one byte per character of Name.
                // Position takes 12 bytes (three floats) and rotation 16 (four), so for a record
                // at 100 named "Arm", position is at 104, rotation at 116 and scale at 132.
                dataOffset += nodeData.Name.Length + 1;
                nodeData.LocalPositionDataOffset = dataOffset;
                nodeData.LocalRotationDataOffset = dataOffset + 12;
                nodeData.LocalScaleDataOffset = dataOffset + 28;

                go.name = nodeData.Name;


                // Each shape has its own layout after the shape id. A shape not matched below adds
                // no collider and reads nothing more here.
                var colliderShape = (HEOColliderShape) reader.ReadInt32();
                nodeData.Collider.ColliderShape = colliderShape;
                if (colliderShape == HEOColliderShape.Box)
                {
                    var boxCollider = go.AddComponent<BoxCollider>();

                    nodeData.Collider.ColliderType = (HEOColliderType) reader.ReadInt32();
                    nodeData.Collider.ColliderTarget = (HEOColliderTarget) reader.ReadInt32();
                    nodeData.Collider.UsePhysic = reader.ReadInt32() == 1;
                    nodeData.Collider.Fixed = reader.ReadInt32() == 1;
                    nodeData.Collider.EnableBody = reader.ReadInt32() == 1;
                    nodeData.Collider.Mass = reader.ReadSingle();
                    nodeData.Collider.Restitution = reader.ReadSingle();
                    // Files newer than Version36 carry four extra values here, which are read and
                    // thrown away to stay aligned.
                    if (_version > HEOVersion.Version36)
                    {
                        reader.ReadInt32();
                        reader.ReadSingle();
                        reader.ReadSingle();
                        reader.ReadInt32();
                    }
                    nodeData.Collider.Center = reader.ReadVector3();
                    nodeData.Collider.Size = reader.ReadVector3();

                    boxCollider.center = nodeData.Collider.Center;
                    boxCollider.size = nodeData.Collider.Size;
                }
                else if (colliderShape == HEOColliderShape.Sphere)
                {
                    var sphereCollider = go.AddComponent<SphereCollider>();

                    nodeData.Collider.ColliderType = (HEOColliderType) reader.ReadInt32();
                    nodeData.Collider.ColliderTarget = (HEOColliderTarget) reader.ReadInt32();
                    nodeData.Collider.UsePhysic = reader.ReadInt32() == 1;
                    nodeData.Collider.Fixed = reader.ReadInt32() == 1;
                    nodeData.Collider.EnableBody = reader.ReadInt32() == 1;
                    nodeData.Collider.Mass = reader.ReadSingle();
                    nodeData.Collider.Restitution = reader.ReadSingle();
                    if (_version > HEOVersion.Version36)
                    {
                        reader.ReadInt32();
                        reader.ReadSingle();
                        reader.ReadSingle();
                        reader.ReadInt32();
                    }
                    nodeData.Collider.Center = reader.ReadVector3();
                    nodeData.Collider.Radius = reader.ReadSingle();

                    sphereCollider.center = nodeData.Collider.Center;
                    sphereCollider.radius = nodeData.Collider.Radius;
                }
                else if (colliderShape == HEOColliderShape.Mesh)
                {
                    var meshCollider = go.AddComponent<MeshCollider>();

                    nodeData.Collider.ColliderType = (HEOColliderType) reader.ReadInt32();
                    nodeData.Collider.ColliderTarget = (HEOColliderTarget) reader.ReadInt32();
                    if (_version > HEOVersion.Version36)
                    {
                        reader.ReadInt32();
                        reader.ReadSingle();
                        reader.ReadSingle();
                        reader.ReadInt32();
                    }
                    // Mesh colliders store a centre and size that are read only to skip them;
                    // MeshFlag follows.
                    reader.ReadVector3();
                    reader.ReadVector3();
                    nodeData.Collider.MeshFlag = reader.ReadInt32();

                    var isDracoMesh = false;
                    // Unlike the other checks, this one uses the version argument rather than
                    // _version. Only files newer than Version39 carry the Draco flag byte; older
                    // ones always hold a plain mesh.
                    if (version > HEOVersion.Version39)
                    {
                        isDracoMesh = reader.ReadByte() != 0;
                    }

                    if (isDracoMesh)
                    {
                        var (mesh, _) = await BinaryHelper.ReadDracoMesh(reader);
                        nodeData.Collider.ColliderMesh = mesh;
                    }
                    else
                    {
                        nodeData.Collider.ColliderMesh = BinaryHelper.ReadMesh(reader);
                    }

                    meshCollider.sharedMesh = nodeData.Collider.ColliderMesh;
                }
                else if (colliderShape == HEOColliderShape.Capsule)
                {
                    nodeData.Collider.ColliderType = (HEOColliderType) reader.ReadInt32();
                    nodeData.Collider.ColliderTarget = (HEOColliderTarget) reader.ReadInt32();
                    nodeData.Collider.UsePhysic = reader.ReadInt32() == 1;
                    nodeData.Collider.Fixed = reader.ReadInt32() == 1;
                    nodeData.Collider.EnableBody = reader.ReadInt32() == 1;
                    nodeData.Collider.Mass = reader.ReadSingle();
                    nodeData.Collider.Restitution = reader.ReadSingle();
                    if (_version > HEOVersion.Version36)
                    {
                        reader.ReadInt32();
                        reader.ReadSingle();
                        reader.ReadSingle();
                        reader.ReadInt32();
                    }
                    nodeData.Collider.Center = reader.ReadVector3();
                    nodeData.Collider.Radius = reader.ReadSingle();
                    nodeData.Collider.Height = reader.ReadSingle();
                    // The stored axis is one-based, while CapsuleCollider.direction uses 0, 1 and
                    // 2 for X, Y and Z. For example, a stored 2.0 becomes 1, the Y axis.
                    nodeData.Collider.CapsuleDirection = (int) (reader.ReadSingle() - 1f);
                    var capsuleCollider = go.AddComponent<CapsuleCollider>();
                    capsuleCollider.center = nodeData.Collider.Center;
                    capsuleCollider.radius = nodeData.Collider.Radius;
                    capsuleCollider.height = nodeData.Collider.Height;
                    capsuleCollider.direction = nodeData.Collider.CapsuleDirection;
                }
                else if (colliderShape == HEOColliderShape.Cylinder)
                {
                    // Cylinders have the same layout as capsules and are also given a
                    // CapsuleCollider.
                    nodeData.Collider.ColliderType = (HEOColliderType) reader.ReadInt32();
                    nodeData.Collider.ColliderTarget = (HEOColliderTarget) reader.ReadInt32();
                    nodeData.Collider.UsePhysic = reader.ReadInt32() == 1;
                    nodeData.Collider.Fixed = reader.ReadInt32() == 1;
                    nodeData.Collider.EnableBody = reader.ReadInt32() == 1;
                    nodeData.Collider.Mass = reader.ReadSingle();
                    nodeData.Collider.Restitution = reader.ReadSingle();
                    if (_version > HEOVersion.Version36)
                    {
                        reader.ReadInt32();
                        reader.ReadSingle();
                        reader.ReadSingle();
                        reader.ReadInt32();
                    }
                    nodeData.Collider.Center = reader.ReadVector3();
                    nodeData.Collider.Radius = reader.ReadSingle();
                    nodeData.Collider.Height = reader.ReadSingle();
                    nodeData.Collider.CapsuleDirection = (int) (reader.ReadSingle() - 1f);

                    var capsuleCollider = go.AddComponent<CapsuleCollider>();
                    capsuleCollider.center = nodeData.Collider.Center;
                    capsuleCollider.radius = nodeData.Collider.Radius;
                    capsuleCollider.height = nodeData.Collider.Height;
                    capsuleCollider.direction = nodeData.Collider.CapsuleDirection;
                }

                // The flag is an int where 1 means a per-second rotation vector follows; any other
                // value means it is absent.
                var existsAnimation = reader.ReadInt32() == 1;
                if (existsAnimation)
                {
                    var rotatePerSec = reader.ReadVector3();
                    nodeData.Animation.RotatePerSec = rotatePerSec;

                    EventBridge.RequestHEOAnimation(go, rotatePerSec);
                }

                // An int read only to skip it.
                reader.ReadInt32();
                nodeData.ReflectionProbeIndex = reader.ReadInt32();
                nodeData.LightMap.LightMapIndex = reader.ReadInt32();
                nodeData.LightMap.LightMapTileScale = BinaryHelper.ReadVector4(reader);
                nodeData.ReflectionProbeType = reader.ReadInt32();

                // Each flag is read only when the file's version is new enough. The && stops the
                // read for older files, which lack the field, and the flag then stays false. The
                // order of these lines is the order of the fields in the stream.
                var castShadows = _version > HEOVersion.Version32 && reader.ReadInt32() == 1;
                var receiveShadows = _version > HEOVersion.Version32 && reader.ReadInt32() == 1;
                var gi = _version > HEOVersion.Version40 && reader.ReadInt32() == 1;
                var lightMapStatic = _version > HEOVersion.Version33 && reader.ReadInt32() == 1;
                nodeData.AlphaAnimation = _version > HEOVersion.Version34 && reader.ReadInt32() == 1;

                // A MeshRenderer is added only when a shadow or lightmap-static flag is set, and
                // gi is not used. Setup reuses this renderer for mesh nodes. lightMapStatic only
                // decides whether the renderer is created.
                if (castShadows || receiveShadows || lightMapStatic)
                {
                    var meshRenderer = go.AddComponent<MeshRenderer>();
                    meshRenderer.receiveShadows = receiveShadows;
                    meshRenderer.shadowCastingMode = castShadows ? UnityEngine.Rendering.ShadowCastingMode.On : UnityEngine.Rendering.ShadowCastingMode.Off;
                }

                _nodes.Add(nodeData);
            }
        }

        /// <summary>
        /// Safe to call before Read, since _nodes is then null. Afterwards both lists are cleared,
        /// so a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (_nodes != null)
            {
                foreach (var nodeData in _nodes)
                    nodeData.Dispose();

                foreach (var go in _goes)
                {
                    UnityEngine.Object.DestroyImmediate(go);
                }
                _goes.Clear();
                _nodes.Clear();
            }
        }

        /// <summary>
        /// Installs the reader's lightmaps globally and then points each lightmapped node's
        /// renderer at its slot. It expects such nodes to already carry a MeshRenderer from Read or
        /// Setup.
        /// </summary>
        public void SetupLightMap(HEOLightMapReader mapReader)
        {
            // This replaces the scene's whole lightmap array, so LightMapIndex values are
            // positions in mapReader.LightMaps.
            LightmapSettings.lightmaps = mapReader.LightMaps.ToArray();
            for (var i = 0; i < _nodes.Count; i++)
            {
                var nodeData = _nodes[i];
                var go = _goes[i];

                if (nodeData.LightMap.LightMapIndex != -1)
                {
                    var meshRenderer = go.GetComponent<MeshRenderer>();

                    go.isStatic = true;
                    meshRenderer.receiveGI = ReceiveGI.Lightmaps;
                    meshRenderer.lightmapIndex = nodeData.LightMap.LightMapIndex;
                    // The stored Vector4 is used as Unity's lightmap scale and offset (xy scale,
                    // zw offset) for this renderer's area of the lightmap.
                    meshRenderer.lightmapScaleOffset = nodeData.LightMap.LightMapTileScale;
                }
            }
        }

        /// <summary>
        /// Places the reader's reflection probes in the hierarchy and marks renderers that
        /// reference a probe as static, lit by light probes.
        /// </summary>
        public void SetupProbe(HEOProbeInfoReader probes)
        {
            // Every probe is parented under the first node's object, so at least one node must
            // have been read.
            var probeParent = _goes[0];

            foreach (var probe in probes.ReflectionProbes)
            {
                probe.transform.SetParent(probeParent.transform);
            }

            for (var i = 0; i < _nodes.Count; i++)
            {
                var nodeData = _nodes[i];
                var go = _goes[i];

                // Nodes without a MeshRenderer are skipped even when they reference a probe.
                if (nodeData.ReflectionProbeIndex != -1 && go.TryGetComponent(out MeshRenderer meshRenderer))
                {
                    go.isStatic = true;
                    meshRenderer.receiveGI = ReceiveGI.LightProbes;
                }
            }
        }
        
        /// <summary>
        /// Builds NodeData from the glTF "nodes" array. Parents come from each node's "children"
        /// list rather than a parent field, then "skins" is read into _bones and _skinRoot, and
        /// last the VRM humanoid data. If there is no "skins" array, the method returns before
        /// reading humanoid data, so no Avatar is built later.
        /// </summary>
        public void ReadJson(VRMParserCore core)
        {
            var json = core.GetJSONChunk();

            var nodes = new List<NodeData>();
            var goes = new List<GameObject>();
            var parentIndices = new Dictionary<int, int>();
            _bones = new Dictionary<int, List<int>>();
            _nodes = nodes;
            _goes = goes;
            _skinRoot = new Dictionary<int, int>();

            var index = 0;
            // Depends on the JSON having a "nodes" array; each entry's position in it is the node
            // index used everywhere else.
            var jnodes = json.GetProperty("nodes") as JArray;
            foreach (var jt in jnodes!)
            {
                GameObject go = new GameObject();
                var data = jt.ToObject<NodeVRM>();

                goes.Add(go);

                var nodeData = new NodeData
                {
                    Name = data.name,
                    LocalPosition = data.Translation,
                    LocalRotation = data.Rotation,
                    LocalScale = data.Scale,
                    MeshIndex = data.mesh,
                    SkinIndex = data.skin,
                    ParentNodeIndex = -1
                };
                
                // Only the translation's z is negated here; rotation and scale are kept as read.
                nodeData.LocalPosition.z *= -1;

                // A child listed under several parents keeps the first one seen, so later claims
                // are ignored instead of throwing on a duplicate key.
                foreach (var child in data.children)
                {
                    if (!parentIndices.ContainsKey(child))
                        parentIndices.Add(child, index);
                }

                index++;
                nodes.Add(nodeData);
            }

            // リストの列挙時に変更できないので、別のリストを作成する
            var childIndices = new List<int>(parentIndices.Keys);
            foreach (var key in childIndices)
            {
                _nodes[key].ParentNodeIndex = parentIndices[key];
            }

            if (!(json.GetProperty("skins") is JArray skins))
                return;
            
            var i = 0;
            foreach (var jt in skins)
            {
                List<int> boneList = new List<int>();
                // Skins are numbered in array order starting at 0, and SetRenderer uses the same
                // numbering.
                _bones.Add(i, boneList);

                var jbones = jt["joints"] as JArray;
                foreach (var bone in jbones!)
                {
                    boneList.Add(bone.Value<int>());
                }

                // "skeleton" is optional in glTF; when it is absent, SetRenderer uses the parent
                // object as the root bone.
                var skeleton = jt["skeleton"];
                if (skeleton != null)
                {
                    _skinRoot.Add(i, skeleton.Value<int>());
                }

                i++;
            }

            ReadHumanoid(json);
        }

        /// <summary>
        /// Walks extensions, then VRM, then humanoid, then humanBones, and returns at the first
        /// missing level. _humanBoneData stays null in that case, so SetAvatar does nothing.
        /// </summary>
        private void ReadHumanoid(JSONChunk json)
        {
            var extensions = json.GetProperty("extensions");
            if (extensions == null)
                return;

            var vrmExtension = extensions["VRM"];
            if (vrmExtension == null)
                return;

            var humanoidToken = vrmExtension["humanoid"];
            if (humanoidToken == null)
                return;

            var humanBones = humanoidToken["humanBones"] as JArray;
            if (humanBones == null)
                return;
            _humanBoneData = new HumanBoneData
            {
                ArmStretch = humanoidToken["armStretch"].Value<float>(),
                FeetSpacing = humanoidToken["feetSpacing"].Value<float>(),
                LegStretch = humanoidToken["legStretch"].Value<float>(),
                LowerArmTwist = humanoidToken["lowerArmTwist"].Value<float>(),
                LowerLegTwist = humanoidToken["lowerLegTwist"].Value<float>(),
                UpperArmTwist = humanoidToken["upperArmTwist"].Value<float>(),
                UpperLegTwist = humanoidToken["upperLegTwist"].Value<float>(),
                HasTranslationDoF = humanoidToken["hasTranslationDoF"].Value<bool>(),
            };

            foreach (var humanBone in humanBones)
            {
                var boneName = humanBone["bone"].Value<string>();
                var nodeIndex = humanBone["node"].Value<int>();

                // When a bone name appears more than once, the first node index is kept.
                if (_humanBoneData.BoneName2Index.ContainsKey(boneName) == false)
                    _humanBoneData.BoneName2Index.Add(boneName, nodeIndex);
            }
        }

        /// <summary>
        /// Second JSON pass: parents and places each node, creates renderers for mesh nodes, then
        /// binds skins and builds the avatar. All GameObjects already exist from ReadJson, so
        /// parenting does not depend on node order.
        /// </summary>
        public void SetupJson(GameObject parentObject, HEOMeshReader meshes, HEOMaterialReader materials)
        {
            for (var i = 0; i < _nodes.Count; i++)
            {
                var nodeData = _nodes[i];
                var go = _goes[i];

                var parentIndex = nodeData.ParentNodeIndex;
                if (parentIndex == -1)
                {
                    go.transform.SetParent(parentObject.transform);
                }
                else
                {
                    var parent = _goes[parentIndex];
                    go.transform.SetParent(parent.transform);
                }


                go.name = nodeData.Name;
                go.transform.localScale = nodeData.LocalScale;
                go.transform.SetLocalPositionAndRotation(nodeData.LocalPosition, nodeData.LocalRotation);

                if (nodeData.MeshIndex != -1)
                {
                    CreateRenderer(nodeData.MeshIndex, go, meshes, materials);
                }
            }

            // Setup renderer bones
            SetRenderer(parentObject);
            // Runs only after the whole hierarchy is in place, because the skeleton is taken from
            // the current local transforms of every object under parentObject.
            SetAvatar(parentObject);
        }

        /// <summary>
        /// Builds a humanoid Avatar from the recorded bone map and the current pose, and adds an
        /// Animator that uses it to srcGo.
        /// </summary>
        private void SetAvatar(GameObject srcGo)
        {
            if (_humanBoneData == null)
                return;

            // generate avatar
            var humanBones = (from kv in _humanBoneData.BoneName2Index
                              select (kv.Key, kv.Value)
                              into x
                              select JsonToHeoV1Human(x.Key, x.Value)
                              into x where x.HasValue
                              select x.Value).ToArray();

            // Includes srcGo itself and every descendant. Each one's current local pose becomes
            // its rest pose in the skeleton.
            var skeletonBones = (from bone in srcGo.GetComponentsInChildren<Transform>() select UnityTransformToUnitySkeletonBone(bone)).ToArray();
            var description = new HumanDescription
            {
                armStretch = _humanBoneData.ArmStretch,
                feetSpacing = _humanBoneData.FeetSpacing,
                legStretch = _humanBoneData.LegStretch,
                lowerArmTwist = _humanBoneData.LowerArmTwist,
                lowerLegTwist = _humanBoneData.LowerLegTwist,
                upperArmTwist = _humanBoneData.UpperArmTwist,
                upperLegTwist = _humanBoneData.UpperLegTwist,
                hasTranslationDoF = _humanBoneData.HasTranslationDoF,
                human = humanBones,
                skeleton = skeletonBones
            };
            // AvatarBuilder pairs human bones with skeleton bones by transform name, so node names
            // are what tie the two lists together.
            var avatar = AvatarBuilder.BuildHumanAvatar(srcGo, description);
            avatar.name = srcGo.name;
            var animator = srcGo.AddComponent<Animator>();
            animator.avatar = avatar;

            // Upper-cases only the first character, turning a VRM name like "leftUpperArm" into
            // "LeftUpperArm" so that it parses as a HumanBodyBones name.
            static string ToUpperTop(string input)
            {
                if (string.IsNullOrEmpty(input))
                    return input;

                return $"{char.ToUpper(input[0])}{input.Substring(1)}";
            }

            // Maps one VRM bone to a HumanBone: boneName is the name of the node's transform, and
            // humanName is Unity's name for the bone. A name that is not a HumanBodyBones member
            // throws KeyNotFoundException, which stops the whole avatar build.
            HumanBone? JsonToHeoV1Human(string name, int index)
            {
                var boneName = ToUpperTop(name);
                var tr = _goes[index].transform;

                if (!Enum.TryParse<HumanBodyBones>(boneName, out var bone))
                    throw new KeyNotFoundException($"{boneName}");

                // When HumanBone2String.Map has an entry for the enum name, its value is used as
                // humanName; otherwise the enum name itself is used.
                var map = HumanBone2String.Map;
                var humanName = map.ContainsKey(bone.ToString()) ? map[bone.ToString()] : bone.ToString();

                var humanBone = new HumanBone();
                humanBone.boneName = tr.name;
                humanBone.humanName = humanName;
                humanBone.limit.useDefaultValues = true;
                return humanBone;
            }

            // Captures a transform's local position, rotation and scale as the skeleton's rest
            // pose.
            static SkeletonBone UnityTransformToUnitySkeletonBone(Transform bone)
            {
                return new SkeletonBone
                {
                    name = bone.name,
                    position = bone.transform.localPosition,
                    rotation = bone.transform.localRotation,
                    scale = bone.transform.localScale,
                };
            }
        }

        /// <summary>
        /// Pairs each SkinnedMeshRenderer under parentObject, in hierarchy order, with a skin by
        /// counter, then sets its root bone, bone list and bind poses. The counter is a separate
        /// index into _skinRoot and _bones.
        /// </summary>
        private void SetRenderer(GameObject parentObject)
        {
            var renderers = parentObject.GetComponentsInChildren<SkinnedMeshRenderer>();
            var skinIndex = 0;
            foreach (var skinnedMeshRenderer in renderers)
            {
                // The skin's "skeleton" node becomes the root bone; without one the parent object
                // is used.
                if (_skinRoot.TryGetValue(skinIndex, out var skinRootIndex))
                {
                    skinnedMeshRenderer.rootBone = _goes[skinRootIndex].transform;
                }
                else
                {
                    skinnedMeshRenderer.rootBone = parentObject.transform;
                }

                // Stops once every recorded skin has been used, so extra renderers keep only the
                // root bone set above.
                if (_bones.Count <= skinIndex)
                    break;

                var bones = _bones[skinIndex];
                // 1つでもウェイトがあるジョイントを書き出しておく
                var boneWeights = skinnedMeshRenderer.sharedMesh.boneWeights;
                // A renderer whose mesh has no bone weights gets no bones and does not use up a
                // skin, so the next renderer is paired with the same skin.
                if (boneWeights is null || boneWeights.Length == 0)
                    continue;

                skinIndex++;
                List<Transform> boneTransforms = new List<Transform>();
                List<Matrix4x4> bindPoses = new List<Matrix4x4>();
                var root = _goes[skinRootIndex].transform;
                foreach (var boneIndex in bones)
                {
                    var tr = _goes[boneIndex].transform;
                    // The bind pose maps mesh space to bone space in the current pose. For a
                    // renderer at the origin with no rotation and a bone at world (0,1,0), it is a
                    // translation by (0,-1,0).
                    var matrix = tr.worldToLocalMatrix * skinnedMeshRenderer.transform.localToWorldMatrix;

                    boneTransforms.Add(tr);
                    bindPoses.Add(matrix);
                }

                // Bind poses are written to the shared mesh, so every renderer that shares the
                // mesh sees them.
                skinnedMeshRenderer.bones = boneTransforms.ToArray();
                skinnedMeshRenderer.sharedMesh.bindposes = bindPoses.ToArray();
            }
        }

        /// <summary>
        /// Creates the renderer for a mesh node. Meshes with bone weights get a SkinnedMeshRenderer
        /// for SetRenderer to bind later; others get a MeshFilter and MeshRenderer. A null mesh
        /// adds nothing.
        /// </summary>
        private void CreateRenderer(int meshIndex, GameObject go, HEOMeshReader meshes, HEOMaterialReader materials)
        {
            // Every index in the mesh's material list is passed to GetMaterial; none is filtered
            // out.
            Material[] GetMaterials()
            {
                return meshes.GetMaterialList(meshIndex).Select(x => materials.GetMaterial(x)).ToArray();
            }
            
            var mesh = meshes.GetMesh(meshIndex);
            if (mesh == null)
                return;
            if (mesh.boneWeights.Length != 0)
            {
                var renderer = go.AddComponent<SkinnedMeshRenderer>();
                renderer.sharedMesh = mesh;
                // Recomputes bounds from the shared mesh, because no bones are assigned yet.
                renderer.ResetBounds();
                renderer.sharedMaterials = GetMaterials();
            }
            else
            {
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                var meshRenderer = go.AddComponent<MeshRenderer>();
                meshRenderer.sharedMaterials = GetMaterials();
            }
        }

        /// <summary>
        /// Reads the first three elements as floats; a null array gives zero.
        /// </summary>
        private static Vector3 JArrayToVector3(JArray jarr)
        {
            if (jarr == null)
                return Vector3.zero;

            var x = jarr[0].Value<float>();
            var y = jarr[1].Value<float>();
            var z = jarr[2].Value<float>();
            return new Vector3(x, y, z);
        }

        private static Vector3 JArrayToPosition(JArray jarr)
        {
            return JArrayToVector3(jarr);
        }

        /// <summary>
        /// A missing scale gives one on every axis rather than zero, so the object is not
        /// collapsed.
        /// </summary>
        private static Vector3 JArrayToScale(JArray jarr)
        {
            if (jarr == null)
                return Vector3.one;
            return JArrayToVector3(jarr);
        }

        /// <summary>
        /// Expects a non-null array with at least four numeric elements.
        /// </summary>
        private static Vector4 JArrayToVector4(JArray jarr)
        {
            var x = jarr[0].Value<float>();
            var y = jarr[1].Value<float>();
            var z = jarr[2].Value<float>();
            var w = jarr[3].Value<float>();
            return new Vector4(x, y, z, w);
        }

        /// <summary>
        /// Elements are taken in x, y, z, w order; a missing array gives the identity rotation.
        /// </summary>
        private static Quaternion JArrayToQuaternion(JArray jarr)
        {
            if (jarr == null)
                return Quaternion.identity;

            var x = jarr[0].Value<float>();
            var y = jarr[1].Value<float>();
            var z = jarr[2].Value<float>();
            var w = jarr[3].Value<float>();

            return new Quaternion(x, y, z, w);
        }

        /// <summary>
        /// A missing property returns defaultValue, -1 unless given, which matches the -1
        /// convention for "no mesh" and "no parent".
        /// </summary>
        private static int TryGetJsonInt(JToken token, string propertyName, int defaultValue = -1)
        {
            var jtoken = token[propertyName];
            return jtoken == null ? defaultValue : jtoken.Value<int>();
        }
    }
}
