/*
 * Turns material records into Unity materials, from either a binary HEO stream or a VRM/glTF JSON
 * chunk. Read or ReadVRM(core) fills a list of MaterialData. Setup then creates one Material per
 * record whose type maps to a shader, applying blend state, colours, textures, tiling and
 * type-specific properties in that order. The VRM paths can instead build materials straight from
 * materialProperties. CreateMaterial rewrites static texture and colour slot names for each
 * material, and Setup reads those names right after it, so the two calls must stay paired. The
 * created materials sit in one list that GetMaterial indexes and Dispose destroys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace ALVERIX.SolvaZo.AssetGenerator
{
    /// <summary>
    /// Owns the Material objects it creates. Dispose destroys whatever is in the current list, so
    /// materials handed out through Materials or GetMaterial must not be used after it.
    /// </summary>
    public class HEOMaterialReader : IDisposable
    {
        /// <summary>
        /// Decides which optional fields the binary layout holds: the MToon shade texture index
        /// after Version36, and custom shader tags after Version41.
        /// </summary>
        private readonly HEOVersion _version;
        /// <summary>
        /// Null until Read or ReadVRM(core) runs, and both MaterialCount and Setup need it filled.
        /// Its order follows the source records, including records that Setup cannot turn into a
        /// material.
        /// </summary>
        private List<MaterialData> _materialDatas;
        /// <summary>
        /// Setup, SetMToonMaterial and ReadVRM(VRMChunk...) each assign a new list here. Its
        /// positions are the indices GetMaterial and TryAddUVScroll use.
        /// </summary>
        private List<Material> _materials = new List<Material>();
        /// <summary>
        /// Holds the data of materials whose WaitTime is above zero, keyed by their positions counted
        /// over created materials only. TryAddUVScroll looks an index up here.
        /// </summary>
        private Dictionary<Int32, MaterialData> _needHEOUVScroller = new Dictionary<Int32, MaterialData>();
        //NOTE Color
        private static readonly String _tex0Name = "_MainTex";
        //NOTE Normal
        private static String _tex1Name = "_BumpMap";
        private static readonly String _tex2Name = "_EmissionMap";
        /// <summary>
        /// These texture slot names are static and set by CreateMaterial. A name set for one
        /// material stays for every later material and every other reader until another shader type
        /// overwrites it. _tex1Name is set back to "_BumpMap" for each material; Fur renames it.
        /// </summary>
        private static String _tex3Name = "";
        /// <summary>
        /// The slot 4 and slot 5 names are set only by the MToon branch of CreateMaterial, and
        /// Setup uses them only for MToon records.
        /// </summary>
        private static String _tex4Name = "";
        private static String _tex5Name = "";
        /// <summary>
        /// CreateMaterial sets this back to "_Color" for each material; UTS switches it to "_BaseColor".
        /// </summary>
        private static String _ColorPropertyName = "_Color";
        /// <summary>
        /// These two names stay fixed. Setup writes both properties whenever the shader has them,
        /// and its type switch may later write the same properties again.
        /// </summary>
        private static readonly String _MetallicPropertyName = "_Metallic";
        private static readonly String _GlossinessPropertyName = "_Glossiness";
        
        /// <summary>
        /// CreateMaterial sets this to true for Standard, MToon, UTS, AutodeskInteractive and
        /// WaterPlane. Nothing here sets it back to false, so once true it stays true for every
        /// reader.
        /// </summary>
        public static Boolean _useMaterialColor;
        public static Boolean _forceCutoff;
        public static Boolean _doubleSide;
        public static Boolean _userVertexColor;
        
        /// <summary>
        /// Throws if called before a read fills the data. It counts records, not created materials,
        /// so it can exceed Materials.Count when some records get no material.
        /// </summary>
        public Int32 MaterialCount => _materialDatas.Count;
        public List<Material> Materials => _materials;

        public HEOMaterialReader(HEOVersion version)
        {
            _version = version;
        }

        /// <summary>
        /// Parses a count-prefixed run of material records, each read strictly in order: a fixed
        /// header, texture indices, two scale/offset pairs, an optional UV scroll block, then a
        /// type-specific block. A field read out of order shifts every later record. Each call
        /// replaces the earlier data with a fresh list.
        /// </summary>
        public void Read(BinaryReader reader)
        {
            _materialDatas = new List<MaterialData>();
            // A count of zero or less gives an empty list and reads nothing more.
            var count = reader.ReadInt32();
            for (var i = 0; i < count; i++)
            {
                // The header is read in declaration order: name, type, blend mode, cutoff, three
                // flag bytes (only the value 1 counts as true), two colours and three texture
                // indices.
                var data = new MaterialData
                {
                    Name = reader.ReadNullTerminatedString(),
                    Type = (ShaderType)reader.ReadInt32(),
                    BlendMode = (BlendMode)reader.ReadInt32(),
                    CutOff = reader.ReadSingle(),
                    CullMode = reader.ReadByte() == 1,
                    UsingLightScattering = reader.ReadByte() == 1,
                    UsingVertexColor = reader.ReadByte() == 1,
                    MainColor = reader.ReadColor(),
                    EmissionColor = reader.ReadColor(),
                    TextureIndex0 = reader.ReadInt32(),
                    TextureIndex1 = reader.ReadInt32(),
                    TextureIndex2 = reader.ReadInt32(),
                };

                // The record is added before its remaining fields are read, so if a later read
                // throws, the partly filled record stays in the list.
                _materialDatas.Add(data);

                // A fourth texture index exists only for AutodeskInteractive and for Standard.
                // Setup uses the same test, so the two places must stay in step.
                if (data.Type == ShaderType.AutodeskInteractive || data.Type == ShaderType.Standard)
                {
                    data.TextureIndex3 = reader.ReadInt32();
                }
                // Example: an MToon record in a file newer than Version36 carries six indices (0,
                // 1, 2, 4, 5, 6) and no index 3. In Version36 or older it carries five.
                if (data.Type == ShaderType.MToon)
                {
                    data.TextureIndex4 = reader.ReadInt32();
                    data.TextureIndex5 = reader.ReadInt32();
                    if (_version > HEOVersion.Version36)
                    {
                        // shadetexture
                        data.TextureIndex6 = reader.ReadInt32();
                    }
                }

                // These pairs follow the indices for every type. Setup applies pair 0 to the
                // colour slot and pair 1 to whatever the normal slot is named at that moment.
                data.Texture0Scale = reader.ReadVector2();
                data.Texture0Offset = reader.ReadVector2();
                data.Texture1Scale = reader.ReadVector2();
                data.Texture1Offset = reader.ReadVector2();

                // Read HEO UV Scroll
                if (reader.ReadInt32() == 1)
                {
                    // The scroll block is present only when the flag is 1; any other value means
                    // the next bytes belong to the type-specific block. Setup marks the material
                    // for a scroller when WaitTime ends up above zero.
                    data.WaitTime = reader.ReadSingle();
                    data.ScrollTime = reader.ReadSingle();
                    // A length of zero or less leaves an empty step list.
                    var length = reader.ReadInt32();
                    data.StepUVList = new List<Vector2>();
                    for (var a = 0; a < length; a++)
                    {
                        data.StepUVList.Add(reader.ReadVector2());
                    }
                }

                // Only the type-specific block is guarded. If the stream ends inside it, the
                // record keeps what was read and the loop goes on. The next record's header reads
                // sit outside the try, though, and would throw.
                try
                {
                    switch (data.Type)
                    {
                        // Standard
                        case ShaderType.Standard:
                        // AutodeskInteractive
                        case ShaderType.AutodeskInteractive:
                            // StandardData.Metallic
                            data.StandardData.Metallic = reader.ReadSingle();
                            // TextureIndex3 was read above for these two types, and it decides
                            // what this float is. With a gloss texture (index not -1) it is
                            // GlossMapScale; otherwise it is Glossiness. Example: index 5 with a
                            // stored 0.8 puts 0.8 into GlossMapScale and leaves Glossiness
                            // unchanged.
                            if (data.TextureIndex3 != -1)
                            {
                                data.StandardData.GlossMapScale = reader.ReadSingle();
                            }
                            else
                            {
                                data.StandardData.Glossiness = reader.ReadSingle();

                            }
                            break;

                        // MToon
                        case ShaderType.MToon:
                            // MToon.ShadeShift
                            data.MToon.ShadeShift = reader.ReadSingle();

                            // MToon.ShadeToony
                            data.MToon.ShadeToony = reader.ReadSingle();

                            // MToon.RimColor
                            data.MToon.RimColor = reader.ReadColor();

                            // MToon.RimLightingMix
                            data.MToon.RimLightingMix = reader.ReadSingle();

                            // MToon.RimFresnelPower
                            data.MToon.RimFresnelPower = reader.ReadSingle();

                            // MToon.RimLift
                            data.MToon.RimLift = reader.ReadSingle();

                            // MToon.OutlineWidthType
                            data.MToon.OutlineWidthType = (OutlineWidthType)reader.ReadInt32();

                            // MToon.OutlineColor
                            data.MToon.OutlineColor = reader.ReadColor();

                            // MToon.OutlineWidth
                            data.MToon.OutlineWidth = reader.ReadSingle();

                            // Read UV Anim
                            if (reader.ReadInt32() == 1)
                            {
                                // The int between ScrollTime and the scroll speeds is read and
                                // dropped only so that the stream position stays right.
                                data.MToon.WaitTime = reader.ReadSingle();
                                data.MToon.ScrollTime = reader.ReadSingle();
                                // sin無効化
                                reader.ReadInt32();
                                data.MToon.UVAnimScrollX = reader.ReadSingle();
                                data.MToon.UVAnimScrollY = reader.ReadSingle();
                            }
                            break;

                        // UTS
                        case ShaderType.UTS:
                            // UTS.FirstColor
                            data.UTS.FirstColor = reader.ReadColor();

                            // UTS.BaseColorStep
                            data.UTS.BaseColorStep = reader.ReadSingle();

                            // UTS.BaseShadeFeather
                            data.UTS.BaseShadeFeather = reader.ReadSingle();

                            // UTS.SecondShadeColor
                            data.UTS.SecondShadeColor = reader.ReadColor();

                            // UTS.ShadeColorStep
                            data.UTS.ShadeColorStep = reader.ReadSingle();

                            // UTS.ShadesFeather
                            data.UTS.ShadesFeather1st2nd = reader.ReadSingle();

                            // UTS.OutlineWidth
                            data.UTS.OutlineWidth = reader.ReadSingle();

                            // UTS.OutlineColor
                            data.UTS.OutlineColor = reader.ReadColor();
                            break;

                        // Water
                        case ShaderType.WaterPlane:
                            // Water.AddColor
                            data.Water.AddColor = reader.ReadColor();

                            // Water.SpecuColor
                            data.Water.SpecuColor = reader.ReadColor();

                            // Water.SpecPower
                            data.Water.SpecPower = reader.ReadSingle();

                            // Water.WaveMagX
                            data.Water.WaveMagX = reader.ReadSingle();

                            // Water.WaveMagY
                            data.Water.WaveMagY = reader.ReadSingle();

                            // Water.WaveSpeed
                            data.Water.WaveSpeed = reader.ReadSingle();

                            // Water.WaveSize
                            data.Water.WaveSize = reader.ReadSingle();
                            break;

                        // Fur
                        case ShaderType.Fur:
                            // The layer count is stored as an int here. Setup passes it to
                            // SetFloat, which converts it to float.
                            data.FurType.FurLength = reader.ReadSingle();
                            data.FurType.NumofLayer = reader.ReadInt32();
                            break;

                        // Custom
                        case ShaderType.Custom:
                            // Consumes the custom shader block without storing it. The record
                            // still stays in the list, but CreateMaterial returns null for Custom,
                            // so Setup skips it.
                            AnalyzeCustomShader(reader);
                            break;
                    }
                }
                catch (EndOfStreamException)
                {
                    //ignore
                }
            }
        }

        /// <summary>
        /// Advances the reader past a custom shader description: a name, then eight count-prefixed
        /// lists of name/value pairs (colour, Vector4, int, float, one-byte bool, texture offset,
        /// texture scale, texture index), plus a tag list after Version41. The values are read and
        /// discarded. Every value width must match the stream, or all later records are misread.
        /// </summary>
        private void AnalyzeCustomShader(BinaryReader reader)
        {
            // Shader Name
            reader.ReadNullTerminatedString();

            // Color Property
            var propCount = reader.ReadInt32();
            for (var a = 0; a < propCount; a++)
            {
                // Name
                var name = reader.ReadNullTerminatedString();

                // Value
                var color = reader.ReadColor();
            }

            // Vector Number
            var vectorNum = reader.ReadInt32();

            // Vector Property
            for (var a = 0; a < vectorNum; a++)
            {
                // Name
                var name = reader.ReadNullTerminatedString();

                // Value
                var value = reader.ReadVector4();
            }

            // Int Number
            var intNum = reader.ReadInt32();

            // Int Property
            for (var a = 0; a < intNum; a++)
            {
                // Name
                var name = reader.ReadNullTerminatedString();

                // Value
                var value = reader.ReadInt32();
            }

            // Float Number
            var floatNum = reader.ReadInt32();

            // Float Property
            for (var a = 0; a < floatNum; a++)
            {
                // Name
                var name = reader.ReadNullTerminatedString();

                // Value
                var value = reader.ReadSingle();
            }

            // Boolean Number
            var boolNum = reader.ReadInt32();

            // Boolean Property
            for (var a = 0; a < boolNum; a++)
            {
                // Name
                var name = reader.ReadNullTerminatedString();

                // Value
                var value = reader.ReadBoolean();
            }

            // Texture Offset Number
            var texOffsetNum = reader.ReadInt32();
            for (var a = 0; a < texOffsetNum; a++)
            {
                // Name
                var name = reader.ReadNullTerminatedString();

                // Offset
                var value = reader.ReadVector2();
            }

            // Texture Scale Number
            var texScaleNum = reader.ReadInt32();

            // Texture Scale Property
            for (var a = 0; a < texScaleNum; a++)
            {
                // Name
                var name = reader.ReadNullTerminatedString();

                // Scale
                var value = reader.ReadVector2();
            }

            // Texture Index Number
            var texIndexNum = reader.ReadInt32();

            // Texture Index Property
            for (var a = 0; a < texIndexNum; a++)
            {
                // Name
                var name = reader.ReadNullTerminatedString();

                // Index
                var value = reader.ReadInt32();
            }

            // Tags exist only in files newer than Version41. Reading them from older files would
            // consume the next record's bytes.
            if (_version > HEOVersion.Version41)
            {
                // Tag Number
                var tagNum = reader.ReadInt32();

                // Tag Property
                for (var a = 0; a < tagNum; a++)
                {
                    // Name
                    var name = reader.ReadNullTerminatedString();

                    // Value
                    var value = reader.ReadInt32();
                }
            }
        }

        /// <summary>
        /// Builds one material per VRM property set. It falls back to VRM/MToon when the named
        /// shader is missing and throws when that one is missing too. The texture list is turned
        /// into an array for each entry and passed to the property set, which fills the material.
        /// </summary>
        public void SetMToonMaterial(MaterialPropertiesVRM[] vrms, HEOTextureListReader textures)
        {
            _materials = new List<Material>();
            foreach (var vrm in vrms)
            {
                var shader = Shader.Find(vrm.shader);
                if (shader == null)
                {
                    shader = Shader.Find("VRM/MToon");
                }
                if (shader == null)
                {
                    throw new ShaderNotFoundException("VRM/MToon");
                }
                // The configured material is copied into a new instance and the first one is
                // destroyed at once, so exactly one material per entry survives, at the same
                // position as its entry in vrms.
                var originalMat = new Material(shader);
                vrm.SetMaterial(originalMat, textures.Textures.ToArray<Texture>());
                var result = new Material(originalMat);
                UnityEngine.Object.DestroyImmediate(originalMat);
                _materials.Add(result);
            }
        }
        
        /// <summary>
        /// Creates materials from _materialDatas in order, so Read or ReadVRM(core) must run first.
        /// Each record goes through the same steps: CreateMaterial, then blend state, generic
        /// colour/metal/gloss/emission values, textures and tiling, then type-specific properties,
        /// then Standard keyword fix-up. Later steps can overwrite what earlier ones wrote.
        /// </summary>
        public void Setup(HEOTextureListReader textures)
        {
            // Both collections start empty on each call, so marks and materials from an earlier
            // Setup are no longer held by the reader.
            _needHEOUVScroller = new Dictionary<Int32, MaterialData>();
            _materials = new List<Material>();
            // Counts created materials only, so it equals each material's index in _materials even
            // when records are skipped.
            var count = 0;
            foreach (var data in _materialDatas)
            {
                var mat = CreateMaterial(data.Type, data.Name, data);
                // Records whose type has no shader here are skipped, and from then on record and
                // material indices differ. Example: records Standard, Custom, MToon give two
                // materials, with the MToon one at index 1.
                if (mat == null)
                {
                    continue;
                }
                _materials.Add(mat);

                // The numeric value of the blend mode enum is written to _Mode as is. The render
                // queue, blend factors, depth write and alpha keywords are set here directly, because
                // setting _Mode alone does not update them.
                mat.SetFloat("_Mode", (Single)data.BlendMode);
                switch (data.BlendMode)
                {
                    // Opaque only sets the queue. A new material keeps its shader's defaults for
                    // blending and depth write.
                    case BlendMode.Opaque:
                        mat.renderQueue = (Int32)RenderQueue.Geometry;
                        break;

                    case BlendMode.Cutout:
                        mat.renderQueue = (Int32)RenderQueue.AlphaTest;
                        mat.EnableKeyword("_ALPHATEST_ON");
                        break;

                    // 半透明描画は顔の焼き込み模様などに(WF非推奨)
                    case BlendMode.Fade:
                    // Fade and Transparent are treated alike: alpha blending, depth write off and
                    // the transparent queue.
                    case BlendMode.Transparent:
                        mat.renderQueue = (Int32)RenderQueue.Transparent;
                        mat.SetInt("_SrcBlend", (Int32)UnityEngine.Rendering.BlendMode.SrcAlpha);
                        mat.SetInt("_DstBlend", (Int32)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                        mat.SetInt("_ZWrite", 0);
                        mat.EnableKeyword("_ALPHABLEND_ON");
                        break;
                }

                // The cutoff is written for any shader that has the property, not only for Cutout
                // materials.
                if (mat.HasProperty("_Cutoff"))
                {
                    mat.SetFloat("_Cutoff", data.CutOff);
                }

                if (mat.HasProperty("_CullMode"))
                {
                    // CullMode holds the double-sided flag: true culls nothing (Off, 0), false culls
                    // back faces (Back, 2).
                    mat.SetInt("_CullMode", data.CullMode ? 0 : 2);
                }

                if (mat.HasProperty(_ColorPropertyName))
                {
                    mat.SetColor(_ColorPropertyName, data.MainColor);
                }

                // These generic writes come before the type switch. For Standard and
                // AutodeskInteractive, the switch writes _Metallic and _Glossiness again from
                // StandardData, and those later values win.
                if (mat.HasProperty(_MetallicPropertyName))
                {
                    // This enables the keyword whenever the shader has _Metallic. For the Standard
                    // shader, SetKeywords at the end of the loop resets it according to whether a
                    // metallic gloss texture is set.
                    mat.EnableKeyword("_METALLICGLOSSMAP");
                    mat.SetFloat(_MetallicPropertyName, data.MetallicFactor);
                }

                if (mat.HasProperty(_GlossinessPropertyName))
                {
                    mat.EnableKeyword("_METALLICGLOSSMAP");
                    // VRM is roughness, Unity is gloss.
                    mat.SetFloat(_GlossinessPropertyName, 1 - data.RoughnessFactor);
                }
                
                // EmissionColor
                if (data.Type == ShaderType.Standard)
                {
                    // Color.clear is all zeros, so any nonzero channel counts, even with alpha 0.
                    // Example: (1, 0, 0, 0) is applied and (0, 0, 0, 0) is skipped.
                    if (data.EmissionColor != Color.clear)
                    {
                        // Only Standard enables _EMISSION. On the shader used for that type,
                        // the colour has no effect without the keyword.
                        mat.EnableKeyword("_EMISSION");
	                    mat.SetColor("_EmissionColor", data.EmissionColor);	                    	
                    }
                }
                else if (data.Type == ShaderType.MToon)
                {
                    if (data.EmissionColor != Color.clear)
                    {
	                    // MToon takes the colour on _EmissionColor without enabling a keyword.
	                    mat.SetColor("_EmissionColor", data.EmissionColor);	                    	
                    }
                }
                else
                {
                    if (data.EmissionColor != Color.clear)
                    {
                        // Every other type writes to _Emission, with no HasProperty check.
                        mat.SetColor("_Emission", data.EmissionColor);                        
                    }
                }

                // Index -1 means no texture; any other index is looked up in the texture list.
                SetTexture(mat, data.TextureIndex0, _tex0Name, textures);
                SetTexture(mat, data.TextureIndex1, _tex1Name, textures);
                SetTexture(mat, data.TextureIndex2, _tex2Name, textures);
                if (data.Type == ShaderType.AutodeskInteractive || data.Type == ShaderType.Standard)
                {
                    SetTexture(mat, data.TextureIndex3, _tex3Name, textures);
                }

                if (data.Type == ShaderType.MToon)
                {
                    SetTexture(mat, data.TextureIndex4, _tex4Name, textures);
                    SetTexture(mat, data.TextureIndex5, _tex5Name, textures);
                }

                // Scale and offset apply to the slot names current at this point. For a Fur
                // material, _tex1Name is "_NoiseTex".
                SetTextureScale(mat, _tex0Name, data.Texture0Scale);
                SetTextureOffset(mat, _tex0Name, data.Texture0Offset);
                SetTextureScale(mat, _tex1Name, data.Texture1Scale);
                SetTextureOffset(mat, _tex1Name, data.Texture1Offset);
                // Materials are marked by their created-material position. Because count is unique
                // for each material, Add never meets a duplicate key.
                if (data.WaitTime > 0.0f)
                {
                    _needHEOUVScroller.Add(count, data);
                }

                switch (data.Type)
                {
                    // Standard
                    case ShaderType.Standard:
                    // AutodeskInteractive
                    case ShaderType.AutodeskInteractive:

                        SetMaterialFloatProperty(mat, "_Metallic", data.StandardData.Metallic);
                        SetMaterialFloatProperty(mat, "_Glossiness", data.StandardData.Glossiness);
                        // GlossMapScale is written only when a gloss texture index exists, which
                        // matches when Read stored it.
                        if (data.TextureIndex3 != -1)
                        {
                            SetMaterialFloatProperty(mat, "_GlossMapScale", data.StandardData.GlossMapScale);
                        }
                        break;

                    // MToon
                    case ShaderType.MToon:
                        mat.SetFloat("_ShadeShift", data.MToon.ShadeShift);
                        mat.SetFloat("_ShadeToony", data.MToon.ShadeToony);
                        mat.SetColor("_RimColor", data.MToon.RimColor);
                        mat.SetFloat("_RimLightingMix", data.MToon.RimLightingMix);
                        mat.SetFloat("_RimFresnelPower", data.MToon.RimFresnelPower);
                        mat.SetFloat("_RimLift", data.MToon.RimLift);
                        mat.SetFloat("_OutlineWidthMode", (Single)data.MToon.OutlineWidthType);
                        // Any width type above None enables both the fixed-colour and the
                        // world-width outline keywords together.
                        if (data.MToon.OutlineWidthType > OutlineWidthType.None)
                        {
                            mat.EnableKeyword("MTOON_OUTLINE_COLOR_FIXED");
                            mat.EnableKeyword("MTOON_OUTLINE_WIDTH_WORLD");
                        }
                        mat.SetColor("_OutlineColor", data.MToon.OutlineColor);
                        mat.SetFloat("_OutlineWidth", data.MToon.OutlineWidth);

                        // The scroll speeds are written only when the MToon wait time is above -1.
                        if (data.MToon.WaitTime > -1.0f)
                        {
                            SetMaterialFloatProperty(mat, "_UvAnimScrollX", data.MToon.UVAnimScrollX);
                            SetMaterialFloatProperty(mat, "_UvAnimScrollY", data.MToon.UVAnimScrollY);
                        }
                        break;

                    // UTS
                    case ShaderType.UTS:
                        mat.SetColor("_1st_ShadeColor", data.UTS.FirstColor);
                        mat.SetFloat("_BaseColor_Step", data.UTS.BaseColorStep);
                        mat.SetFloat("_BaseShade_Feather", data.UTS.BaseShadeFeather);
                        mat.SetColor("_2nd_ShadeColor", data.UTS.SecondShadeColor);
                        mat.SetFloat("_ShadeColor_Step", data.UTS.ShadeColorStep);
                        mat.SetFloat("_1st2nd_Shades_Feather", data.UTS.ShadesFeather1st2nd);
                        mat.SetFloat("_Outline_Width", data.UTS.OutlineWidth);
                        mat.SetColor("_Outline_Color", data.UTS.OutlineColor);
                        break;

                    case ShaderType.WaterPlane:
                        mat.SetColor("_AddColor", data.Water.AddColor);
                        mat.SetColor("_SpecuColor", data.Water.SpecuColor);
                        mat.SetFloat("_SpecPower", data.Water.SpecPower);
                        mat.SetFloat("_WaveMagX", data.Water.WaveMagX);
                        mat.SetFloat("_WaveMagY", data.Water.WaveMagY);
                        mat.SetFloat("_WaveSpeed", data.Water.WaveSpeed);
                        mat.SetFloat("_WaveSize", data.Water.WaveSize);
                        break;
                    case ShaderType.Fur:
                        mat.SetFloat("_FurLength", data.FurType.FurLength);
                        mat.SetFloat("_NumofLayer", data.FurType.NumofLayer);
                        break;
                }
                // Runs last so that, for the Standard shader, the normal map and metallic keywords
                // match the textures actually assigned, overriding any keyword enabled earlier in
                // the loop.
                SetKeywords(mat);
                count++;
            }
        }
        
        /// <summary>
        /// Writes only when the shader declares the property, so one call list can serve shaders
        /// with different property sets.
        /// </summary>
        private void SetMaterialFloatProperty(Material mat, String name, Single value)
        {
            if (mat.HasProperty(name))
            {
                mat.SetFloat(name, value);
            }
        }

        /// <summary>
        /// Reads the float before checking the property, so the stream advances four bytes whether
        /// or not the value is applied.
        /// </summary>
        private void SetMaterialFloatProperty(BinaryReader reader, String name, Material mat)
        {
            var value = reader.ReadSingle();
            if (mat.HasProperty(name))
            {
                mat.SetFloat(name, value);
            }
        }

        /// <summary>
        /// Index -1 means no texture. Other indices go straight to the texture list and are
        /// assigned without a HasProperty check.
        /// </summary>
        private void SetTexture(Material mat, Int32 index, String propName, HEOTextureListReader texs)
        {
            if (index != -1)
            {
                var tex = texs.GetTexture(index);
                mat.SetTexture(propName, tex);
            }
        }

        /// <summary>
        /// Always consumes an Int32 first, then assigns the same way as the other overload.
        /// </summary>
        private void SetTexture(BinaryReader reader, String propName, Material mat, HEOTextureListReader texs)
        {
            var index = reader.ReadInt32();
            if (index != -1)
            {
                var tex = texs.GetTexture(index);
                mat.SetTexture(propName, tex);
            }
        }

        /// <summary>
        /// Skips shaders that lack the property, so slot names chosen for other types cause no
        /// writes.
        /// </summary>
        private void SetTextureScale(Material mat, String propName, Vector2 value)
        {
            if (mat.HasProperty(propName))
            {
                mat.SetTextureScale(propName, value);
            }
        }

        /// <summary>
        /// Consumes two floats even when the property is absent, which keeps the stream aligned.
        /// </summary>
        private void SetTextureScale(BinaryReader reader, String propName, Material mat)
        {
            var value = reader.ReadVector2();
            if (mat.HasProperty(propName))
            {
                mat.SetTextureScale(propName, value);
            }
        }

        private void SetTextureOffset(Material mat, String propName, Vector2 offset)
        {
            if (mat.HasProperty(propName))
            {
                mat.SetTextureOffset(propName, offset);
            }
        }

        /// <summary>
        /// Like the scale overload, this reads the offset before checking the property.
        /// </summary>
        private void SetTextureOffset(BinaryReader reader, String propName, Material mat)
        {
            var value = reader.ReadVector2();
            if (mat.HasProperty(propName))
            {
                mat.SetTextureOffset(propName, value);
            }
        }

        /// <summary>
        /// Picks a shader by type and also sets the static slot names that Setup uses next, so it
        /// must run right before that material's property writes. It throws ShaderNotFoundException
        /// when a required shader is missing, and returns null for types it does not handle, such
        /// as Custom.
        /// </summary>
        private Material CreateMaterial(ShaderType type, String name, MaterialData data)
        {
            // Each material starts from the default normal and colour names; Fur and UTS rename them.
            _tex1Name = "_BumpMap";
            _ColorPropertyName = "_Color";
            switch (type)
            {
                case ShaderType.Standard:
                    _useMaterialColor = true;
                    var shaderName = "";
                    // With vertex colours, a Standard record uses a WF fake-fur shader and leaves
                    // _tex3Name untouched. Without them it uses Standard and points slot 3 at the
                    // metallic gloss map.
                    if (data.UsingVertexColor)
                    {
                        shaderName = "UnlitWF/WF_FakeFur_Transparent";
                    }
                    else
                    {
                        shaderName = "Standard";
                        _tex3Name = "_MetallicGlossMap";
                    }
                    var std = Shader.Find(shaderName);
                    if (std == null)
                    {
                        throw new ShaderNotFoundException(shaderName);
                    }
                    return new Material(std) { name = name };

                case ShaderType.MToon:
                    var mToon = Shader.Find("VRM/MToon");
                    if (mToon == null)
                    {
                        // The shader is checked before the slot 4 and 5 names change, so a missing
                        // shader leaves those names as they were.
                        throw new ShaderNotFoundException("VRM/MToon");
                    }
                    _useMaterialColor = true;
                    _tex4Name = "_SphereAdd";
                    _tex5Name = "_RimTexture";
                    return new Material(mToon) { name = name };

                case ShaderType.UTS:
                    var utsName = "UnityChanToonShader/Toon_DoubleShadeWithFeather";
                    var uts = Shader.Find(utsName);
                    if (uts == null)
                    {
                        throw new ShaderNotFoundException(utsName);
                    }
                    // UTS keeps its main colour in _BaseColor, so Setup's colour write follows
                    // this name.
                    _ColorPropertyName = "_BaseColor";
                    _useMaterialColor = true;
                    return new Material(uts) { name = name };

                case ShaderType.AutodeskInteractive:
                    var adsk = new Material(Shader.Find("Autodesk Interactive")) { name = name };
                    // For this shader, slot 3 is the specular gloss map.
                    _tex3Name = "_SpecGlossMap";
                    _useMaterialColor = true;
                    return adsk;
                    
                case ShaderType.WaterPlane:
                    var waterName = "ALVERIX/WaterPanel";
                    var water = Shader.Find(waterName);
                    if (water == null)
                    {
                        throw new ShaderNotFoundException(waterName);
                    }
                    _useMaterialColor = true;
                    return new Material(water) { name = name };
                
                case ShaderType.Unlit:
                    // For Unlit, the shader depends on the cull and blend settings, and the name
                    // is set after creation.
                    var unlitMaterial = CreateUnlitMaterial(data);
                    unlitMaterial.name = name;
                    return unlitMaterial;
                
                case ShaderType.UnlitWF:
                    // UnlitWF always uses the opaque variant whatever the BlendMode; Setup's blend
                    // writes still follow on the material.
                    var unlitWFName = "UnlitWF/WF_UnToon_Opaque";
                    var unlitWF = Shader.Find(unlitWFName);
                    if (unlitWF == null)
                    {
                        throw new ShaderNotFoundException(unlitWFName);
                    }
                    return new Material(unlitWF) { name = name };
                
                case ShaderType.Fur:
                    var furName = "ALVERIX/Fur";
                    var fur = Shader.Find(furName);
                    if (fur == null)
                    {
                        throw new ShaderNotFoundException(furName);
                    }
                    // The normal slot is renamed here for Fur.
                    _tex1Name = "_NoiseTex";
                    return new Material(fur) { name = name };

                default:
                    return null;
            }
        }

        /// <summary>
        /// CullMode true means the material is double-sided and selects the ALVERIX double-sided
        /// variants. Single-sided opaque materials use Unlit/Color when they have vertex colours
        /// and Unlit/Texture when they do not.
        /// </summary>
        private Material CreateUnlitMaterial(MaterialData data)
        {
            var shaderName = string.Empty;
            if (data.CullMode)
            {
                // Example: CullMode true with Cutout selects the double-sided cutoff variant,
                // while CullMode false with Cutout selects Unlit/Transparent Cutout.
                switch (data.BlendMode)
                {
                    case BlendMode.Opaque:
                        shaderName = "ALVERIX/DalnevikChanDoubleSided";
                        break;

                    case BlendMode.Cutout:
                        shaderName = "ALVERIX/DalnevikChanDoubleSidedCutoff";
                        break;

                    case BlendMode.Fade:
                    case BlendMode.Transparent:
                        shaderName = "ALVERIX/DalnevikChanDoubleSidedTransparent";
                        break;
                }
            }
            else
            {
                if (data.BlendMode == BlendMode.Transparent || data.BlendMode == BlendMode.Fade)
                {
                    shaderName = "Unlit/Transparent";
                }
                else if (data.BlendMode == BlendMode.Cutout)
                {
                    shaderName = "Unlit/Transparent Cutout";
                }
                else
                {
                    if (data.UsingVertexColor)
                    {
                        shaderName = "Unlit/Color";
                    }
                    else
                    {
                        shaderName = "Unlit/Texture";
                    }
                }
            }

            // A missing shader throws instead of falling back.
            var unlit = Shader.Find(shaderName);
            if (unlit == null)
            {
                throw new ShaderNotFoundException(shaderName);
            }
            return new Material(unlit);
        }

        /// <summary>
        /// Destroys every material in the current list immediately. The list itself is not cleared,
        /// so its entries compare equal to null in Unity afterwards.
        /// </summary>
        public void Dispose()
        {
            if (this._materials != null)
            {
                foreach (var mat in _materials)
                {
                    UnityEngine.Object.DestroyImmediate(mat);
                }
            }
        }

        /// <summary>
        /// The index counts created materials, not records. An out-of-range index throws
        /// ArgumentOutOfRangeException from the list.
        /// </summary>
        public Material GetMaterial(Int32 matIndex)
        {
            return _materials[matIndex];
        }

        /// <summary>
        /// Returns false when the index was not marked in Setup. Otherwise it hands the data of the
        /// material at the same index to EventBridge.
        /// </summary>
        public Boolean TryAddUVScroll(Int32 index, GameObject go)
        {
            // Only Setup adds keys, so before Setup every index returns false.
            if (!_needHEOUVScroller.TryGetValue(index, out var data))
            {
                return false;
            }
            EventBridge.RequestScroller(go, data);
            return true;
        }
        
        /// <summary>
        /// Reads the glTF materials from the JSON chunk into Unlit records ready for Setup. Only
        /// name, alphaMode, doubleSided, base colour, its texture index and transform, metallic and
        /// roughness are taken; every other field keeps the MaterialData default.
        /// </summary>
        public void ReadVRM(VRMParserCore core)
        {
            _materialDatas = new List<MaterialData>();
            // The JSON must hold a materials array. If it does not, the cast yields null and the
            // foreach throws NullReferenceException.
            foreach (var material in core.GetJSONChunk().GetProperty("materials") as JArray)
            {
                // Create Default Material
                var data = new MaterialData
                {
                    Type = ShaderType.Unlit
                };

                // Name
                data.Name = material["name"].Value<String>();

                // Blend Mode
                data.BlendMode = GetModeType(material["alphaMode"]);

                // Cull Mode
                var doubleSide = material["doubleSided"]?.Value<Boolean>();
                // A missing doubleSided gives false, so CullMode true means double-sided here, as
                // in the binary path.
                data.CullMode = doubleSide.HasValue && doubleSide.Value;

                // pbrMetallicRoughness
                var pbr = material["pbrMetallicRoughness"] ?? new JObject();
                // An absent pbrMetallicRoughness is replaced by an empty object above, so these
                // lookups find missing keys and fall back to white, no texture and zero metallic
                // and roughness.
                data.MainColor = GetColor(pbr, "baseColorFactor");
                var baseColorTexture = pbr["baseColorTexture"];
                if (baseColorTexture != null)
                {
                    var ext = baseColorTexture["extensions"];
                    if (ext != null)
                    {
                        var kht = ext["KHR_texture_transform"];
                        if (kht != null)
                        {
                            // The transform is copied only when KHR_texture_transform is present,
                            // and then both offset and scale must be arrays.
                            var offset = HEOMaterialReader.GetVector2(kht, "offset");
                            var scale = HEOMaterialReader.GetVector2(kht, "scale");
                            data.Texture0Offset = offset;
                            data.Texture0Scale = scale;
                        }
                    }
                    var index = baseColorTexture["index"];
                    if (index != null)
                    {
                        data.TextureIndex0 = index.Value<Int32>();
                    }
                }

                var metallic = pbr["metallicFactor"]?.Value<Single>();
                var roughness = pbr["roughnessFactor"]?.Value<Single>();
                // Example: metallicFactor 0.5 with no roughnessFactor gives MetallicFactor 0.5 and
                // RoughnessFactor 0.
                data.MetallicFactor = metallic ?? 0;
                data.RoughnessFactor = roughness ?? 0;
                _materialDatas.Add(data);
            }
        }

        /// <summary>
        /// Returns the VRM material property sets from extensions.VRM.materialProperties, or false
        /// with null when any level of that path is absent. It throws first if VRM/MToon is
        /// unavailable, even when the chunk has no VRM data.
        /// </summary>
        public Boolean TryReadChunk(VRMParserCore core, out MaterialPropertiesVRM[] materials)
        {
            var jsonChunk = core.GetJSONChunk();
            var shaderName = "VRM/MToon";
            if (Shader.Find(shaderName) == null)
            {
                throw new ShaderNotFoundException(shaderName);
            }
            if (jsonChunk == null)
            {
                materials = null;
                return false;
            }
            var ext = jsonChunk.GetProperty("extensions");
            if (ext == null)
            {
                materials = null;
                return false;
            }
            var vrm = ext["VRM"];
            if (vrm == null)
            {
                materials = null;
                return false;
            }
            var materialProperties = vrm["materialProperties"];
            if (materialProperties == null)
            {
                materials = null;
                return false;
            }
            var mats = new List<MaterialPropertiesVRM>();
            foreach (var jmat in materialProperties)
            {
                // Json.NET deserializes each entry into the property type.
                mats.Add(jmat.ToObject<MaterialPropertiesVRM>());
            }
            materials = mats.ToArray();

            return true;
        }

        /// <summary>
        /// A missing or non-array property gives white. An array must hold at least four numbers,
        /// in r, g, b, a order.
        /// </summary>
        private static Color GetColor(JToken token, String property)
        {
            var baseColor = token[property] as JArray;
            if (baseColor == null)
            {
                return Color.white;
            }
            var r = baseColor[0].Value<Single>();
            var g = baseColor[1].Value<Single>();
            var b = baseColor[2].Value<Single>();
            var a = baseColor[3].Value<Single>();
            return new Color(r, g, b, a);
        }

        /// <summary>
        /// The property must be an array of at least two numbers; a missing one has no fallback.
        /// </summary>
        public static Vector2 GetVector2(JToken token, String property)
        {
            var array = token[property] as JArray;
            var x = array[0].Value<Single>();
            var y = array[1].Value<Single>();
            return new Vector2(x, y);
        }

        /// <summary>
        /// Null means Opaque, the glTF default. BLEND maps to Transparent, while MASK and any
        /// unrecognised string map to Cutout. Example: "blend" in lower case is not matched and
        /// becomes Cutout.
        /// </summary>
        private static BlendMode GetModeType(JToken token)
        {
            if (token == null)
            {
                return BlendMode.Opaque;
            }

            var str = token.Value<String>();
            switch (str)
            {
                case "FADE":
                    return BlendMode.Fade;

                case "BLEND":
                    return BlendMode.Transparent;

                case "OPAQUE":
                    return BlendMode.Opaque;

                case "MASK":
                default:
                    return BlendMode.Cutout;
            }
        }

        /// <summary>
        /// Builds materials straight from VRM materialProperties when all their shaders exist;
        /// otherwise the glTF materials take their place.
        /// </summary>
        public void ReadVRM(VRMChunk vrmChunk, VRMParserCore core, HEOTextureListReader textures)
        {
            // Filled in place, material by material. On the fallback path Setup replaces this
            // list.
            _materials = new List<Material>();
            foreach (var matProp in vrmChunk.extensions.VRM.materialProperties)
            {
                var shaderName = matProp.shader;
                if (Shader.Find(shaderName) == null)
                {
                    Debug.LogWarning($"Shader not found: {shaderName}, Use default shader.");
                    // When a shader is missing, the materials built so far are destroyed, all glTF
                    // materials are read again and Setup rebuilds the whole list from them.
                    foreach (var built in _materials)
                    {
                        UnityEngine.Object.DestroyImmediate(built);
                    }
                    ReadVRM(core);
                    Setup(textures);
                    return;
                }
                else
                {
                    var result = new Material(Shader.Find(shaderName));
                    result.name = matProp.name;
                    // The render queue comes straight from the stored value, not from a blend
                    // mode.
                    result.renderQueue = matProp.renderQueue;

                    // set floats
                    foreach (var floatProperty in matProp.floatProperties)
                    {
                        result.SetFloat(floatProperty.Key, floatProperty.Value);
                    }

                    foreach (var vectorProperty in matProp.vectorProperties)
                    {
                        result.SetVector(vectorProperty.Key, vectorProperty.Value.ToVector4());
                    }

                    // Keywords are applied as stored, but SetKeywords below can override the
                    // normal map and metallic keywords for the Standard shader.
                    foreach (var keyword in matProp.keywordMap)
                    {
                        if (keyword.Value)
                        {
                            result.EnableKeyword(keyword.Key);
                        }
                        else
                        {
                            result.DisableKeyword(keyword.Key);
                        }
                    }

                    foreach (var tag in matProp.tagMap)
                    {
                        result.SetOverrideTag(tag.Key, tag.Value);
                    }

                    foreach (var texProp in matProp.textureProperties)
                    {
                        // Texture values are indices into the same texture list that Setup uses.
                        var tex = textures.GetTexture(texProp.Value);
                        result.SetTexture(texProp.Key, tex);
                    }
                    SetKeywords(result);

                    _materials.Add(result);
                }
            }
        }

        /// <summary>
        /// Touches only materials whose shader is named exactly Standard. Each of the two keywords
        /// is enabled when its texture is set and disabled otherwise, so it agrees with the
        /// textures assigned.
        /// </summary>
        private void SetKeywords(Material mat)
        {
            if (mat.shader.name == "Standard")
            {
                if (mat.GetTexture("_BumpMap") != null)
                {
                    mat.EnableKeyword("_NORMALMAP");
                }
                else
                {
                    mat.DisableKeyword("_NORMALMAP");
                }
                if (mat.GetTexture("_MetallicGlossMap") != null)
                {
                    mat.EnableKeyword("_METALLICGLOSSMAP");
                }
                else
                {
                    mat.DisableKeyword("_METALLICGLOSSMAP");
                }
            }
        }

    }
}
