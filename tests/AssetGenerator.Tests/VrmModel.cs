/*
 * Builds the GLB bytes of a five-bone humanoid that serves as the reference model, with a VRM
 * extension that describes its bones and material. Nodes are added in a fixed order, and node
 * indices, skin joint indices, JOINTS_0 values and humanBones entries refer to one another by
 * position. Build then passes the finished JSON and binary buffer to GlbBuilder.Build under the
 * chosen magic.
 */
using Newtonsoft.Json.Linq;

namespace AssetGenerator.Tests
{
    /// <summary>
    /// A small skinned VRM humanoid: Root / Hips / (Spine / Head, LeftUpperLeg, RightUpperLeg) and
    /// Body, whose mesh has two primitives (a triangle each, own vertices) sharing one MToon material
    /// with a texture.
    /// </summary>
    internal static class VrmModel
    {
        /// <summary>
        /// The order matters: entry i is node i + 1 and skin joint i, which the humanBones loop and
        /// the joint arrays below rely on.
        /// </summary>
        public static readonly string[] BoneNames = { "Hips", "Spine", "Head", "LeftUpperLeg", "RightUpperLeg" };

        public static byte[] Build(string magic = "glTF")
        {
            var glb = new GlbBuilder();
            var nodes = glb.Array("nodes");
            // Node 0 is Root, with Hips (1) and Body (6) as children. Hips holds Spine (2) and
            // both legs (4, 5), and Spine holds Head (3).
            nodes.Add(Node("Root", null, 1, 6));
            nodes.Add(Node("Hips", new[] { 0f, 1f, 0f }, 2, 4, 5));
            nodes.Add(Node("Spine", new[] { 0f, 0.2f, 0f }, 3));
            nodes.Add(Node("Head", new[] { 0f, 0.3f, 0f }));
            nodes.Add(Node("LeftUpperLeg", new[] { 0.1f, -0.1f, 0f }));
            nodes.Add(Node("RightUpperLeg", new[] { -0.1f, -0.1f, 0f }));
            var body = Node("Body", null);
            body["mesh"] = 0;
            body["skin"] = 0;
            nodes.Add(body);
            glb.Json["scenes"] = new JArray(new JObject { ["nodes"] = new JArray(0) });
            glb.Json["scene"] = 0;
            // The joints are nodes 1 to 5, so joint index 0 is Hips and joint index 4 is
            // RightUpperLeg.
            glb.Array("skins").Add(new JObject { ["joints"] = new JArray(1, 2, 3, 4, 5), ["skeleton"] = 1 });

            // A 2x2 image whose left column is opaque red and whose right column is opaque green.
            var texture = glb.Texture("SkinTex", TestFiles.Png(2, 2, (x, y) => x == 0 ? 0xFF0000FFu : 0x00FF00FFu));
            glb.Array("materials").Add(new JObject
            {
                ["name"] = "Skin",
                ["pbrMetallicRoughness"] = new JObject { ["baseColorTexture"] = new JObject { ["index"] = texture } },
            });

            var primitives = new JArray
            {
                Primitive(glb, 0f, new ushort[] { 0, 0, 0, 0, 1, 0, 0, 0, 2, 0, 0, 0 }),
                Primitive(glb, 1f, new ushort[] { 3, 0, 0, 0, 4, 0, 0, 0, 0, 0, 0, 0 }),
            };
            glb.Array("meshes").Add(new JObject { ["name"] = "Body", ["primitives"] = primitives });

            var humanBones = new JArray();
            for (var i = 0; i < BoneNames.Length; i++)
            {
                // Lower-cases the first letter, so LeftUpperLeg becomes leftUpperLeg, which is
                // then paired with node i + 1.
                var bone = char.ToLower(BoneNames[i][0]) + BoneNames[i].Substring(1);
                humanBones.Add(new JObject { ["bone"] = bone, ["node"] = i + 1 });
            }
            // The material entry has the same name as the glTF material, Skin, and points _MainTex
            // at the same texture index.
            glb.Json["extensions"] = new JObject
            {
                ["VRM"] = new JObject
                {
                    ["humanoid"] = new JObject
                    {
                        ["humanBones"] = humanBones,
                        ["armStretch"] = 0.05, ["legStretch"] = 0.05, ["upperArmTwist"] = 0.5, ["lowerArmTwist"] = 0.5,
                        ["upperLegTwist"] = 0.5, ["lowerLegTwist"] = 0.5, ["feetSpacing"] = 0, ["hasTranslationDoF"] = false,
                    },
                    ["materialProperties"] = new JArray(new JObject
                    {
                        ["name"] = "Skin",
                        ["shader"] = "VRM/MToon",
                        ["renderQueue"] = 2000,
                        ["floatProperties"] = new JObject { ["_Cutoff"] = 0.5, ["_ShadeToony"] = 0.9 },
                        ["vectorProperties"] = new JObject
                        {
                            ["_Color"] = new JArray(1, 0.5, 0.25, 1), ["_MainTex"] = new JArray(0.5, 0, 2, 2),
                        },
                        ["textureProperties"] = new JObject { ["_MainTex"] = texture },
                        ["keywordMap"] = new JObject { ["_NORMALMAP"] = false },
                        ["tagMap"] = new JObject { ["RenderType"] = "Transparent" },
                    }),
                },
            };
            return glb.Build(magic);
        }

        private static JObject Node(string name, float[] translation, params int[] children)
        {
            var node = new JObject { ["name"] = name };
            // Keys are written only when given, so Root and Body get no translation and the leaf
            // bones get no children array.
            if (translation != null) node["translation"] = new JArray(translation);
            if (children.Length > 0) node["children"] = new JArray(children);
            return node;
        }

        /// <summary>A triangle at depth z, every vertex fully weighted to one joint.</summary>
        private static JObject Primitive(GlbBuilder glb, float z, ushort[] joints)
        {
            // Each accessor is appended to the shared binary buffer as it is created, so the two
            // primitives get separate vertex data. Both triangles use indices 0, 1, 2 and material
            // 0, and they differ only in z and in their joints.
            return new JObject
            {
                ["attributes"] = new JObject
                {
                    ["POSITION"] = glb.Floats("VEC3", 0, 0, z, 1, 0, z, 0, 1, z),
                    ["NORMAL"] = glb.Floats("VEC3", 0, 0, 1, 0, 0, 1, 0, 0, 1),
                    ["TEXCOORD_0"] = glb.Floats("VEC2", 0, 0, 1, 0, 0, 1),
                    ["JOINTS_0"] = glb.UShorts("VEC4", joints),
                    ["WEIGHTS_0"] = glb.Floats("VEC4", 1, 0, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0),
                },
                ["indices"] = glb.UShorts("SCALAR", 0, 1, 2),
                ["material"] = 0,
            };
        }
    }
}
