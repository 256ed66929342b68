/*
 * Checks that a model wrapped under either of two other four-byte headers loads into the same
 * object tree as the plain GLB, and that a wrapped file with broken JSON fails with its path as
 * the message. Each test writes its bytes to a fresh temporary folder and loads them through
 * GameObjectGenerator.GenerateAsync. It then compares the results as lists of text lines built by
 * a depth-first walk of the hierarchy.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ALVERIX.SolvaZo.AssetGenerator;
using UnityEngine;
using Xunit;

namespace AssetGenerator.Tests
{
    [Collection("engine statics")]
    public class HrmTests
    {
        /// <summary>
        /// Each call gets its own folder, so two loads in one test never share a path.
        /// </summary>
        private static Task<GameObject> Load(string name, byte[] bytes)
        {
            var path = Path.Combine(TestFiles.NewFolder(), name);
            File.WriteAllBytes(path, bytes);
            return GameObjectGenerator.GenerateAsync(path);
        }

        /// <summary>Each object with its transform, mesh, bones and materials, depth first.</summary>
        private static IEnumerable<string> Describe(Transform t)
        {
            yield return $"{t.name} {t.localPosition} {t.localRotation} {t.localScale}";
            var renderer = t.GetComponent<SkinnedMeshRenderer>();
            if (renderer != null)
            {
                var mesh = renderer.sharedMesh;
                // Vertices, UVs, the indices of each submesh, bone names and the bindpose count
                // are joined into one line, so any difference in mesh data shows up as a differing
                // line.
                yield return string.Join(" ", mesh.vertices) + " | " + string.Join(" ", mesh.uv) + " | " +
                             string.Join(",", Enumerable.Range(0, mesh.subMeshCount).Select(i => string.Join(" ", mesh.GetIndices(i)))) +
                             " | " + string.Join(",", renderer.bones.Select(b => b.name)) + " | " + mesh.bindposes.Length;
                foreach (var m in renderer.sharedMaterials)
                    yield return $"{m.name} {m.shader.name} {m.renderQueue} {m.GetColor("_Color")} {m.GetVector("_MainTex_ST")} {m.GetTexture("_MainTex").name}";
            }
            // Children come after their parent's lines, so the comparison also checks the order of
            // the hierarchy.
            foreach (Transform child in t)
                foreach (var line in Describe(child))
                    yield return line;
        }

        [Theory]
        [InlineData("HRM.")]
        [InlineData("HLTF")]
        public async Task GenerateAsync_WrappedModel_GivesWhatTheGlbGives(string header)
        {
            var glb = await Load("model.glb", VrmModel.Build());

            var wrapped = await Load("model.hrm", VrmModel.Build(header));

            var expected = Describe(glb.transform).ToList();
            // A fixed count keeps the equality below from passing when both descriptions come out
            // short or empty.
            Assert.Equal(11, expected.Count);
            Assert.Equal(expected, Describe(wrapped.transform));
            Assert.True(wrapped.GetComponent<Animator>().isHuman);
        }

        [Fact]
        public async Task GenerateAsync_WrappedFileWithUnreadableJson_ThrowsParseException()
        {
            var path = Path.Combine(TestFiles.NewFolder(), "broken.hrm");
            var bytes = new GlbBuilder().Build("HLTF");
            // Offset 20 is the first byte of the JSON chunk (a 12-byte header plus an 8-byte chunk
            // header), the opening brace, so the chunk no longer holds valid JSON.
            bytes[20] = (byte)'[';
            File.WriteAllBytes(path, bytes);

            var error = await Assert.ThrowsAsync<ParseException>(() => GameObjectGenerator.GenerateAsync(path));
            Assert.Equal(path, error.Message);
        }
    }
}
