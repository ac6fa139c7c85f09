// Stand-in for the game-format reader the clothes tools use: it reads the drawable dictionaries
// (.ydd) that the project's CodeWalker stand-in writes (stubs/CodeWalker/GameFiles/Rsc7.cs and
// ResourceXml.cs): a 16-byte RSC7 header, then the raw-deflated XML payload. It does not read the
// game's own binary layout.
'use strict';
const zlib = require('zlib');

const SEMANTICS = ['Position', 'BlendWeights', 'BlendIndices', 'Normal', 'Colour0', 'Colour1',
  'TexCoord0', 'TexCoord1', 'TexCoord2', 'TexCoord3', 'TexCoord4', 'TexCoord5', 'TexCoord6', 'TexCoord7',
  'Tangent', 'Binormal'];
// Byte size of each component type, by the stand-in's type names.
const SIZES = { Nothing: 0, Half2: 4, Float: 4, Half4: 8, FloatUnk: 4, Float2: 8, Float3: 12, Float4: 16,
  UByte4: 4, Colour: 4, RGBA8SNorm: 4 };
// The GTAV1 layout's types, for a layout child that names none.
function defaultType(c) {
  if (c === 0 || c === 3) return 'Float3';
  if (c === 1 || c === 4 || c === 5) return 'Colour';
  if (c === 2) return 'UByte4';
  if (c === 14 || c === 15) return 'Float4';
  return 'Float2';
}

