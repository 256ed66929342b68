// Plain stand-in for the game engine's scripting API (not the engine): Shader and its table, Material, UnityEditor.ShaderUtil.
using System;
using System.Collections.Generic;
using UnityEditor;

namespace UnityEngine
{
    public sealed class Shader : Object
    {
        // The one shader table of the stand-in: name -> (default render queue, properties in order).
        // Property types: C Color, V Vector, F Float, R Range, T TexEnv, I Int. Lists of the engine's built-in
        // shaders and of the published packages follow those shaders' Properties blocks; the UnlitWF lists are
        // the base, normal-map, metallic, emission and lighting parts of theirs; the ALVERIX/ lists are the
        // properties that the library writes or tests on them.
        static readonly Dictionary<string, (int queue, string props)> s_Table = new Dictionary<string, (int, string)>
        {
            ["Standard"] = (2000,
                "_Color:C _MainTex:T _Cutoff:R _Glossiness:R _GlossMapScale:R _SmoothnessTextureChannel:F _Metallic:R " +
                "_MetallicGlossMap:T _SpecularHighlights:F _GlossyReflections:F _BumpScale:F _BumpMap:T _Parallax:R " +
                "_ParallaxMap:T _OcclusionStrength:R _OcclusionMap:T _EmissionColor:C _EmissionMap:T _DetailMask:T " +
                "_DetailAlbedoMap:T _DetailNormalMapScale:F _DetailNormalMap:T _UVSec:F _Mode:F _SrcBlend:F _DstBlend:F _ZWrite:F"),
            ["Autodesk Interactive"] = (2000,
                "_Color:C _MainTex:T _Cutoff:R _Glossiness:R _SpecGlossMap:T _Metallic:R _MetallicGlossMap:T " +
                "_SpecularHighlights:F _GlossyReflections:F _BumpScale:F _BumpMap:T _Parallax:R _ParallaxMap:T " +
                "_OcclusionStrength:R _OcclusionMap:T _EmissionColor:C _EmissionMap:T _DetailMask:T _DetailAlbedoMap:T " +
                "_DetailNormalMapScale:F _DetailNormalMap:T _UVSec:F _Mode:F _SrcBlend:F _DstBlend:F _ZWrite:F"),
            ["Unlit/Texture"] = (2000, "_MainTex:T"),
            ["Unlit/Color"] = (2000, "_Color:C"),
            ["Unlit/Transparent"] = (3000, "_MainTex:T"),
            ["Unlit/Transparent Cutout"] = (2450, "_MainTex:T _Cutoff:R"),
            ["VRM/MToon"] = (2000,
                "_Cutoff:R _Color:C _ShadeColor:C _MainTex:T _ShadeTexture:T _BumpScale:F _BumpMap:T _ReceiveShadowRate:R " +
                "_ReceiveShadowTexture:T _ShadingGradeRate:R _ShadingGradeTexture:T _ShadeShift:R _ShadeToony:R " +
                "_LightColorAttenuation:R _IndirectLightIntensity:R _RimColor:C _RimTexture:T _RimLightingMix:R " +
                "_RimFresnelPower:R _RimLift:R _SphereAdd:T _EmissionColor:C _EmissionMap:T _OutlineWidthTexture:T " +
                "_OutlineWidth:R _OutlineScaledMaxDistance:R _OutlineColor:C _OutlineLightingMix:R _UvAnimMaskTexture:T " +
                "_UvAnimScrollX:F _UvAnimScrollY:F _UvAnimRotation:F _MToonVersion:F _DebugMode:F _BlendMode:F " +
                "_OutlineWidthMode:F _OutlineColorMode:F _CullMode:F _OutlineCullMode:F _SrcBlend:F _DstBlend:F _ZWrite:F _AlphaToMask:F"),
            ["UnityChanToonShader/Toon_DoubleShadeWithFeather"] = (2000,
                "_CullMode:F _MainTex:T _BaseColor:C _Color:C _Is_LightColor_Base:F _1st_ShadeMap:T _1st_ShadeColor:C " +
                "_Is_LightColor_1st_Shade:F _2nd_ShadeMap:T _2nd_ShadeColor:C _Is_LightColor_2nd_Shade:F _NormalMap:T " +
                "_Is_NormalMapToBase:F _Set_SystemShadowsToBase:F _Tweak_SystemShadowsLevel:R _BaseColor_Step:R " +
                "_BaseShade_Feather:R _ShadeColor_Step:R _1st2nd_Shades_Feather:R _StepOffset:R " +
                "_Is_Filter_HiCutPointLightColor:F _Set_1st_ShadePosition:T _Set_2nd_ShadePosition:T _HighColor:C " +
                "_HighColor_Tex:T _Is_LightColor_HighColor:F _Is_NormalMapToHighColor:F _HighColor_Power:R " +
                "_Is_SpecularToHighColor:F _Is_BlendAddToHiColor:F _Is_UseTweakHighColorOnShadow:F _TweakHighColorOnShadow:R " +
                "_Set_HighColorMask:T _Tweak_HighColorMaskLevel:R _RimLight:F _RimLightColor:C _Is_LightColor_RimLight:F " +
                "_Is_NormalMapToRimLight:F _RimLight_Power:R _RimLight_InsideMask:R _RimLight_FeatherOff:F " +
                "_LightDirection_MaskOn:F _Tweak_LightDirection_MaskLevel:R _Add_Antipodean_RimLight:F _Ap_RimLightColor:C " +
                "_Is_LightColor_Ap_RimLight:F _Ap_RimLight_Power:R _Ap_RimLight_FeatherOff:F _Set_RimLightMask:T " +
                "_Tweak_RimLightMaskLevel:R _MatCap:F _MatCap_Sampler:T _MatCapColor:C _Is_LightColor_MatCap:F " +
                "_Is_BlendAddToMatCap:F _Tweak_MatCapUV:R _Rotate_MatCapUV:R _Is_NormalMapForMatCap:F _NormalMapForMatCap:T " +
                "_Rotate_NormalMapForMatCapUV:R _Is_UseTweakMatCapOnShadow:F _TweakMatCapOnShadow:R _Set_MatcapMask:T " +
                "_Tweak_MatcapMaskLevel:R _Emissive_Tex:T _Emissive_Color:C _OUTLINE:F _Outline_Width:F _Farthest_Distance:F " +
                "_Nearest_Distance:F _Outline_Sampler:T _Outline_Color:C _Is_BlendBaseColor:F _Is_OutlineTex:F _OutlineTex:T " +
                "_Offset_Z:F _Is_BakedNormal:F _BakedNormal:T _GI_Intensity:R _Unlit_Intensity:R _Is_Filter_LightColor:F " +
                "_Is_BLD:F _Offset_X_Axis_BLD:R _Offset_Y_Axis_BLD:R _Inverse_Z_Axis_BLD:F"),
            ["UnlitWF/WF_UnToon_Opaque"] = (2000,
                "_MainTex:T _Color:C _CullMode:F _UseVertexColor:R _NM_Enable:F _BumpMap:T _NM_InvConvex:F _BumpScale:R " +
                "_NM_Power:R _FlipMirror:F _MT_Enable:F _MT_Metallic:R _MT_ReflSmooth:R _MT_Brightness:R _MetallicGlossMap:T " +
                "_SpecGlossMap:T _ES_Enable:F _EmissionColor:C _EmissionMap:T _GL_LevelMin:R _GL_LevelMax:R _GL_BlendPower:R _GL_CastShadow:R"),
            ["UnlitWF/WF_FakeFur_Transparent"] = (3000,
                "_MainTex:T _Color:C _FUR_Height:R _FUR_Repeat:R _FUR_NoiseTex:T _FUR_Vector:V _FUR_Random:R _FUR_BumpMap:T " +
                "_FlipMirror:F _FUR_ShadowPower:R _FUR_TintColorBase:C _FUR_TintColorTip:C _FUR_MaskTex:T _FUR_InvMaskVal:R " +
                "_GL_LevelMin:R _GL_LevelMax:R _GL_BlendPower:R _GL_CastShadow:R"),
            ["ALVERIX/WaterPanel"] = (3000, Common + " _BumpMap:T _AddColor:C _SpecuColor:C _SpecPower:F _WaveMagX:F _WaveMagY:F _WaveSpeed:F _WaveSize:F"),
            ["ALVERIX/Fur"] = (3000, Common + " _NoiseTex:T _FurLength:F _NumofLayer:F"),
            ["ALVERIX/DalnevikChanDoubleSided"] = (2000, Common + " _BumpMap:T"),
            ["ALVERIX/DalnevikChanDoubleSidedCutoff"] = (2450, Common + " _BumpMap:T"),
            ["ALVERIX/DalnevikChanDoubleSidedTransparent"] = (3000, Common + " _BumpMap:T"),
        };

