// Stand-in for the bundled step.py: converts a STEP or IGES model (IN) into a GLB (OUT) with the
// npm package occt-import-js. Millimetres become the metres of glTF, and STEP's Z-up axes glTF's
// Y-up (x, z, -y). Exits 1 when it cannot.
const fs = require('fs');
const [input, output] = process.argv.slice(2);

require('occt-import-js')().then(occt => {
  const data = new Uint8Array(fs.readFileSync(input));
  const result = /\.ig(e)?s$/i.test(input) ? occt.ReadIgesFile(data, null) : occt.ReadStepFile(data, null);
  if (!result.success || result.meshes.length === 0) process.exit(1);
  const positions = [], indices = [];
  for (const mesh of result.meshes) {
    const base = positions.length / 3;
    const p = mesh.attributes.position.array;
    for (let i = 0; i < p.length; i += 3) positions.push(p[i] / 1000, p[i + 2] / 1000, -p[i + 1] / 1000);
    for (const index of mesh.index.array) indices.push(base + index);
  }
  const vertexBytes = Buffer.from(new Float32Array(positions).buffer);
  const indexBytes = Buffer.from(new Uint32Array(indices).buffer);
  const json = JSON.stringify({
    asset: { version: '2.0' }, scene: 0, scenes: [{ nodes: [0] }], nodes: [{ mesh: 0 }],
    meshes: [{ primitives: [{ attributes: { POSITION: 0 }, indices: 1 }] }],
    buffers: [{ byteLength: vertexBytes.length + indexBytes.length }],
    bufferViews: [{ buffer: 0, byteLength: vertexBytes.length }, { buffer: 0, byteOffset: vertexBytes.length, byteLength: indexBytes.length }],
    accessors: [{ bufferView: 0, componentType: 5126, count: positions.length / 3, type: 'VEC3' },
                { bufferView: 1, componentType: 5125, count: indices.length, type: 'SCALAR' }]
  });
  const chunk = (bytes, type, pad) => {
    const body = Buffer.concat([bytes, Buffer.alloc((4 - bytes.length % 4) % 4, pad)]);
    const header = Buffer.alloc(8);
    header.writeUInt32LE(body.length, 0); header.writeUInt32LE(type, 4);
    return Buffer.concat([header, body]);
  };
  const body = Buffer.concat([chunk(Buffer.from(json), 0x4E4F534A, 0x20), chunk(Buffer.concat([vertexBytes, indexBytes]), 0x004E4942, 0)]);
  const header = Buffer.alloc(12);
  header.writeUInt32LE(0x46546C67, 0); header.writeUInt32LE(2, 4); header.writeUInt32LE(12 + body.length, 8);
  fs.writeFileSync(output, Buffer.concat([header, body]));
}).catch(() => process.exit(1));
