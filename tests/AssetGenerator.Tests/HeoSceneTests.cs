/*
 * Tests that write HEO scene files with HeoWriter and load them through GameObjectGenerator,
 * HEOGameObjectGenerator or the single readers, then check the built hierarchy, colliders, meshes,
 * materials, lightmaps, probes, cube maps and the EventBridge requests raised on the way. Each
 * writer chain must follow the file's section order: textures, probes, lightmaps, cube maps,
 * texture settings, a node count and nodes, a mesh count and meshes, a material count and
 * materials, then bone tables. Tests with header: false skip the magic and version and hand a
 * BinaryReader straight to one reader. Handlers added to the static events are removed in finally
 * blocks so later tests in the collection do not receive them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ALVERIX.SolvaZo.AssetGenerator;
using UnityEngine;
using UnityEngine.Rendering;
using BlendMode = ALVERIX.SolvaZo.AssetGenerator.BlendMode;
using Xunit;

namespace AssetGenerator.Tests
{
    /// <summary>
    /// HEO scenes written by HeoWriter, loaded through the job. EventBridge's events,
    /// LightmapSettings.lightmaps and HEOMaterialReader's slot names are static, so these tests
    /// share the "engine statics" collection.
    /// </summary>
    [Collection("engine statics")]
    public class HeoSceneTests
    {
        /// <summary>
        /// Lies in the XZ plane and serves as the plain mesh whose vertices, UVs and indices are
        /// compared after loading.
        /// </summary>
        private static readonly Vector3[] Quad = { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(1, 0, 1), new Vector3(0, 0, 1) };
        /// <summary>
        /// Lies in the XY plane; the cross product of its edges (1,0,0) and (0,1,0) is (0,0,1), the
        /// normal the collider-normals test expects.
        /// </summary>
        private static readonly Vector3[] Triangle = { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(0, 1, 0) };

        /// <summary>
        /// Draco files are only checked through what they decode to, for example triangle.drc
        /// giving back the Triangle vertices.
        /// </summary>
        private static byte[] Drc(string name) => File.ReadAllBytes(TestFiles.DataPath(name));

        /// <summary>A 2x2 PNG of one colour with its first eight bytes zeroed, as beside a scene.</summary>
        private static void Png(string dir, string name, uint rgba)
        {
            // The name may contain a subfolder such as "tex/ground.png" or
            // "tex_cube/sky/cubemap_0.png".
            var path = Path.Combine(dir, name);
            // The subfolder must exist before WriteAllBytes, which does not create directories.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Every pixel gets the same value, packed from the high byte down as red, green, blue
            // and alpha, so 0xFF0000FF is opaque red (the cube-map test decodes it that way).
            var png = TestFiles.Png(2, 2, (x, y) => rgba);
            // Wiping the PNG signature means these files load only if the texture reader restores
            // the header; the red pixel checked later shows it does.
            Array.Clear(png, 0, 8);
            File.WriteAllBytes(path, png);
        }

        private static void CubeFaces(string dir, params uint[] faces)
        {
            // Colours cycle with k % faces.Length: one colour fills all six faces, six colours
            // give one per face in cubemap_0 to cubemap_5.
            for (var k = 0; k < 6; k++) Png(dir, $"tex_cube/sky/cubemap_{k}.png", faces[k % faces.Length]);
        }

        /// <summary>
        /// Root (box collider, rotating) > Floor (plain quad, mesh collider, lightmapped, probed,
        /// alpha-animated) > Statue (Draco quad and triangle); a probe, a lightmap, a cube map.
        /// Materials: Toon (MToon, UV scroll), Ground (Standard), Sign (Unlit).
        /// </summary>
        private static string WriteScene()
        {
            var dir = TestFiles.NewFolder();
            // The files sit under tex/ with the names passed to Textures below, in that order, so
            // texture index 0 is ground, 1 toon and 2 sign.
            Png(dir, "tex/ground.png", 0xFF0000FF);
            Png(dir, "tex/toon.png", 0x00FF00FF);
            Png(dir, "tex/sign.png", 0x0000FFFF);
            Png(dir, "tex/lightmap.png", 0xFFFFFFFF);
            // The folder name sky matches the CubeMaps("sky") entry.
            CubeFaces(dir, 0x10203040);
            // Node parents are -1, 0 and 1, so Root > Floor > Statue, and node mesh indices are
            // -1, 0 and 1. Mesh 0 is the plain quad with one sub-mesh on material 1 (Ground); mesh
            // 1 is the Draco pair on materials 0 (Toon) and 2 (Sign). Texture lists give Toon main
            // 1, Ground main 0 and Sign main 2; Ground's st puts main scale (2,2) and offset
            // (0.5,0), and its F(0.3, 0.6) tail is metallic and glossiness.
            return new HeoWriter(43)
                .Textures("ground.png", "toon.png", "sign.png")
                .Probes(("Probe", new Vector3(1, 2, 3), new Vector3(4, 4, 4)))
                .Lightmaps("lightmap.png")
                .CubeMaps("sky")
                .TextureSetting()
                .I(3)
                .Node("Root", new Vector3(1, 0, 0), Quaternion.identity, Vector3.one, -1, -1,
                    HeoWriter.Box(new Vector3(0, 1, 0), new Vector3(2, 3, 4)), rotatePerSec: new Vector3(0, 90, 0))
                .Node("Floor", new Vector3(0, -1, 0), Quaternion.identity, Vector3.one, 0, 0,
                    HeoWriter.MeshCollider(Triangle, new[] { 0, 1, 2 }), probe: 0, lightmap: 0,
                    tile: new Vector4(0.5f, 0.5f, 0.25f, 0), probeType: 1, alpha: true)
                .Node("Statue", new Vector3(0, 0, 2), Quaternion.Euler(0, 90, 0), new Vector3(2, 2, 2), 1, 1)
                .I(2)
                .Mesh(Quad, Enumerable.Repeat(Vector3.up, 4).ToArray(),
                    new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 0.25f), new Vector2(0, 1) },
                    (1, new[] { 0, 2, 1, 0, 3, 2 }))
                .DracoMesh((Drc("quad.drc"), 0), (Drc("triangle.drc"), 2))
                .I(3)
                .Material("Toon", ShaderType.MToon, Color.white, new[] { 1 },
                    scroll: (1.5f, 3f, new[] { new Vector2(0.5f, 0) })).MToonTail()
                .Material("Ground", ShaderType.Standard, new Color(1, 1, 0, 1), new[] { 0 },
                    emission: Color.blue, st: new float[] { 2, 2, 0.5f, 0, 1, 1, 0, 0 }).F(0.3f, 0.6f)
                .Material("Sign", ShaderType.Unlit, Color.white, new[] { 2 })
                .BoneTables(new[] { 0, 1 })
                .Save(dir);
        }

        [Fact]
        public async Task GenerateAsync_BuildsTheSceneAndTellsTheListeners()
        {
            var path = WriteScene();
            var events = new List<string>();
            MaterialData scrolled = null;
            Action<GameObject, string> select = (go, p) => events.Add($"select {go.name} {p}");
            Action<GameObject, Vector3> rotate = (go, v) => events.Add($"rotate {go.name} {v}");
            Action<GameObject> alpha = go => events.Add($"alpha {go.name}");
            Action<GameObject, MaterialData> scroll = (go, d) => { events.Add($"scroll {go.name} {d.Name}"); scrolled = d; };
            // The bridge events are static, so every handler added here must be removed again in
            // the finally block.
            EventBridge.OnNeedSelectingObject += select;
            EventBridge.OnNeedHEOAnimation += rotate;
            EventBridge.OnNeedAlphaAnimation += alpha;
            EventBridge.OnNeedScroller += scroll;
            GameObject scene;
            try
            {
                // Awaited inside try so the handlers are removed even when loading throws.
                scene = await GameObjectGenerator.GenerateAsync(path);
            }
            finally
            {
                EventBridge.OnNeedSelectingObject -= select;
                EventBridge.OnNeedHEOAnimation -= rotate;
                EventBridge.OnNeedAlphaAnimation -= alpha;
                EventBridge.OnNeedScroller -= scroll;
            }

            // Root asks for rotation from its rotatePerSec, Floor for alpha from alpha: true, and
            // Statue for a scroller because its first Draco part uses Toon, the only material with
            // scroll data. The vector text follows Vector3.ToString with two decimals.
            var expected = new[] { $"select ScenePreview {path}", "rotate Root (0.00, 90.00, 0.00)", "alpha Floor", "scroll Statue Toon" };
            // Both sides are sorted, so the order in which the requests are raised is not checked,
            // only that each is raised once.
            Assert.Equal(expected.OrderBy(e => e), events.OrderBy(e => e));
            // The step list and times are the ones passed in Toon's scroll argument.
            Assert.Equal(new[] { new Vector2(0.5f, 0) }, scrolled.StepUVList);
            Assert.Equal((1.5f, 3f), (scrolled.WaitTime, scrolled.ScrollTime));

            // The hierarchy and transforms; the probe is moved under the first node, keeping its place.
            Assert.Equal("ScenePreview", scene.name);
            var root = scene.transform.Find("Root");
            // Everything hangs under Root; the probe does not stay at the scene root.
            Assert.Equal(1, scene.transform.childCount);
            // Transform enumerates its children in sibling order, so the probe is added after
            // Floor.
            Assert.Equal(new[] { "Floor", "Probe" }, root.Cast<Transform>().Select(t => t.name));
            var floor = root.Find("Floor");
            var statue = floor.Find("Statue");
            Assert.Equal(new Vector3(1, 0, 0), root.localPosition);
            Assert.Equal(new Vector3(0, -1, 0), floor.localPosition);
            Assert.Equal(new Vector3(0, 0, 2), statue.localPosition);
            // Quaternion == compares within a tolerance, which Assert.Equal would not.
            Assert.True(Quaternion.Euler(0, 90, 0) == statue.localRotation);
            Assert.Equal(new Vector3(2, 2, 2), statue.localScale);
            var probe = root.Find("Probe");
            // World position still equals the stored (1,2,3) although Root sits at (1,0,0), so the
            // probe's local position was adjusted on re-parenting; Vector3 == tolerates float
            // error.
            Assert.True(new Vector3(1, 2, 3) == probe.position);
            Assert.Equal(new Vector3(4, 4, 4), probe.GetComponent<ReflectionProbe>().size);

            // Colliders.
            var box = root.GetComponent<BoxCollider>();
            Assert.Equal((new Vector3(0, 1, 0), new Vector3(2, 3, 4)), (box.center, box.size));
            // The collider mesh is built from the positions given to HeoWriter.MeshCollider,
            // independent of the quad the node renders.
            Assert.Equal(Triangle, floor.GetComponent<MeshCollider>().sharedMesh.vertices);

            // Meshes: the plain one with its UVs' V flipped, the Draco one joined from two parts.
            var quad = floor.GetComponent<MeshFilter>().sharedMesh;
            Assert.Equal(Quad, quad.vertices);
            // Each V becomes 1 - V: (0,0) gives (0,1), (1,0.25) gives (1,0.75), (0,1) gives (0,0),
            // while U is untouched.
            Assert.Equal(new[] { new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0.75f), new Vector2(0, 0) }, quad.uv);
            // Index order is kept as written, so the flip touches only UVs, not winding.
            Assert.Equal(new[] { 0, 2, 1, 0, 3, 2 }, quad.GetIndices(0));
            var draco = statue.GetComponent<MeshFilter>().sharedMesh;
            // quad.drc gives 4 vertices and triangle.drc 3, so the joined mesh has 7, with one
            // sub-mesh per part.
            Assert.Equal((7, 2), (draco.vertexCount, draco.subMeshCount));

            // Materials with their shaders, textures (header put back) and values.
            var floorRenderer = floor.GetComponent<MeshRenderer>();
            // The quad has one sub-mesh, so its renderer gets exactly one material.
            var ground = Assert.Single(floorRenderer.sharedMaterials);
            Assert.Equal(("Ground", "Standard"), (ground.name, ground.shader.name));
            var main = (Texture2D)ground.GetTexture("_MainTex");
            // The texture is named after its file without extension, is 2 pixels wide, and decodes
            // to the red written by Png.
            Assert.Equal(("ground", 2, Color.red), (main.name, main.width, main.GetPixel(0, 0)));
            // The first four st values are main scale and offset: (2,2) and (0.5,0).
            Assert.Equal((new Vector2(2, 2), new Vector2(0.5f, 0)), (ground.GetTextureScale("_MainTex"), ground.GetTextureOffset("_MainTex")));
            Assert.Equal(new Color(1, 1, 0, 1), ground.GetColor("_Color"));
            Assert.Equal(Color.blue, ground.GetColor("_EmissionColor"));
            // A blue emission colour is enough for the emission keyword to be switched on.
            Assert.True(ground.IsKeywordEnabled("_EMISSION"));
            Assert.Equal((0.3f, 0.6f), (ground.GetFloat("_Metallic"), ground.GetFloat("_Glossiness")));

            var statueMaterials = statue.GetComponent<MeshRenderer>().sharedMaterials;
            // Material order follows the Draco parts: part 0 names material 0 (Toon), part 1 names
            // material 2 (Sign).
            Assert.Equal(new[] { "Toon(VRM/MToon)", "Sign(Unlit/Texture)" }, statueMaterials.Select(m => $"{m.name}({m.shader.name})"));
            var toon = statueMaterials[0];
            Assert.Equal("toon", toon.GetTexture("_MainTex").name);
            // These come from MToonTail: shade shift 0.1, toony 0.9 and rim lift 0.2.
            Assert.Equal((0.1f, 0.9f, 0.2f), (toon.GetFloat("_ShadeShift"), toon.GetFloat("_ShadeToony"), toon.GetFloat("_RimLift")));
            Assert.Equal(Color.red, toon.GetColor("_RimColor"));
            // The world-coordinate outline type reads back as width mode 1, with width 0.02 from
            // the tail.
            Assert.Equal((1f, 0.02f), (toon.GetFloat("_OutlineWidthMode"), toon.GetFloat("_OutlineWidth")));
            Assert.True(toon.IsKeywordEnabled("MTOON_OUTLINE_WIDTH_WORLD"));
            // The last two floats of MToonTail, (0.25, 0.5), become the MToon UV scroll speeds.
            Assert.Equal((0.25f, 0.5f), (toon.GetFloat("_UvAnimScrollX"), toon.GetFloat("_UvAnimScrollY")));
            Assert.Equal("sign", statueMaterials[1].GetTexture("_MainTex").name);

            // Lightmap and probe settings.
            var lightmap = Assert.Single(LightmapSettings.lightmaps).lightmapColor;
            Assert.Equal(("lightmap", Color.white), (lightmap.name, lightmap.GetPixel(1, 1)));
            Assert.Equal(0, floorRenderer.lightmapIndex);
            // The node's tile vector is used as the renderer's lightmap scale and offset without
            // change.
            Assert.Equal(new Vector4(0.5f, 0.5f, 0.25f, 0), floorRenderer.lightmapScaleOffset);
            Assert.True(floor.gameObject.isStatic);
            // Floor was written with probeType 1; it receives GI from light probes and blends
            // probes.
            Assert.Equal(ReceiveGI.LightProbes, floorRenderer.receiveGI);
            Assert.Equal(LightProbeUsage.BlendProbes, floorRenderer.lightProbeUsage);
            // Statue was written with the default probe -1, and its renderer has reflection probes
            // off.
            Assert.Equal(ReflectionProbeUsage.Off, statue.GetComponent<MeshRenderer>().reflectionProbeUsage);
        }

        [Fact]
        public async Task GenerateHEOInformation_ListsTheMaterials()
        {
            // WriteScene makes a fresh folder, so this call reads its own copy of the scene.
            var map = await new HEOGameObjectGenerator().GenerateHEOInformation(WriteScene());

            // Keys number the materials from 0 in file order, and each value is the material name
            // with its shader name in brackets.
            Assert.Equal(new Dictionary<string, string>
            {
                ["Material_0"] = "Toon(VRM/MToon)",
                ["Material_1"] = "Ground(Standard)",
                ["Material_2"] = "Sign(Unlit/Texture)",
            }, map);
        }

        /// <summary>
        /// The same scene at each layout: collider fields after 36, the MToon shade texture after 36,
        /// texture settings after 38, 39 and 41, Draco flags after 39, shadow, GI, lightmap-static and
        /// alpha flags after 32, 40, 33 and 34, cube maps from 42, Custom tags after 41, bone tables after 34.
        /// </summary>
        [Theory]
        [InlineData(32)]
        [InlineData(33)]
        [InlineData(34)]
        [InlineData(35)]
        [InlineData(37)]
        [InlineData(39)]
        [InlineData(40)]
        [InlineData(41)]
        [InlineData(42)]
        public async Task EachVersionsLayout_LoadsTheSameScene(int version)
        {
            // Only texture a.png and a white cube map are needed; other sections are empty.
            var dir = TestFiles.NewFolder();
            Png(dir, "tex/a.png", 0xFF0000FF);
            CubeFaces(dir, 0xFFFFFFFF);
            // Two nodes and one mesh with sub-meshes on materials 0 and 1. Toon's list has six
            // entries: main 0, then MToon's own slots; up to 36 the writer keeps only five.
            // Ground's fourth entry, its own slot, is texture 0 and turns up as _MetallicGlossMap.
            // The Custom material between them is not in the loaded list, so sub-mesh material 1
            // resolves to Ground.
            var path = new HeoWriter(version)
                .Textures("a.png").Probes().Lightmaps().CubeMaps("sky").TextureSetting()
                .I(2)
                .Node("Root", Vector3.zero, Quaternion.identity, Vector3.one, -1, -1,
                    HeoWriter.Box(new Vector3(0, 1, 0), new Vector3(2, 3, 4)), rotatePerSec: new Vector3(0, 45, 0))
                .Node("Child", new Vector3(0, 1, 0), Quaternion.identity, Vector3.one, 0, 0, shadows: true, alpha: true)
                .I(1).Mesh(Triangle, null, null, (0, new[] { 0, 1, 2 }), (1, new[] { 0, 2, 1 }))
                .I(3)
                .Material("Toon", ShaderType.MToon, Color.white, new[] { 0, -1, -1, -1, -1, 0 }).MToonTail()
                .Material("Skipped", ShaderType.Custom, Color.white).CustomTail()
                .Material("Ground", ShaderType.Standard, Color.white, new[] { 0, -1, -1, 0 }).F(0.3f, 0.7f)
                .BoneTables(new[] { 0, 1 })
                .Save(dir);

            // Each version has its own folder, so the loaded scene never comes from a file written
            // for another version.
            var scene = await GameObjectGenerator.GenerateAsync(path);

            var child = scene.transform.Find("Root/Child");
            Assert.Equal(new Vector3(0, 1, 0), child.localPosition);
            // The box collider fields sit after the optional block that follows versions above 36,
            // so reading the size right shows that block is handled.
            Assert.Equal(new Vector3(2, 3, 4), child.parent.GetComponent<BoxCollider>().size);
            Assert.Equal(new[] { 0, 2, 1 }, child.GetComponent<MeshFilter>().sharedMesh.GetIndices(1));
            var renderer = child.GetComponent<MeshRenderer>();
            // At version 32 the writer leaves out the two shadow ints, yet the same receive and
            // cast values are expected.
            Assert.Equal((true, ShadowCastingMode.On), (renderer.receiveShadows, renderer.shadowCastingMode));
            var materials = renderer.sharedMaterials;
            // Three materials were written, but only Toon and Ground reach the renderer; Skipped,
            // the Custom one, is not among them.
            Assert.Equal(new[] { "Toon", "Ground" }, materials.Select(m => m.name));
            // 0.5 is the Y scroll from MToonTail, read at every version.
            Assert.Equal(0.5f, materials[0].GetFloat("_UvAnimScrollY"));
            // With a metallic map present, the Standard tail's second float is read back from
            // _GlossMapScale; the first test, without one, read it from _Glossiness.
            Assert.Equal((0.3f, 0.7f), (materials[1].GetFloat("_Metallic"), materials[1].GetFloat("_GlossMapScale")));
            Assert.Equal("a", materials[1].GetTexture("_MetallicGlossMap").name);
        }

        [Fact]
        public async Task ColliderShapes_TakeTheirStoredValues()
        {
            // Four nodes without parents or meshes, then zero meshes and zero materials; the file
            // ends there.
            var path = new HeoWriter(43)
                .Textures().Probes().Lightmaps().CubeMaps().TextureSetting()
                .I(4)
                .Node("Sphere", Vector3.zero, Quaternion.identity, Vector3.one, -1, -1, HeoWriter.Sphere(new Vector3(0, 0.5f, 0), 1.5f))
                .Node("Capsule", Vector3.zero, Quaternion.identity, Vector3.one, -1, -1,
                    HeoWriter.Capsule(HEOColliderShape.Capsule, new Vector3(0, 1, 0), 0.25f, 2f, 3f))
                .Node("Cylinder", Vector3.zero, Quaternion.identity, Vector3.one, -1, -1,
                    HeoWriter.Capsule(HEOColliderShape.Cylinder, new Vector3(1, 0, 0), 0.5f, 1f, 1f))
                .Node("Draco", Vector3.zero, Quaternion.identity, Vector3.one, -1, -1, HeoWriter.DracoMeshCollider(Drc("triangle.drc")))
                .I(0).I(0)
                .Save(TestFiles.NewFolder());

            var scene = (await GameObjectGenerator.GenerateAsync(path)).transform;

            var sphere = scene.Find("Sphere").GetComponent<SphereCollider>();
            // A sphere keeps its stored centre and radius.
            Assert.Equal((new Vector3(0, 0.5f, 0), 1.5f), (sphere.center, sphere.radius));
            // The stored axis is one above the engine's direction: 3 is Z (2), 1 is X (0).
            var capsule = scene.Find("Capsule").GetComponent<CapsuleCollider>();
            // The capsule's stored axis 3 gives direction 2; its height is 2.
            Assert.Equal((new Vector3(0, 1, 0), 0.25f, 2f, 2), (capsule.center, capsule.radius, capsule.height, capsule.direction));
            var cylinder = scene.Find("Cylinder").GetComponent<CapsuleCollider>();
            // A cylinder shape is built as a CapsuleCollider too; stored axis 1 gives direction 0.
            Assert.Equal((new Vector3(1, 0, 0), 0.5f, 1f, 0), (cylinder.center, cylinder.radius, cylinder.height, cylinder.direction));
            // A Draco collider record builds a MeshCollider whose mesh decodes to the Triangle
            // vertices.
            Assert.Equal(Triangle, scene.Find("Draco").GetComponent<MeshCollider>().sharedMesh.vertices);
        }

        [Fact]
        public void MaterialTypes_GetTheirShadersAndProperties()
        {
            var dir = TestFiles.NewFolder();
            Png(dir, "tex/t.png", 0xFF0000FF);
            // Without a header the reader starts at the texture list; the version is passed to
            // HEOMaterialReader instead. The count 13 includes the Custom material, though 12
            // appear below. Fur's normal slot is texture 0, Adsk's own slot (fourth) is texture 0,
            // and FakeFur is a Standard with vertex colour.
            var reader = new HeoWriter(43, header: false)
                .Textures("t.png")
                .I(13)
                .Material("Uts", ShaderType.UTS, Color.blue).C(Color.red).F(0.1f, 0.2f).C(Color.green).F(0.3f, 0.4f, 0.05f).C(Color.black)
                .Material("Water", ShaderType.WaterPlane, Color.white, emission: Color.red).C(Color.blue).C(Color.white).F(8f, 0.1f, 0.2f, 0.3f, 0.4f)
                .Material("Custom", ShaderType.Custom, Color.white).CustomTail()
                .Material("Fur", ShaderType.Fur, Color.white, new[] { -1, 0 }, st: new float[] { 1, 1, 0, 0, 3, 3, 0.5f, 0 }).F(0.2f).I(16)
                .Material("Adsk", ShaderType.AutodeskInteractive, Color.white, new[] { -1, -1, -1, 0 }).F(0.4f, 0.6f)
                .Material("WF", ShaderType.UnlitWF, Color.white)
                .Material("FakeFur", ShaderType.Standard, Color.white, vertexColor: true).F(0, 0.5f)
                .Material("Double", ShaderType.Unlit, Color.white, doubleSided: true)
                .Material("DoubleCutout", ShaderType.Unlit, Color.white, blend: BlendMode.Cutout, doubleSided: true)
                .Material("DoubleTransparent", ShaderType.Unlit, Color.white, blend: BlendMode.Transparent, doubleSided: true)
                .Material("Transparent", ShaderType.Unlit, Color.white, blend: BlendMode.Transparent)
                .Material("Cutout", ShaderType.Unlit, Color.white, blend: BlendMode.Cutout)
                .Material("VertexColor", ShaderType.Unlit, Color.white, vertexColor: true)
                .Reader();
            // Textures must be read first, because the material section follows them in the same
            // stream.
            var textures = new HEOTextureListReader();
            textures.Read(reader, dir);
            var materials = new HEOMaterialReader(new HEOVersion(43));
            // Read only parses the records; Setup then binds texture indices to the loaded
            // textures, so it must run after both reads.
            materials.Read(reader);
            materials.Setup(textures);

            // Custom is missing from this list; FakeFur, written as Standard with vertex colour,
            // gets the fake-fur shader.
            Assert.Equal(new[]
            {
                "Uts(UnityChanToonShader/Toon_DoubleShadeWithFeather)", "Water(ALVERIX/WaterPanel)", "Fur(ALVERIX/Fur)",
                "Adsk(Autodesk Interactive)", "WF(UnlitWF/WF_UnToon_Opaque)", "FakeFur(UnlitWF/WF_FakeFur_Transparent)",
                "Double(ALVERIX/DalnevikChanDoubleSided)", "DoubleCutout(ALVERIX/DalnevikChanDoubleSidedCutoff)",
                "DoubleTransparent(ALVERIX/DalnevikChanDoubleSidedTransparent)", "Transparent(Unlit/Transparent)",
                "Cutout(Unlit/Transparent Cutout)", "VertexColor(Unlit/Color)",
            }, materials.Materials.Select(m => $"{m.name}({m.shader.name})"));
            var byName = materials.Materials.ToDictionary(m => m.name);

            var uts = byName["Uts"];
            // UTS tail order: base colour, first shade, two floats, second shade, three floats,
            // outline colour.
            Assert.Equal((Color.blue, Color.red, Color.green, Color.black),
                (uts.GetColor("_BaseColor"), uts.GetColor("_1st_ShadeColor"), uts.GetColor("_2nd_ShadeColor"), uts.GetColor("_Outline_Color")));
            Assert.Equal((0.1f, 0.2f, 0.3f, 0.4f, 0.05f), (uts.GetFloat("_BaseColor_Step"), uts.GetFloat("_BaseShade_Feather"),
                uts.GetFloat("_ShadeColor_Step"), uts.GetFloat("_1st2nd_Shades_Feather"), uts.GetFloat("_Outline_Width")));

            var water = byName["Water"];
            // Water takes the material emission as _Emission, then its tail's two colours and five
            // floats in order.
            Assert.Equal((Color.red, Color.blue, Color.white), (water.GetColor("_Emission"), water.GetColor("_AddColor"), water.GetColor("_SpecuColor")));
            Assert.Equal((8f, 0.1f, 0.2f, 0.3f, 0.4f), (water.GetFloat("_SpecPower"), water.GetFloat("_WaveMagX"),
                water.GetFloat("_WaveMagY"), water.GetFloat("_WaveSpeed"), water.GetFloat("_WaveSize")));

            // Fur takes the normal slot as its noise texture, with that slot's scale and offset.
            var fur = byName["Fur"];
            Assert.Equal("t", fur.GetTexture("_NoiseTex").name);
            Assert.Equal((new Vector2(3, 3), new Vector2(0.5f, 0)), (fur.GetTextureScale("_NoiseTex"), fur.GetTextureOffset("_NoiseTex")));
            // The tail float 0.2 is the length and the int 16 the layer count.
            Assert.Equal((0.2f, 16f), (fur.GetFloat("_FurLength"), fur.GetFloat("_NumofLayer")));

            var adsk = byName["Adsk"];
            // Autodesk Interactive's own fourth slot is used as the specular-gloss map.
            Assert.Equal("t", adsk.GetTexture("_SpecGlossMap").name);
            // The first tail float 0.4 becomes _Metallic.
            Assert.Equal(0.4f, adsk.GetFloat("_Metallic"));

            // 0.5 is the cutoff value Material writes after the blend mode.
            Assert.Equal((2450, true, 0.5f), (byName["Cutout"].renderQueue, byName["Cutout"].IsKeywordEnabled("_ALPHATEST_ON"), byName["Cutout"].GetFloat("_Cutoff")));
            // A double-sided transparent material gets the transparent queue 3000 and mode 3.
            Assert.Equal((3000, 3f), (byName["DoubleTransparent"].renderQueue, byName["DoubleTransparent"].GetFloat("_Mode")));
            // Double-sided materials turn culling off with _CullMode 0.
            Assert.Equal(0, byName["Double"].GetInt("_CullMode"));
        }

        /// <summary>
        /// A Standard "Stone" after a Fur, after a UTS, and after a Custom and a Fur: Stone keeps its
        /// normal map and colour, and the scroller request for it carries Stone's own data.
        /// </summary>
        [Fact]
        public async Task MaterialsBeforeStone_LeaveItsSlotsAndItsScrollerData()
        {
            // Stone's colour is distinct from white and blue, so any value taken from a material
            // before it would show.
            var stoneColor = new Color(0.8f, 0.7f, 0.6f, 1);
            // created is the number of sub-meshes; sub-mesh m uses material m, so a material
            // beyond that count is never placed on the node.
            async Task<(Material[], MaterialData)> Load(int created, Func<HeoWriter, HeoWriter> materials)
            {
                var dir = TestFiles.NewFolder();
                foreach (var name in new[] { "main", "normal", "emission" }) Png(dir, $"tex/{name}.png", 0xFF0000FF);
                var writer = new HeoWriter(43).Textures("main.png", "normal.png", "emission.png").Probes().Lightmaps().CubeMaps().TextureSetting()
                    .I(1).Node("Node", Vector3.zero, Quaternion.identity, Vector3.one, -1, 0)
                    .I(1).Mesh(Triangle, null, null, Enumerable.Range(0, created).Select(m => (m, new[] { 0, 1, 2 })).ToArray());
                // BoneTables with no arguments still writes a zero count, which version 43
                // expects.
                var path = materials(writer).BoneTables().Save(dir);
                MaterialData scrolled = null;
                // Only the last scroller request is kept; only Stone carries scroll data in these
                // cases.
                Action<GameObject, MaterialData> scroll = (go, d) => scrolled = d;
                EventBridge.OnNeedScroller += scroll;
                try
                {
                    var scene = await GameObjectGenerator.GenerateAsync(path);
                    return (scene.transform.Find("Node").GetComponent<MeshRenderer>().sharedMaterials, scrolled);
                }
                finally
                {
                    EventBridge.OnNeedScroller -= scroll;
                }
            }

            // Fur's normal slot is texture 0 (main.png); Stone lists main, normal and emission as
            // textures 0, 1 and 2.
            var (afterFur, _) = await Load(2, w => w.I(2)
                .Material("Fur", ShaderType.Fur, Color.white, new[] { -1, 0 }).F(0.2f).I(16)
                .Material("Stone", ShaderType.Standard, stoneColor, new[] { 0, 1, 2 }).F(0, 0));
            // ?.name makes a missing normal map fail as a mismatch instead of a
            // NullReferenceException.
            Assert.Equal(("main", "normal", "emission"), (afterFur[1].GetTexture("_MainTex").name,
                afterFur[1].GetTexture("_BumpMap")?.name, afterFur[1].GetTexture("_EmissionMap").name));
            // Fur's noise texture comes from its own normal slot, not from Stone's.
            Assert.Equal("main", afterFur[0].GetTexture("_NoiseTex").name);

            var (afterUts, _) = await Load(2, w => w.I(2)
                .Material("Uts", ShaderType.UTS, Color.blue).C(Color.red).F(0.1f, 0.2f).C(Color.green).F(0.3f, 0.4f, 0.05f).C(Color.black)
                .Material("Stone", ShaderType.Standard, stoneColor).F(0, 0));
            Assert.Equal((Color.blue, stoneColor), (afterUts[0].GetColor("_BaseColor"), afterUts[1].GetColor("_Color")));

            // With the Custom material out of the list, the three sub-mesh indices name Fur, Stone
            // and Glass.
            var (_, scrolled) = await Load(3, w => w.I(4)
                .Material("Custom", ShaderType.Custom, Color.white).CustomTail()
                .Material("Fur", ShaderType.Fur, Color.white).F(0.2f).I(16)
                .Material("Stone", ShaderType.Standard, stoneColor, scroll: (1.5f, 3f, new[] { new Vector2(0.5f, 0), new Vector2(0, 0.5f) })).F(0, 0)
                .Material("Glass", ShaderType.Unlit, Color.white));
            // StepUVList?.Count gives null when no list was set, so the two written steps must
            // arrive in full.
            Assert.Equal(("Stone", 1.5f, 3f, 2), (scrolled.Name, scrolled.WaitTime, scrolled.ScrollTime, scrolled.StepUVList?.Count));
        }

        /// <summary>
        /// Fade materials blend without depth writes, unlit ones on a transparent shader on either side;
        /// a single-sided material culls back faces.
        /// </summary>
        [Fact]
        public void FadeMaterials_BlendAndSingleSidedCullsBack()
        {
            // No header, so the reader starts at the material count of 3.
            var reader = new HeoWriter(43, header: false).I(3)
                .Material("Toon", ShaderType.MToon, Color.white, blend: BlendMode.Fade).MToonTail()
                .Material("Veil", ShaderType.Unlit, Color.white, blend: BlendMode.Fade, doubleSided: true)
                .Material("Mist", ShaderType.Unlit, Color.white, blend: BlendMode.Fade)
                .Reader();
            var materials = new HEOMaterialReader(new HEOVersion(43));
            materials.Read(reader);
            // An empty texture list is enough here, since no material names a texture.
            materials.Setup(new HEOTextureListReader());

            var m = materials.Materials;
            // Fade keeps MToon on its own shader; a double-sided unlit moves to the double-sided
            // transparent one and a single-sided unlit to Unlit/Transparent.
            Assert.Equal(new[] { "VRM/MToon", "ALVERIX/DalnevikChanDoubleSidedTransparent", "Unlit/Transparent" }, m.Select(x => x.shader.name));
            // 5 and 10 are SrcAlpha and OneMinusSrcAlpha in UnityEngine.Rendering.BlendMode, and
            // cull mode 2 is Back.
            Assert.Equal((5, 10, true, 2), (m[0].GetInt("_SrcBlend"), m[0].GetInt("_DstBlend"), m[0].IsKeywordEnabled("_ALPHABLEND_ON"), m[0].GetInt("_CullMode")));
        }

        [Fact]
        public async Task DracoJoin_OffsetsEachPartByTheVerticesBeforeIt()
        {
            // The trailing 12345 is a marker after the record, used below to check the reader
            // stops exactly at the record's end.
            var reader = new HeoWriter(43, header: false)
                .Draco((Drc("triangle.drc"), 5), (Drc("quad.drc"), 6), (Drc("triangle.drc"), 7)).I(12345)
                .Reader();

            var (mesh, materials) = await reader.ReadDracoMesh();

            // Each part's material index comes back in part order.
            Assert.Equal(new[] { 5, 6, 7 }, materials);
            Assert.Equal(new[] { 0, 1, 2 }, mesh.GetIndices(0));
            // The quad part starts after the triangle's 3 vertices, so its indices 0 to 3 become 3
            // to 6.
            Assert.Equal(new[] { 3, 4, 5, 3, 5, 6 }, mesh.GetIndices(1));
            // The last triangle starts after 3 + 4 = 7 vertices, so its indices become 7 to 9.
            Assert.Equal(new[] { 7, 8, 9 }, mesh.GetIndices(2));
            // Vertex 3 is the quad's first vertex, placed right after the first triangle.
            Assert.Equal(new Vector3(-0.5f, -0.5f, 0), mesh.vertices[3]);
            Assert.Equal(new Vector3(0, 1, 0), mesh.vertices[9]);
            // A part without normals or UVs keeps zeros in its range.
            Assert.Equal((Vector3.zero, new Vector3(0, 0, 1)), (mesh.normals[0], mesh.normals[3]));
            // uv[5] is the quad's third vertex, offset by 3 like its indices.
            Assert.Equal(new Vector2(1, 1), mesh.uv[5]);
            // The marker reads back only if the record and its six bounds floats were consumed
            // entirely.
            Assert.Equal(12345, reader.ReadInt32());
        }

        [Fact]
        public void CubeMaps_FillEachFaceFromItsPng()
        {
            var dir = TestFiles.NewFolder();
            // One colour per face, in face order 0 to 5.
            var faces = new uint[] { 0xFF0000FF, 0x00FF00FF, 0x0000FFFF, 0xFFFF00FF, 0x00FFFFFF, 0xFF00FFFF };
            CubeFaces(dir, faces);
            var cubeMaps = new HEOCubeMapListReader();

            // Version 42 is the first that has a cube-map section; the folder is passed so the
            // face PNGs can be found.
            cubeMaps.Read(new HeoWriter(42, header: false).CubeMaps("sky").Reader(), dir, new HEOVersion(42));

            var cube = Assert.Single(cubeMaps.Cubemaps);
            // The width comes back as 2, matching both the 2x2 PNGs and the size of 2 the writer
            // stores.
            Assert.Equal(2, cube.width);
            for (var k = 0; k < 6; k++)
            {
                // Decodes the packed value the way Png packs it: top byte red, then green, blue;
                // alpha is 1 for all these faces.
                var colour = new Color((faces[k] >> 24) / 255f, ((faces[k] >> 16) & 0xFF) / 255f, ((faces[k] >> 8) & 0xFF) / 255f, 1);
                Assert.All(cube.GetPixels((CubemapFace)k), c => Assert.Equal(colour, c));
            }
        }

        /// <summary>
        /// Both entry points are checked: one with a version above the range, one below.
        /// </summary>
        [Fact]
        public async Task VersionsOutside32To43_AreRefused()
        {
            // Only the header is written; reading must fail on the version before any section.
            var newer = new HeoWriter(44).Save(TestFiles.NewFolder());
            var older = new HeoWriter(31).Save(TestFiles.NewFolder());

            var error = await Assert.ThrowsAsync<ParseException>(() => GameObjectGenerator.GenerateAsync(newer));
            // The version error is wrapped in a ParseException, and its message is the file's
            // path.
            Assert.Equal(newer, Assert.IsType<NotSupportedVersionException>(error.InnerException).Message);
            error = await Assert.ThrowsAsync<ParseException>(() => new HEOGameObjectGenerator().GenerateHEOInformation(older));
            Assert.Equal(older, Assert.IsType<NotSupportedVersionException>(error.InnerException).Message);
        }

        [Fact]
        public void ColliderMeshWithoutNormals_TakesThemFromItsTriangles()
        {
            // Three vertices with all six attribute flags zero, three positions, six bounds
            // floats, then one sub-mesh of three 16-bit indices given as little-endian byte pairs:
            // 0, 1, 2.
            var mesh = new HeoWriter(43, header: false).I(3).B(0, 0, 0, 0, 0, 0).V(Triangle[0]).V(Triangle[1]).V(Triangle[2])
                .F(0, 0, 0, 0, 0, 0).I(1, 3).B(0, 0, 1, 0, 2, 0).Reader().ReadMesh();

            // Each normal is computed from the triangle: (1,0,0) cross (0,1,0) gives (0,0,1).
            Assert.All(mesh.normals, n => Assert.Equal(new Vector3(0, 0, 1), n));
        }

        [Fact]
        public async Task MeshRecords_Over65535Vertices_KeepThemAll()
        {
            // 65536 vertices: the file still holds 16-bit indices, the mesh needs 32-bit ones.
            var big = new Vector3[65536];
            // Version 39 has no leading Draco flag byte. 65536 vertices still count as 16-bit for
            // the writer, and 65535 is the highest index a ushort holds.
            var plain = new HeoWriter(39, header: false).Mesh(big, null, null, (0, new[] { 0, 1, 65535 })).Reader().ReadMesh(out _);
            // Count 65536, zero flags, then 65536 * 3 position floats plus six bounds floats, all
            // zero; the index bytes (255,255) read as 65535.
            var collider = new HeoWriter(43, header: false).I(65536).B(0, 0, 0, 0, 0, 0).F(new float[65536 * 3 + 6])
                .I(1, 3).B(0, 0, 1, 0, 255, 255).Reader().ReadMesh();
            // Two copies of the same grid give 66248 vertices in all, 33124 each, beyond the
            // 16-bit range.
            var (draco, _) = await new HeoWriter(43, header: false).Draco((Drc("grid.drc"), 0), (Drc("grid.drc"), 1)).Reader().ReadDracoMesh();

            // None of the three readers drops vertices past 65535.
            Assert.Equal((65536, 65536, 66248), (plain.vertexCount, collider.vertexCount, draco.vertexCount));
            Assert.Equal(new[] { 0, 1, 65535 }, plain.GetIndices(0));
            Assert.Equal(new[] { 0, 1, 65535 }, collider.GetIndices(0));
            // The second part's indices are offset by the first part's 33124 vertices, so its
            // largest is 66247, which needs 32-bit indices.
            Assert.Equal(66247, draco.GetIndices(1).Max());
        }
    }
}
