// Stand-in for the clothes tool's converter: `node ydd-to-glb-cli.mjs in.ydd out.glb` reads a
// drawable dictionary through rage.js (which reads the CodeWalker stand-in's .ydd, not the game's
// own layout) and writes its meshes as one binary glTF. The last line printed is the JSON status
// the server reads: {ok, error, encrypted, bytes}.
import { readFileSync, writeFileSync } from 'node:fs';
import rage from './rage.js';

function glb(meshes) {
  const chunks = [];
  let length = 0;
  const views = [];
  const accessors = [];
  // Each array goes into the binary chunk, 4-byte aligned, with its own view and accessor.
  const add = (typed, type, target, extra = {}) => {
    const bytes = Buffer.from(typed.buffer, typed.byteOffset, typed.byteLength);
    views.push({ buffer: 0, byteOffset: length, byteLength: bytes.length, target });
    chunks.push(bytes);
    length += bytes.length;
    const pad = (4 - (length % 4)) % 4;
    if (pad) { chunks.push(Buffer.alloc(pad)); length += pad; }
    accessors.push({ bufferView: views.length - 1, componentType: typed instanceof Uint32Array ? 5125 : 5126,
      count: typed.length / { SCALAR: 1, VEC2: 2, VEC3: 3 }[type], type, ...extra });
    return accessors.length - 1;
  };
  const gltfMeshes = meshes.map((m) => {
    const p = new Float32Array(m.positions);
    const min = [0, 1, 2].map((k) => Math.min(...p.filter((_, i) => i % 3 === k)));
    const max = [0, 1, 2].map((k) => Math.max(...p.filter((_, i) => i % 3 === k)));
    const attributes = { POSITION: add(p, 'VEC3', 34962, { min, max }) };
    if (m.normals.length === m.positions.length) attributes.NORMAL = add(new Float32Array(m.normals), 'VEC3', 34962);
    if (m.uvs.length * 3 === m.positions.length * 2) attributes.TEXCOORD_0 = add(new Float32Array(m.uvs), 'VEC2', 34962);
    const indices = add(new Uint32Array(m.indices), 'SCALAR', 34963);
    return { name: m.name, primitives: [{ attributes, indices, mode: 4 }] };
  });
  const json = {
    asset: { version: '2.0', generator: 'Belvonia Tools clothes stand-in' },
    scene: 0,
    scenes: [{ nodes: gltfMeshes.map((_, i) => i) }],
    nodes: gltfMeshes.map((m, i) => ({ mesh: i, name: m.name })),
    meshes: gltfMeshes,
    buffers: [{ byteLength: length }],
    bufferViews: views,
    accessors,
  };
  let text = Buffer.from(JSON.stringify(json));
  text = Buffer.concat([text, Buffer.alloc((4 - (text.length % 4)) % 4, 0x20)]);
  const bin = Buffer.concat(chunks);
  const header = Buffer.alloc(12);
  header.writeUInt32LE(0x46546c67, 0);
  header.writeUInt32LE(2, 4);
  header.writeUInt32LE(12 + 8 + text.length + 8 + bin.length, 8);
  const chunk = (type, data) => { const h = Buffer.alloc(8); h.writeUInt32LE(data.length, 0); h.writeUInt32LE(type, 4); return Buffer.concat([h, data]); };
  return Buffer.concat([header, chunk(0x4e4f534a, text), chunk(0x004e4942, bin)]);
}

const [input, output] = process.argv.slice(2);
try {
  if (!input || !output) throw new Error('usage: node ydd-to-glb-cli.mjs in.ydd out.glb');
  const meshes = rage.readYdd(readFileSync(input));
  if (meshes.length === 0) throw new Error('The drawable has no mesh to show.');
  const bytes = glb(meshes);
  writeFileSync(output, bytes);
  console.log(JSON.stringify({ ok: true, bytes: bytes.length }));
} catch (e) {
  console.log(JSON.stringify({ ok: false, error: e.message, encrypted: e.encrypted === true }));
  process.exitCode = 1;
}