        // What HEOMaterialReader.Setup writes or tests on every material it makes.
        const string Common = "_Color:C _MainTex:T _EmissionMap:T _Cutoff:R _CullMode:F _Metallic:R _Glossiness:R _Emission:C _Mode:F";

        static readonly Dictionary<string, Shader> s_Cache = new Dictionary<string, Shader>();

        internal readonly string[] m_PropNames;
        internal readonly ShaderUtil.ShaderPropertyType[] m_PropTypes;
        readonly int m_Queue;

        Shader(string name, int queue, string props)
        {
            this.name = name;
            m_Queue = queue;
            string[] items = props.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            m_PropNames = new string[items.Length];
            m_PropTypes = new ShaderUtil.ShaderPropertyType[items.Length];
            for (int i = 0; i < items.Length; i++)
            {
                string[] p = items[i].Split(':');
                m_PropNames[i] = p[0];
                m_PropTypes[i] = p[1] switch
                {
                    "C" => ShaderUtil.ShaderPropertyType.Color,
                    "V" => ShaderUtil.ShaderPropertyType.Vector,
                    "F" => ShaderUtil.ShaderPropertyType.Float,
                    "R" => ShaderUtil.ShaderPropertyType.Range,
                    "T" => ShaderUtil.ShaderPropertyType.TexEnv,
                    _ => ShaderUtil.ShaderPropertyType.Int,
                };
            }
        }

