using System;
using System.IO;
using System.Text;
using ALVERIX.SolvaZo.AssetGenerator;
using UnityEngine;

namespace AssetGenerator.Tests
{
    /// <summary>
    /// Writes an HEO scene section by section, in file order, in the layout the readers in src/
    /// read; the fields a version lacks are left out. Values a test does not care about are zero.
    /// </summary>
    internal sealed class HeoWriter
    {
        public readonly int Version;
        private readonly MemoryStream _stream = new MemoryStream();
        private readonly BinaryWriter _w;

        public HeoWriter(int version, bool header = true)
        {
            Version = version;
            _w = new BinaryWriter(_stream);
            if (header) B(Encoding.ASCII.GetBytes("HEO\0")).I(version, 0);
        }

        public HeoWriter I(params int[] values) { foreach (var v in values) _w.Write(v); return this; }
        public HeoWriter F(params float[] values) { foreach (var v in values) _w.Write(v); return this; }
        public HeoWriter B(params byte[] values) { _w.Write(values); return this; }
        public HeoWriter S(string text) { _w.Write(Encoding.UTF8.GetBytes(text)); _w.Write((byte)0); return this; }
        public HeoWriter V(Vector3 v) => F(v.x, v.y, v.z);
        public HeoWriter C(Color c) => F(c.r, c.g, c.b, c.a);

        public BinaryReader Reader() => new BinaryReader(new MemoryStream(_stream.ToArray()));

        public string Save(string dir)
        {
            var path = Path.Combine(dir, "scene.heo");
            File.WriteAllBytes(path, _stream.ToArray());
            return path;
        }

        public HeoWriter Textures(params string[] names)
        {
            I(names.Length);
            foreach (var name in names) S(name);
            return this;
        }

        public HeoWriter Probes(params (string name, Vector3 position, Vector3 size)[] probes)
        {
            I(probes.Length);
            foreach (var p in probes) S(p.name).V(p.position).V(p.size);
            return this;
        }

        /// <summary>Each name with four mask bytes, then the two int32 that close the section.</summary>
        public HeoWriter Lightmaps(params string[] names)
        {
            I(names.Length);
            foreach (var name in names) S(name).B(1, 1, 1, 1);
            return I(0, 0);
        }

        /// <summary>From version 42 only: each name with a size and four bytes.</summary>
        public HeoWriter CubeMaps(params string[] names)
        {
            if (Version < 42) return this;
            I(names.Length);
            foreach (var name in names) S(name).I(2).B(0, 0, 0, 0);
            return this;
        }

        public HeoWriter TextureSetting()
        {
            I(0);
            if (Version <= 38) return this;
            I(0);
            if (Version > 39) I(0, 0);
            if (Version > 41) I(0);
            I(0, 0, 0, 0, 0, 0, 0, 0);
            if (Version > 41) I(0, 0, 0, 0);
            if (Version > 39) I(0);
            return this;
        }

        public HeoWriter Node(string name, Vector3 position, Quaternion rotation, Vector3 scale, int parent, int mesh,
            Action<HeoWriter> collider = null, Vector3? rotatePerSec = null, int probe = -1, int lightmap = -1,
            Vector4 tile = default, int probeType = 0, bool shadows = false, bool alpha = false)
        {
            S(name).V(position).F(rotation.x, rotation.y, rotation.z, rotation.w).V(scale).I(parent, mesh);
            if (collider == null) I(-1);
            else collider(this);
            if (rotatePerSec is Vector3 r) I(1).V(r);
            else I(0);
            I(0, probe, lightmap).F(tile.x, tile.y, tile.z, tile.w).I(probeType);
            if (Version > 32) I(shadows ? 1 : 0, shadows ? 1 : 0);
            if (Version > 40) I(0);
            if (Version > 33) I(0);
            if (Version > 34) I(alpha ? 1 : 0);
            return this;
        }

        /// <summary>Shape, type and target; physics flags, mass and restitution except for a mesh;
        /// the four fields after version 36.</summary>
        private HeoWriter ColliderHead(HEOColliderShape shape)
        {
            I((int)shape, 0, -1);
            if (shape != HEOColliderShape.Mesh) I(1, 0, 1).F(2f, 0.5f);
            if (Version > 36) I(0).F(0, 0).I(0);
            return this;
        }

        public static Action<HeoWriter> Box(Vector3 center, Vector3 size) =>
            w => w.ColliderHead(HEOColliderShape.Box).V(center).V(size);

        public static Action<HeoWriter> Sphere(Vector3 center, float radius) =>
            w => w.ColliderHead(HEOColliderShape.Sphere).V(center).F(radius);

        /// <summary>Capsule or cylinder; the axis as stored, one above the engine's direction.</summary>
        public static Action<HeoWriter> Capsule(HEOColliderShape shape, Vector3 center, float radius, float height, float storedAxis) =>
            w => w.ColliderHead(shape).V(center).F(radius, height, storedAxis);

        /// <summary>A plain collider mesh: no attribute flags, positions, bounds, one sub-mesh of indices.</summary>
        public static Action<HeoWriter> MeshCollider(Vector3[] vertices, int[] indices) => w =>
        {
            w.ColliderHead(HEOColliderShape.Mesh).F(0, 0, 0, 0, 0, 0).I(0);
            if (w.Version > 39) w.B(0);
            w.I(vertices.Length).B(0, 0, 0, 0, 0, 0);
            foreach (var v in vertices) w.V(v);
            w.F(0, 0, 0, 0, 0, 0).I(1, indices.Length).Indices(vertices.Length, indices);
        };

