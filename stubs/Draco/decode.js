// Small working replacement for the Draco decoder library (not the library itself): hands the
// bytes on to the npm package draco3d, the Draco project's own decoder.
// Reads the bytes of one Draco-compressed mesh from stdin and writes JSON to stdout:
//   { "positions": [x,y,z,...], "normals": [x,y,z,...] (if any), "uvs": [u,v,...] (if any),
//     "indices": [a,b,c,...] }
// Exit code 2 with a message on stderr when the bytes are not a Draco triangle mesh.
'use strict';

const draco3d = require('draco3d');

function fail(message) {
  process.stderr.write(message + '\n');
  process.exitCode = 2;
}

function readFloats(module, decoder, mesh, attributeType, components) {
  const id = decoder.GetAttributeId(mesh, attributeType);
  if (id < 0) return null;
  const attribute = decoder.GetAttribute(mesh, id);
  if (attribute.num_components() !== components) return null;
  const values = new module.DracoFloat32Array();
  decoder.GetAttributeFloatForAllPoints(mesh, attribute, values);
  const result = new Array(values.size());
  for (let i = 0; i < result.length; i++) result[i] = values.GetValue(i);
  module.destroy(values);
  return result;
}

async function main() {
  const chunks = [];
  for await (const chunk of process.stdin) chunks.push(chunk);
  const data = Buffer.concat(chunks);
  if (data.length === 0) return fail('Draco: no data.');

  const module = await draco3d.createDecoderModule({});
  const decoder = new module.Decoder();
  const buffer = new module.DecoderBuffer();
  buffer.Init(new Int8Array(data.buffer, data.byteOffset, data.byteLength), data.byteLength);
  try {
    if (decoder.GetEncodedGeometryType(buffer) !== module.TRIANGULAR_MESH) {
      return fail('Draco: the data is not a Draco triangle mesh.');
    }
    const mesh = new module.Mesh();
    const status = decoder.DecodeBufferToMesh(buffer, mesh);
    if (!status.ok() || mesh.ptr === 0) {
      const message = status.error_msg();
      module.destroy(mesh);
      return fail('Draco: decoding failed: ' + message);
    }

    const result = { positions: readFloats(module, decoder, mesh, module.POSITION, 3) || [] };
    const normals = readFloats(module, decoder, mesh, module.NORMAL, 3);
    if (normals) result.normals = normals;
    const uvs = readFloats(module, decoder, mesh, module.TEX_COORD, 2);
    if (uvs) result.uvs = uvs;

    const faceCount = mesh.num_faces();
    const face = new module.DracoInt32Array();
    result.indices = new Array(faceCount * 3);
    for (let i = 0; i < faceCount; i++) {
      decoder.GetFaceFromMesh(mesh, i, face);
      for (let k = 0; k < 3; k++) result.indices[i * 3 + k] = face.GetValue(k);
    }
    module.destroy(face);
    module.destroy(mesh);
    process.stdout.write(JSON.stringify(result));
  } finally {
    module.destroy(buffer);
    module.destroy(decoder);
  }
}

main().catch((e) => {
  process.stderr.write('Draco: ' + (e && e.stack || e) + '\n');
  process.exitCode = 1;
});