        /// <summary>
        /// Only the names in the table exist here. Any other shader gives null, even one the engine
        /// would find. A found shader has only its listed properties, so HasProperty is false for
        /// every other property of the real shader.
        /// </summary>
        public static Shader Find(string name)
        {
            if (name == null) return null;
            lock (s_Cache)
            {
                if (s_Cache.TryGetValue(name, out Shader s)) return s;
                if (!s_Table.TryGetValue(name, out var entry)) return null;
                s = new Shader(name, entry.queue, entry.props);
                s_Cache[name] = s;
                return s;
            }
        }

        public int renderQueue { get { return m_Queue; } }

        internal bool HasProperty(string propertyName) { return Array.IndexOf(m_PropNames, propertyName) >= 0; }
    }

    public class Material : Object
    {
        Shader m_Shader;
        int m_CustomQueue = -1;
        Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        Dictionary<string, Vector4> m_Vectors = new Dictionary<string, Vector4>();
        Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();
        List<string> m_Keywords = new List<string>();
        Dictionary<string, string> m_Tags = new Dictionary<string, string>();

        public Material(Shader shader)
        {
            if ((object)shader == null) throw new ArgumentNullException(nameof(shader), "Value cannot be null.");
            m_Shader = shader;
        }

        public Material(Material source)
        {
            if ((object)source == null) throw new ArgumentNullException(nameof(source), "Value cannot be null.");
            name = source.name;
            m_Shader = source.m_Shader;
            m_CustomQueue = source.m_CustomQueue;
            m_Floats = new Dictionary<string, float>(source.m_Floats);
            m_Vectors = new Dictionary<string, Vector4>(source.m_Vectors);
            m_Textures = new Dictionary<string, Texture>(source.m_Textures);
            m_Keywords = new List<string>(source.m_Keywords);
            m_Tags = new Dictionary<string, string>(source.m_Tags);
        }

        /// <summary>
        /// Read-only in this stub. The engine's Material.shader can also be set, so a material made
        /// here can never switch shaders.
        /// </summary>
        public Shader shader { get { return m_Shader; } }

        // -1 (the default) means the shader's queue.
        public int renderQueue
        {
            get { return m_CustomQueue >= 0 ? m_CustomQueue : ((object)m_Shader != null ? m_Shader.renderQueue : 2000); }
            set { m_CustomQueue = value; }
        }

        public bool HasProperty(string name) { return (object)m_Shader != null && m_Shader.HasProperty(name); }

        public void SetFloat(string name, float value) { m_Floats[name] = value; }
        /// <summary>
        /// An unset name gives 0 here (a zero vector or null for the getters below), where the
        /// engine gives the shader's declared default. For example, GetColor("_Color") on a new
        /// Standard material is (0, 0, 0, 0) here but white in the engine. Values are stored
        /// whether or not the shader has the property.
        /// </summary>
        public float GetFloat(string name) { return m_Floats.TryGetValue(name, out float v) ? v : 0f; }
        public void SetInt(string name, int value) { m_Floats[name] = value; }
        public int GetInt(string name) { return (int)GetFloat(name); }

