// Small working replacement for the Draco decoder library (not the library itself): hands the bytes
// on to the npm package draco3d through node (decode.js beside this file) and builds the mesh.
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using UnityEngine;

namespace Draco
{
    public static class DracoDecoder
    {
        // decode.js exits with this code when the bytes are not a Draco triangle mesh.
        private const int NotDracoMeshExitCode = 2;

        private sealed class DecodedMesh
        {
            public float[] positions { get; set; }
            public float[] normals { get; set; }
            public float[] uvs { get; set; }
            public int[] indices { get; set; }
        }

        // Decodes one Draco-compressed mesh into a one-sub-mesh triangle Mesh. Returns null (after
        // logging an error) when the bytes are not a Draco mesh.
        public static async Task<Mesh> DecodeMesh(byte[] data)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));

            var script = Path.Combine(ScriptDirectory(), "decode.js");
            if (!File.Exists(script)) throw new FileNotFoundException("Draco decode script not found.", script);

            var startInfo = new ProcessStartInfo("node")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            startInfo.ArgumentList.Add(script);

            string output, error;
            int exitCode;
            using (var process = Process.Start(startInfo))
            {
                var outputTask = process.StandardOutput.ReadToEndAsync();
                var errorTask = process.StandardError.ReadToEndAsync();
                try
                {
                    await process.StandardInput.BaseStream.WriteAsync(data, 0, data.Length);
                    process.StandardInput.Close();
                }
                catch (IOException)
                {
                    // node quit before reading everything; its exit code and stderr tell why.
                }
                output = await outputTask;
                error = await errorTask;
                await process.WaitForExitAsync();
                exitCode = process.ExitCode;
            }

            if (exitCode == NotDracoMeshExitCode)
            {
                UnityEngine.Debug.LogError(error.Trim());
                return null;
            }
            if (exitCode != 0)
                throw new InvalidOperationException($"Draco decoding with node failed (exit code {exitCode}): {error.Trim()}");

            var decoded = JsonSerializer.Deserialize<DecodedMesh>(output);
            var mesh = new Mesh();

            var positions = decoded.positions ?? new float[0];
            var vertices = new Vector3[positions.Length / 3];
            for (var i = 0; i < vertices.Length; i++)
                vertices[i] = new Vector3(positions[i * 3], positions[i * 3 + 1], positions[i * 3 + 2]);
            mesh.SetVertices(vertices);

            if (decoded.normals != null && decoded.normals.Length > 0)
            {
                var normals = new Vector3[decoded.normals.Length / 3];
                for (var i = 0; i < normals.Length; i++)
                    normals[i] = new Vector3(decoded.normals[i * 3], decoded.normals[i * 3 + 1], decoded.normals[i * 3 + 2]);
                mesh.SetNormals(normals);
            }

            if (decoded.uvs != null && decoded.uvs.Length > 0)
            {
                var uvs = new Vector2[decoded.uvs.Length / 2];
                for (var i = 0; i < uvs.Length; i++)
                    uvs[i] = new Vector2(decoded.uvs[i * 2], decoded.uvs[i * 2 + 1]);
                mesh.SetUVs(0, uvs);
            }

            mesh.subMeshCount = 1;
            mesh.SetIndices(decoded.indices ?? new int[0], MeshTopology.Triangles, 0);
            return mesh;
        }

        // The stubs/Draco folder, baked into the assembly at build time (see Draco.csproj).
        private static string ScriptDirectory()
        {
            foreach (var attribute in typeof(DracoDecoder).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
            {
                if (attribute.Key == "DracoScriptDirectory") return attribute.Value;
            }
            throw new InvalidOperationException("The Draco script folder is not recorded in the assembly.");
        }
    }
}
