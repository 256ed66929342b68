/*
 * Holds the settings of one material as plain public fields: shader type, blending, culling and
 * color values, up to seven texture slot indices, and scale and offset for the first two textures.
 * It also holds parameter groups for standard, MToon, UTS, water and fur shading. Every group
 * object is created along with the material, so each is present whatever the shader type.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ALVERIX.SolvaZo.AssetGenerator
{
    public class MaterialData
    {
        public string Name;
        public ShaderType Type;
        public BlendMode BlendMode;
        public float CutOff;
        public bool CullMode;
        public bool UsingLightScattering;
        public bool UsingVertexColor;
        public Color MainColor;
        public Color EmissionColor;

        /// <summary>
        /// Every texture slot starts at -1 until an index is assigned.
        /// </summary>
        public int TextureIndex0 = -1;
        public int TextureIndex1 = -1;
        public int TextureIndex2 = -1;
        public int TextureIndex3 = -1;
        public int TextureIndex4 = -1;
        public int TextureIndex5 = -1;
        public int TextureIndex6 = -1;

        /// <summary>
        /// Scales start at one and offsets at zero, so an unset transform leaves UV coordinates as
        /// they are.
        /// </summary>
        public Vector2 Texture0Scale = Vector2.one;
        public Vector2 Texture0Offset;
        public Vector2 Texture1Scale = Vector2.one;
        public Vector2 Texture1Offset;

        public float MetallicFactor;
        public float RoughnessFactor;

        /// <summary>
        /// WaitTime starts at -1 here and in MToonType, while ScrollTime starts at zero and
        /// StepUVList stays null until assigned.
        /// </summary>
        public float WaitTime = -1f;
        public float ScrollTime;
        public List<Vector2> StepUVList;

        public StandardAndAutodesk StandardData = new StandardAndAutodesk();

        public class StandardAndAutodesk
        {
            public float Metallic;
            public float GlossMapScale;
            public float Glossiness;
        }

        public MToonType MToon = new MToonType();

        public class MToonType
        {
            public float ShadeShift;
            public float ShadeToony;
            public Color RimColor;
            public float RimLightingMix;
            public float RimFresnelPower;
            public float RimLift;
            public OutlineWidthType OutlineWidthType;
            public Color OutlineColor;
            public float OutlineWidth;
            public float UVAnimScrollX;
            public float UVAnimScrollY;
            public float ScrollTime;
            public float WaitTime = -1f;
        }

        public UTSType UTS = new UTSType();

        public class UTSType
        {
            public Color FirstColor;
            public float BaseColorStep;
            public float BaseShadeFeather;
            public Color SecondShadeColor;
            public float ShadeColorStep;
            public float ShadesFeather1st2nd;
            public float OutlineWidth;
            public Color OutlineColor;
        }

        public WaterPlane Water = new WaterPlane();

        public class WaterPlane
        {
            public Color AddColor;
            public Color SpecuColor;
            public float SpecPower;
            public float WaveMagX;
            public float WaveMagY;
            public float WaveSpeed;
            public float WaveSize;
        }

        public Fur FurType = new Fur();
        public class Fur
        {
            public float FurLength;
            public float NumofLayer;
        }
    }
}