        public void SetVector(string name, Vector4 value) { m_Vectors[name] = value; }
        public Vector4 GetVector(string name) { return m_Vectors.TryGetValue(name, out Vector4 v) ? v : Vector4.zero; }
        public void SetColor(string name, Color value) { m_Vectors[name] = value; }
        public Color GetColor(string name) { return GetVector(name); }

        public void SetTexture(string name, Texture value) { m_Textures[name] = value; }
        public Texture GetTexture(string name) { return m_Textures.TryGetValue(name, out Texture t) ? t : null; }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } }

        // A texture's scale and offset live in its "<name>_ST" vector (scale x, y, offset x, y).
        Vector4 GetST(string name) { return m_Vectors.TryGetValue(name + "_ST", out Vector4 v) ? v : new Vector4(1, 1, 0, 0); }
        public void SetTextureScale(string name, Vector2 value) { Vector4 st = GetST(name); m_Vectors[name + "_ST"] = new Vector4(value.x, value.y, st.z, st.w); }
        public Vector2 GetTextureScale(string name) { Vector4 st = GetST(name); return new Vector2(st.x, st.y); }
        public void SetTextureOffset(string name, Vector2 value) { Vector4 st = GetST(name); m_Vectors[name + "_ST"] = new Vector4(st.x, st.y, value.x, value.y); }
        public Vector2 GetTextureOffset(string name) { Vector4 st = GetST(name); return new Vector2(st.z, st.w); }

        public string[] GetTexturePropertyNames()
        {
            var names = new List<string>();
            if ((object)m_Shader != null)
                for (int i = 0; i < m_Shader.m_PropNames.Length; i++)
                    if (m_Shader.m_PropTypes[i] == ShaderUtil.ShaderPropertyType.TexEnv) names.Add(m_Shader.m_PropNames[i]);
            return names.ToArray();
        }

        public void EnableKeyword(string keyword) { if (!m_Keywords.Contains(keyword)) m_Keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { m_Keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) { return m_Keywords.Contains(keyword); }

        // An empty value removes the override, as the engine does.
        public void SetOverrideTag(string tag, string val)
        {
            if (string.IsNullOrEmpty(val)) m_Tags.Remove(tag);
            else m_Tags[tag] = val;
        }

        public string GetTag(string tag, bool searchFallbacks) { return GetTag(tag, searchFallbacks, ""); }

        // Overrides first; otherwise the shader's RenderType tag, which follows its queue here.
        public string GetTag(string tag, bool searchFallbacks, string defaultValue)
        {
            // searchFallbacks is ignored. Any tag other than RenderType that has no override gives
            // defaultValue, even where the engine's shader declares it. For example,
            // Unlit/Transparent Cutout has queue 2450, so it reports TransparentCutout. Only the
            // shader's queue is read, so a renderQueue set on the material does not change the
            // result.
            if (m_Tags.TryGetValue(tag, out string v)) return v;
            if (tag == "RenderType" && (object)m_Shader != null)
                return m_Shader.renderQueue >= 3000 ? "Transparent" : m_Shader.renderQueue >= 2450 ? "TransparentCutout" : "Opaque";
            return defaultValue;
        }
    }
}

namespace UnityEditor
{
    using UnityEngine;

    public static class ShaderUtil
    {
        public enum ShaderPropertyType { Color = 0, Vector = 1, Float = 2, Range = 3, TexEnv = 4, Int = 5 }

        static void Check(Shader s, int propertyIdx)
        {
            if ((object)s == null) throw new ArgumentNullException(nameof(s));
            if (propertyIdx < 0 || propertyIdx >= s.m_PropNames.Length) throw new ArgumentOutOfRangeException(nameof(propertyIdx));
        }

        public static int GetPropertyCount(Shader s)
        {
            if ((object)s == null) throw new ArgumentNullException(nameof(s));
            return s.m_PropNames.Length;
        }

        public static string GetPropertyName(Shader s, int propertyIdx) { Check(s, propertyIdx); return s.m_PropNames[propertyIdx]; }
        public static ShaderPropertyType GetPropertyType(Shader s, int propertyIdx) { Check(s, propertyIdx); return s.m_PropTypes[propertyIdx]; }
    }
}