        public static Action<HeoWriter> DracoMeshCollider(params byte[][] parts) => w =>
        {
            w.ColliderHead(HEOColliderShape.Mesh).F(0, 0, 0, 0, 0, 0).I(0).B(1);
            w.Draco(Array.ConvertAll(parts, p => (p, -1)));
        };

        private HeoWriter Indices(int vertexCount, int[] indices)
        {
            foreach (var i in indices)
            {
                if (vertexCount <= 65536) _w.Write((ushort)i);
                else _w.Write(i);
            }
            return this;
        }

        /// <summary>A plain mesh: flags, interleaved vertices, bounds, sub-meshes (material, indices), no blend shapes.</summary>
        public HeoWriter Mesh(Vector3[] vertices, Vector3[] normals, Vector2[] uvs, params (int material, int[] indices)[] subMeshes)
        {
            if (Version > 39) B(0);
            I(vertices.Length).B((byte)(normals != null ? 1 : 0), 0, (byte)(uvs != null ? 1 : 0), 0, 0, 0);
            for (var i = 0; i < vertices.Length; i++)
            {
                V(vertices[i]);
                if (normals != null) V(normals[i]);
                if (uvs != null) F(uvs[i].x, uvs[i].y);
            }
            F(0, 0, 0, 0, 0, 0).I(subMeshes.Length);
            foreach (var (material, indices) in subMeshes) I(material, indices.Length).Indices(vertices.Length, indices);
            return I(0);
        }

        /// <summary>A Draco mesh record (after version 39), no blend shapes.</summary>
        public HeoWriter DracoMesh(params (byte[] drc, int material)[] parts) => B(1).Draco(parts).I(0);

        /// <summary>Per part: sizes, the compressed bytes, one skipped index entry, the material; then bounds.</summary>
        public HeoWriter Draco(params (byte[] drc, int material)[] parts)
        {
            I(parts.Length);
            foreach (var (drc, material) in parts) I(drc.Length, 0, drc.Length).B(drc).I(1, 0, 0, 0, material);
            return F(0, 0, 0, 0, 0, 0);
        }

        /// <summary>
        /// A material up to its type's tail, which the caller writes. textures lists the indices in
        /// file order: main, normal, emission, then the type's own (one for Standard and
        /// AutodeskInteractive; two for MToon, three after version 36); missing ones are -1.
        /// st is main scale, offset, normal scale, offset; scroll a UV scroll's wait, time and steps.
        /// </summary>
        public HeoWriter Material(string name, ShaderType type, Color main, int[] textures = null,
            BlendMode blend = BlendMode.Opaque, bool doubleSided = false, bool vertexColor = false,
            Color emission = default, float[] st = null, (float wait, float time, Vector2[] steps)? scroll = null)
        {
            S(name).I((int)type, (int)blend).F(0.5f).B((byte)(doubleSided ? 1 : 0), 0, (byte)(vertexColor ? 1 : 0));
            C(main).C(emission);
            var count = 3 + (type == ShaderType.Standard || type == ShaderType.AutodeskInteractive ? 1 : 0)
                          + (type == ShaderType.MToon ? (Version > 36 ? 3 : 2) : 0);
            for (var i = 0; i < count; i++) I(textures != null && i < textures.Length ? textures[i] : -1);
            F(st ?? new float[] { 1, 1, 0, 0, 1, 1, 0, 0 });
            if (scroll.HasValue)
            {
                var (wait, time, steps) = scroll.Value;
                I(1).F(wait, time).I(steps.Length);
                foreach (var s in steps) F(s.x, s.y);
            }
            else I(0);
            return this;
        }

        /// <summary>An MToon tail: shade shift 0.1, toony 0.9, rim red, mix 0.5, fresnel 5, lift 0.2,
        /// world-coordinate outline, black, width 0.02; a UV animation scrolling (0.25, 0.5).</summary>
        public HeoWriter MToonTail() =>
            F(0.1f, 0.9f).C(Color.red).F(0.5f, 5f, 0.2f).I((int)OutlineWidthType.WorldCoordinate)
            .C(Color.black).F(0.02f).I(1).F(1f, 2f).I(0).F(0.25f, 0.5f);

        /// <summary>A Custom tail: shader name, one entry in each group, tags after version 41.</summary>
        public HeoWriter CustomTail()
        {
            S("Custom/Shader").I(1).S("_C").F(1, 1, 1, 1).I(1).S("_V").F(1, 2, 3, 4).I(1).S("_I").I(7);
            I(1).S("_F").F(0.5f).I(1).S("_B").B(1).I(1).S("_O").F(0, 0).I(1).S("_S").F(1, 1).I(1).S("_T").I(0);
            if (Version > 41) I(1).S("Queue").I(2000);
            return this;
        }

        /// <summary>The bone tables that end a file after version 34.</summary>
        public HeoWriter BoneTables(params int[][] tables)
        {
            if (Version <= 34) return this;
            I(tables.Length);
            foreach (var t in tables) I(t.Length).I(t);
            return this;
        }
    }
}