// A small XML reader: elements with attributes, text and children; comments and declarations skipped.
function parseXml(text) {
  const root = { name: '#root', attrs: {}, children: [], text: '' };
  const stack = [root];
  const entity = (s) => s.replace(/&(lt|gt|amp|quot|apos|#\d+|#x[0-9a-f]+);/gi, (m, e) =>
    e === 'lt' ? '<' : e === 'gt' ? '>' : e === 'amp' ? '&' : e === 'quot' ? '"' : e === 'apos' ? "'"
      : String.fromCodePoint(e[1] === 'x' || e[1] === 'X' ? parseInt(e.slice(2), 16) : parseInt(e.slice(1), 10)));
  let i = 0;
  while (i < text.length) {
    const lt = text.indexOf('<', i);
    const top = stack[stack.length - 1];
    if (lt < 0) { top.text += entity(text.slice(i)); break; }
    if (lt > i) top.text += entity(text.slice(i, lt));
    if (text.startsWith('<!--', lt)) { i = text.indexOf('-->', lt) + 3; continue; }
    if (text.startsWith('<?', lt) || text.startsWith('<!', lt)) { i = text.indexOf('>', lt) + 1; continue; }
    const gt = text.indexOf('>', lt);
    const tag = text.slice(lt + 1, gt);
    i = gt + 1;
    if (tag.startsWith('/')) { stack.pop(); continue; }
    const selfClosing = tag.endsWith('/');
    const body = selfClosing ? tag.slice(0, -1) : tag;
    const name = body.match(/^[^\s/>]+/)[0];
    const attrs = {};
    for (const m of body.slice(name.length).matchAll(/([^\s=]+)\s*=\s*("([^"]*)"|'([^']*)')/g)) attrs[m[1]] = entity(m[3] ?? m[4]);
    const el = { name, attrs, children: [], text: '' };
    top.children.push(el);
    if (!selfClosing) stack.push(el);
  }
  return root;
}

const child = (el, name) => el && el.children.find((c) => c.name === name);
const children = (el, name) => (el ? el.children.filter((c) => c.name === name) : []);

// Reads one vertex component as floats from raw vertex bytes.
function component(view, at, type) {
  const half = (o) => {
    const h = view.getUint16(o, true);
    const e = (h >> 10) & 31, f = h & 1023, s = h & 32768 ? -1 : 1;
    return e === 0 ? s * f * 2 ** -24 : e === 31 ? (f ? NaN : s * Infinity) : s * (1 + f / 1024) * 2 ** (e - 15);
  };
  switch (type) {
    case 'Float': return [view.getFloat32(at, true)];
    case 'Float2': return [0, 1].map((k) => view.getFloat32(at + k * 4, true));
    case 'Float3': return [0, 1, 2].map((k) => view.getFloat32(at + k * 4, true));
    case 'Float4': return [0, 1, 2, 3].map((k) => view.getFloat32(at + k * 4, true));
    case 'Half2': return [0, 1].map((k) => half(at + k * 2));
    case 'Half4': return [0, 1, 2, 3].map((k) => half(at + k * 2));
    case 'RGBA8SNorm': return [0, 1, 2, 3].map((k) => view.getInt8(at + k) / 127);
    default: return [0, 1, 2, 3].map((k) => view.getUint8(at + k) / 255);
  }
}

// The meshes of every drawable's high-detail models: positions, normals, uvs and triangle indices.
function readYdd(buffer) {
  const magic = buffer.toString('ascii', 0, 4);
  if (magic === 'FXAP') { const e = new Error('escrow-encrypted (FXAP) — cannot build a 3D preview.'); e.encrypted = true; throw e; }
  if (magic !== 'RSC7' || buffer.length < 16) throw new Error(`Not an RSC7 drawable (magic=${magic}).`);
  const xml = parseXml(zlib.inflateRawSync(buffer.subarray(16)).toString('utf8'));
  const dictionary = child(xml, 'DrawableDictionary');
  if (!dictionary) throw new Error('The file holds no drawable dictionary.');
  const meshes = [];
  for (const drawable of children(dictionary, 'Item')) {
    const name = (child(drawable, 'Name')?.text ?? '').trim();
    for (const model of children(child(drawable, 'DrawableModelsHigh'), 'Item')) {
      for (const geometry of children(child(model, 'Geometries'), 'Item')) {
        const vb = child(geometry, 'VertexBuffer');
        const layout = child(vb, 'Layout');
        // The vertex block is Data, or Data2 where the geometry's vertices live only there.
        const data = [child(vb, 'Data'), child(vb, 'Data2'), child(vb, 'GeometryData')].find((d) => d && !d.attrs.same);
        const ib = child(child(geometry, 'IndexBuffer'), 'Data');
        if (!layout || !data || !ib) continue;
        // Component offsets from the layout: present components in index order.
        const parts = {};
        let offset = 0;
        for (let c = 0; c < 16; c++) {
          const el = child(layout, SEMANTICS[c]);
          if (!el) continue;
          const type = el.attrs.type ?? defaultType(c);
          parts[SEMANTICS[c]] = { at: offset, type };
          offset += SIZES[type] ?? 0;
        }
        const bytes = data.attrs.encoding === 'base64' ? Buffer.from(data.text.trim(), 'base64') : null;
        if (!bytes || !parts.Position) continue;
        const stride = Number(data.attrs.stride) || offset;
        const count = Number(data.attrs.count) || Math.floor(bytes.length / stride);
        const view = new DataView(bytes.buffer, bytes.byteOffset, bytes.length);
        const positions = [], normals = [], uvs = [];
        for (let v = 0; v < count; v++) {
          positions.push(...component(view, v * stride + parts.Position.at, parts.Position.type).slice(0, 3));
          if (parts.Normal) normals.push(...component(view, v * stride + parts.Normal.at, parts.Normal.type).slice(0, 3));
          if (parts.TexCoord0) uvs.push(...component(view, v * stride + parts.TexCoord0.at, parts.TexCoord0.type).slice(0, 2));
        }
        const raw = ib.attrs.encoding === 'base64' ? Buffer.from(ib.text.trim(), 'base64') : null;
        const indices = raw ? Array.from(new Uint16Array(raw.buffer.slice(raw.byteOffset, raw.byteOffset + raw.length)))
          : ib.text.trim().split(/\s+/).filter(Boolean).map(Number);
        meshes.push({ name, positions, normals, uvs, indices });
      }
    }
  }
  return meshes;
}

module.exports = { parseXml, readYdd };
