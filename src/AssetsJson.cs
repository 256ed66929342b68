/*
 * Defines the data that Newtonsoft.Json maps a glTF-based model's JSON onto: a root VRMChunk with
 * lists of meshes, nodes, skins, textures, samplers, images and a VRM extension, plus small vector
 * holders. Most classes are plain field bags, and their ShouldSerialize methods, which
 * Newtonsoft.Json calls by name, leave out fields still at their default (-1, empty, identity)
 * when writing. MaterialPropertiesVRM is the class with behaviour. Its SetMaterial copies name,
 * queue, floats, keywords, textures and vectors onto a Unity material, then lets the render-type
 * tag override blend state and queue.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;
using UnityEditor;
using UnityEngine;
using ALVERIX.SolvaZo.AssetGenerator.VRMSpecification;

namespace ALVERIX.SolvaZo.AssetGenerator
{
    /// <summary>
    /// Per-material values from the VRM extension's materialProperties list, applied to a Unity
    /// Material by SetMaterial.
    /// </summary>
    public class MaterialPropertiesVRM
    {
        public string name;
        public int renderQueue;
        public string shader;
        public Dictionary<string, float> floatProperties = new Dictionary<string, float>();
        /// <summary>
        /// Maps a texture property name to an index into the textures array passed to SetMaterial;
        /// -1 means no texture.
        /// </summary>
        public Dictionary<string, int> textureProperties = new Dictionary<string, int>();
        /// <summary>
        /// Four floats per property: for a texture property they are offset x, offset y, scale x,
        /// scale y; otherwise they are the four colour or vector components in order.
        /// </summary>
        public Dictionary<string, float[]> vectorProperties = new Dictionary<string, float[]>();
        /// <summary>
        /// True enables the keyword and false disables it; SetRenderMode can change the alpha
        /// keywords again afterwards.
        /// </summary>
        public Dictionary<string, bool> keywordMap = new Dictionary<string, bool>();
        public TagMap tagMap = new TagMap();

        /// <summary>
        /// Applies values in a fixed order: floats, keywords, textures, vectors, then render mode,
        /// and skips any null dictionary. The material must already have its shader, because the
        /// vector step queries that shader's properties.
        /// </summary>
        public void SetMaterial(Material mat, Texture[] textures)
        {
            mat.name = name;
            mat.renderQueue = renderQueue;

            if (floatProperties != null)
            {
                foreach (var floatProperty in floatProperties)
                    mat.SetFloat(floatProperty.Key, floatProperty.Value);
            }

            if (keywordMap != null)
            {
                foreach (var item in keywordMap)
                {
                    if (item.Value) mat.EnableKeyword(item.Key);
                    else mat.DisableKeyword(item.Key);
                }
            }

            if (textureProperties != null)
            {
                foreach (var item in textureProperties)
                {
                    // Any value other than -1 must be a valid index into textures.
                    if (item.Value == -1) continue;
                    mat.SetTexture(item.Key, textures[item.Value]);
                }
            }

            if (vectorProperties != null)
            {
                // A vector keyed by one of these texture property names is treated as tiling and
                // offset, not as a colour.
                var propertyNameList = mat.GetTexturePropertyNames().ToList();
                // Builds a name-to-type map over every shader property so Color and Vector
                // properties can be told apart from floats and textures; ShaderUtil comes from
                // UnityEditor, so this step needs the editor.
                var count = ShaderUtil.GetPropertyCount(mat.shader);
                var propertyNameAndTypeDict = Enumerable.Range(0, count)
                    .ToDictionary(x => ShaderUtil.GetPropertyName(mat.shader, x), x => ShaderUtil.GetPropertyType(mat.shader, x));
                foreach (var kv in vectorProperties)
                {
                    var propertyName = kv.Key;
                    // Keys the material's shader does not have are skipped.
                    if (!mat.HasProperty(propertyName)) continue;

                    if (propertyNameList.Contains(propertyName))
                    {
                        // Unity keeps tiling in xy and offset in zw of name_ST, while the input
                        // stores offset first; e.g. [0.5, 0.25, 2, 3] for _MainTex becomes
                        // _MainTex_ST = (2, 3, 0.5, 0.25), tiling 2x3 with offset 0.5, 0.25.
                        propertyName = propertyName + "_ST";
                        mat.SetVector(propertyName, new Vector4(kv.Value[2], kv.Value[3], kv.Value[0], kv.Value[1]));
                    }
                    else
                    {
                        if (propertyNameAndTypeDict.TryGetValue(propertyName, out var type))
                        {
                            // Float, Range and texture-typed properties are left alone even when a
                            // vector value was supplied.
                            if (type == ShaderUtil.ShaderPropertyType.Color || type == ShaderUtil.ShaderPropertyType.Vector)
                            {
                                // Each value needs at least four floats, or indexing throws.
                                mat.SetVector(propertyName, new Vector4(kv.Value[0], kv.Value[1], kv.Value[2], kv.Value[3]));
                            }
                        }
                    }
                }
            }

            // Runs last so the tag's blend settings and queue override the renderQueue and alpha
            // keywords set above; because a default TagMap reports Opaque, only a null tagMap
            // keeps the earlier values.
            if (tagMap != null)
                SetRenderMode(mat);
        }

        /// <summary>
        /// Sets blend factors, depth write, the three alpha keywords and the render queue together
        /// for each recognised RenderType.
        /// </summary>
        private void SetRenderMode(Material mat)
        {
            switch (tagMap.RenderType)
            {
                case "Opaque":
                    mat.SetOverrideTag("RenderType", "Opaque");
                    mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
                    mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
                    mat.SetInt("_ZWrite", 1);
                    mat.DisableKeyword("_ALPHATEST_ON");
                    mat.DisableKeyword("_ALPHABLEND_ON");
                    mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry;
                    break;

                // Cutout and TransparentCutout give the same result: alpha test on, no blending,
                // depth writes on, AlphaTest queue.
                case "Cutout":
                    mat.SetOverrideTag("RenderType", "TransparentCutout");
                    mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
                    mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
                    mat.SetInt("_ZWrite", 1);
                    mat.EnableKeyword("_ALPHATEST_ON");
                    mat.DisableKeyword("_ALPHABLEND_ON");
                    mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.AlphaTest;
                    break;

                // Straight alpha blending, source times alpha plus destination times one minus
                // alpha, with depth writes off, in the Transparent queue.
                case "Transparent":
                    mat.SetOverrideTag("RenderType", "Transparent");
                    mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                    mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    mat.SetInt("_ZWrite", 0);
                    mat.DisableKeyword("_ALPHATEST_ON");
                    mat.EnableKeyword("_ALPHABLEND_ON");
                    mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Transparent;
                    break;

                case "TransparentCutout":
                    mat.SetOverrideTag("RenderType", "TransparentCutout");
                    mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
                    mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
                    mat.SetInt("_ZWrite", 1);
                    mat.EnableKeyword("_ALPHATEST_ON");
                    mat.DisableKeyword("_ALPHABLEND_ON");
                    mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
                    mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.AlphaTest;
                    break;

                // Any other RenderType leaves the material exactly as SetMaterial left it.
                default:
                    break;
            }
        }
    }

    /// <summary>
    /// Shader tags keyed by tag name, filled from the JSON object.
    /// </summary>
    public class TagMap : Dictionary<string, string>
    {
        /// <summary>
        /// A missing RenderType reads as Opaque, so an empty tag map still forces opaque settings
        /// in SetRenderMode.
        /// </summary>
        public string RenderType => TryGetValue("RenderType", out var renderType) ? renderType : "Opaque";
    }

    /// <summary>
    /// A glTF mesh: a name and primitives, each pointing by index at accessors for its attributes,
    /// indices and morph targets, plus a material index.
    /// </summary>
    public class MeshChunk
    {
        public class Extras
        {
            public string[] targetNames;
        }

        public class Primitives
        {
            public class Attributes
            {
                public int POSITION;
                public int NORMAL;
                /// <summary>
                /// -1 marks missing skin data or a missing UV set so the ShouldSerialize methods
                /// below leave it out of the JSON.
                /// </summary>
                public int JOINTS_0 = -1;
                public int WEIGHTS_0 = -1;
                public int TEXCOORD_0 = -1;
                public int TEXCOORD_1 = -1;
                public bool ShouldSerializeJOINTS_0() { return JOINTS_0 != -1; }
                public bool ShouldSerializeWEIGHTS_0() { return WEIGHTS_0 != -1; }
                public bool ShouldSerializeTEXCOORD_0() { return TEXCOORD_0 != -1; }
                public bool ShouldSerializeTEXCOORD_1() { return TEXCOORD_1 != -1; }
            }

            public class TargetData
            {
                public int NORMAL;
                public int POSITION;
            }

            public Attributes attributes;

            public int indices;
            public int material;

            public int mode;
            public TargetData[] targets;
            public Extras extras;
        }

        public Extras extras;

        public string name;

        public List<Primitives> primitives = new List<Primitives>();
        public bool ShouldSerializeextras() { return extras != null; }
    }

    /// <summary>
    /// A scene node with optional mesh and skin indices, a local transform as translation, rotation
    /// and scale arrays, and child node indices. The Vector3 and Quaternion properties are built
    /// from those arrays and marked JsonIgnore, so only the arrays are written.
    /// </summary>
    public class NodeChunk
    {
        public string name;

        /// <summary>
        /// -1 means no mesh and keeps the key out of the output.
        /// </summary>
        public int mesh = -1;
        public bool ShouldSerializemesh() { return this.mesh != -1; }
        public float[] translation = new float[] { 0, 0, 0 };
        [JsonIgnore]
        public Vector3 Translation => new Vector3(translation[0], translation[1], translation[2]);

        /// <summary>
        /// The default rotation is the identity quaternion (x, y, z, w), which
        /// ShouldSerializerotation leaves out.
        /// </summary>
        public float[] rotation = new float[] { 0, 0, 0, 1 };
        [JsonIgnore]
        public Quaternion Rotation => new Quaternion(rotation[0], rotation[1], rotation[2], rotation[3]);

        public float[] scale = new float[] { 1, 1, 1 };
        [JsonIgnore]
        public Vector3 Scale => new Vector3(scale[0], scale[1], scale[2]);

        public int skin = -1;
        public bool ShouldSerializeskin() { return this.skin != -1; }

        /// <summary>
        /// Empty by default, and then not written.
        /// </summary>
        public int[] children = new int[] { };
        public bool ShouldSerializechildren() { return children.Length != 0; }
        /// <summary>
        /// Each transform part is written only when it differs from its default; e.g. scale [1, 1,
        /// 2] is written and [1, 1, 1] is not. The comparison is exact, so 1.0000001 counts as
        /// different.
        /// </summary>
        public bool ShouldSerializetranslation() { return translation[0] != 0 || translation[1] != 0 || translation[2] != 0; }
        public bool ShouldSerializerotation() { return rotation[0] != 0 || rotation[1] != 0 || rotation[2] != 0 || rotation[3] != 1; }
        public bool ShouldSerializescale() { return scale[0] != 1 || scale[1] != 1 || scale[2] != 1; }
    }

    /// <summary>
    /// Same fields and defaults as NodeChunk but without JsonIgnore or ShouldSerialize members;
    /// [Serializable] lets Unity's serializer store it.
    /// </summary>
    [System.Serializable]
    public class NodeVRM
    {
        public int mesh = -1;
        public string name = "";
        public float[] rotation = new float[] { 0, 0, 0, 1 };
        public float[] scale = new float[] { 1, 1, 1 };
        public float[] translation = new float[] { 0, 0, 0 };
        public int skin = -1;
        public int[] children = new int[] { };

        public Vector3 Translation => new Vector3(translation[0], translation[1], translation[2]);

        public Quaternion Rotation => new Quaternion(rotation[0], rotation[1], rotation[2], rotation[3]);
        public Vector3 Scale => new Vector3(scale[0], scale[1], scale[2]);
    }

    /// <summary>
    /// The filter and wrap fields hold the numeric values of the nested enums as plain ints.
    /// </summary>
    public class Sampler
    {
        public enum FilterMode
        {
            Nearest = 9728,
            Linear = 9729,
            NearestMipmapNearest = 9984,
            LinearMipmapNearest = 9985,
            NearestMipmapLinear = 9986,
            LinearMipmapLinear = 9987,
        }

        public enum WrapMode
        {
            ClampToEdge = 33071,
            MirroredRepeat = 33648,
            Repeat = 10497
        }

        public int magFilter;
        public int minFilter;

        public int wrapS;
        public int wrapT;
    }

    public class SceneChunk
    {
        public int[] nodes;
    }

    public class SkinChunk
    {
        /// <summary>
        /// -1 is kept when the JSON gives no value.
        /// </summary>
        public int inverseBindMatrices = -1;
        public int skeleton = -1;
        public int[] joints;
    }

    public class TextureChunk
    {
        public int sampler;
        public int source;
    }

    /// <summary>
    /// Plain x, y, z holder for JSON; ToVector3 copies the components into a Unity vector.
    /// </summary>
    public struct Vector3Json
    {
        public float x;
        public float y;
        public float z;

        public Vector3 ToVector3()
        {
            return new Vector3(x, y, z);
        }
    }

    public struct Vector4Json
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Vector4 ToVector4()
        {
            return new Vector4(x, y, z, w);
        }
    }

    /// <summary>
    /// Root of the JSON chunk: top-level lists that other objects refer to by index (a node's mesh
    /// indexes meshes, a texture's source indexes images), the active scene index and the extension
    /// block. animations is written only when non-empty.
    /// </summary>
    public class VRMChunk
    {
        public List<Accessors> accessors = new List<Accessors>();
        public List<MaterialChunk> materials = new List<MaterialChunk>();
        public List<MeshChunk> meshes = new List<MeshChunk>();

        public List<NodeChunk> nodes = new List<NodeChunk>();

        public List<SceneChunk> scenes = new List<SceneChunk>();

        public int scene;

        public List<SkinChunk> skins = new List<SkinChunk>();
        public List<TextureChunk> textures = new List<TextureChunk>();
        public List<Sampler> samplers = new List<Sampler>();
        public List<Buffer> buffers = new List<Buffer>();
        public List<BufferView> bufferViews = new List<BufferView>();
        public string[] extensionsUsed = new string[] { };
        public List<Animation> animations = new List<Animation>();

        public Asset asset = new Asset();
        public List<ImageChunk> images = new List<ImageChunk>();
        public Extensions extensions = new Extensions();
        public bool ShouldSerializeanimations() { return animations.Count > 0; }
    }

    /// <summary>
    /// Empty types accept any JSON object while keeping none of its fields, since Newtonsoft.Json
    /// ignores unknown members by default.
    /// </summary>
    public class MaterialChunk
    {
    }

    public class Buffer
    {
    }

    public class Animation
    {
    }

    public class Asset
    {
    }

    /// <summary>
    /// bufferView is the index into bufferViews that holds the encoded image bytes.
    /// </summary>
    public class ImageChunk
    {
        public string name;
        public int bufferView;
    }

    public class Extensions
    {
        /// <summary>
        /// Mapped from the key VRM under extensions; it stays null when the file has no such key.
        /// </summary>
        public ExtensionVRM VRM;
    }

    /// <summary>
    /// The VRM extension, as far as the material reader needs it.
    /// </summary>
    public class ExtensionVRM
    {
        public List<MaterialPropertiesVRM> materialProperties = new List<MaterialPropertiesVRM>();
    }
}
