/*
 * Simplifies the picked triangles of a vehicle model's display meshes, and any matching meshes in
 * its close-up model, then recompresses both files and reports triangle, vertex and memory counts.
 * Apply turns picks into per-triangle masks, runs Simplify on each real draw pass, and has Write
 * replace that pass's indices and, where no other geometry uses the vertex buffer, compact it.
 * Simplify locks triangles that are unpicked, span different bone influences or border emissive
 * colour changes, and also locks corners welded at the same position, so no cracks open. Every
 * public entry point runs under LiveryEngine.Gate.
 */
using System.Buffers;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using CodeWalker.GameFiles;
using SharpDX;
using Belvonia.Tools.Core.Livery;
using Belvonia.Tools.Core.Strip;
namespace Belvonia.Tools.Core.Reduce
{public static class ReduceEngine{
public const long Oversized=16L*1024*1024;
//Grid step for welding: positions that round to the same cell count as one corner.
const float WeldStep=0.00001f;
const uint ErrorAbsolute=4,Permissive=32,RegularizeLight=64;
/// <summary>
/// Per-vertex lock values for the simplifier; Protected is a separate bit that can be ORed onto
/// Locked.
/// </summary>
const byte Locked=1,Protected=2;
sealed record Channel(int Component,int Size,float Weight);
[DllImport("meshoptimizer",CallingConvention=CallingConvention.Cdecl)]
static extern nuint meshopt_simplifyWithAttributes([Out]uint[] destination,uint[] indices,nuint indexCount,float[] positions,nuint vertexCount,nuint positionsStride,float[] attributes,nuint attributesStride,float[] weights,nuint attributeCount,byte[] vertexLock,nuint targetIndexCount,float targetError,uint options,out float resultError);
public static ReduceStats Measure(byte[] data,string fileName)
{
 // Shares one lock with the other engines, so loading and analysis never overlap a reduction.
 lock(LiveryEngine.Gate)
 {
  var(tris,verts)=Count(LiveryEngine.Analyze(LiveryEngine.Load(data,fileName)));
  (long graphics,long system)=Memory(data);
  return new ReduceStats(System.IO.Path.GetFileName(fileName),data.Length,graphics,system,tris,verts);
 }
}
public static ReduceResult Apply(ReduceInput input)
{
 lock(LiveryEngine.Gate)
 {
  var notes=new List<string>();var files=new List<LiveryFile>();var counts=new List<ReduceStats>();
  var yft=LiveryEngine.Load(input.Yft,input.YftName);
  var analysis=LiveryEngine.Analyze(yft);
  var display=StripEngine.Display(analysis,yft);
  var masks=StripEngine.Masks(display.Select(d=>d.Geom.Indices).ToArray(),input.Picks);
  // With nothing picked there is no work, so this stops before the file is touched.
  if(masks.All(m=>m==null))throw new InvalidOperationException("حدد الأجزاء اللي تبي تخففها أول.");
  //A draw pass that was synthesised is not in the file, and the rest of the reduction shares whatever they render, so any of its parts counts as picked whenever one of them is. Otherwise it would be thinned above everything around it.
  for(int i=0;i<display.Count;i++){int source=display[i].Source;if(source<0)continue;bool[] m=masks[i];if(m==null)continue;bool[] mine=masks[source]??(masks[source]=new bool[m.Length]);for(int v=0;v<m.Length;v++)mine[v]|=m[v];}
  // Vertex buffers that more than one geometry points at; Write leaves these whole and only swaps
  // indices.
  var shared=Shared(yft);
  // Built only if the close-up model has meshes that don't exactly match a display mesh.
  var surfaces=new Lazy<StripEngine.SurfaceIndex>(()=>new StripEngine.SurfaceIndex(display.Select(d=>d.Geom).ToList(),masks));
  int before=0,after=0;
  var kept=new ushort[display.Count][];
  // Only real passes (Source below zero) are simplified; synthesised ones reuse their source's
  // result through passes below. before and after count picked triangles only.
  for(int i=0;i<display.Count;i++){if(display[i].Source>=0)continue;bool[]mask=masks[i];if(mask==null)continue;var slot=display[i].Slot;var geom=display[i].Geom;int picked=mask.Count(m=>m);
   ushort[]done=Simplify(slot,geom,mask,input.Keep,input.Error,input.Even);before+=picked;
   if(done==null){after+=picked;continue;}
   // Example: 400 picked of 1000 triangles, result of 2400 indices removes 200 triangles, so after
   // grows by 200.
   after+=picked-(geom.Indices.Length-done.Length)/3;kept[i]=done;Write(slot,done,shared);}
  var passes=new int[display.Count][];
  // Each display entry gets its final index list: the simplified one if its source changed,
  // otherwise the original.
  for(int i=0;i<display.Count;i++){int source=display[i].Source>=0?display[i].Source:i;passes[i]=(kept[source]??display[source].Geom.Indices).Select(i=>(int)i).ToArray();}
  string modelName=System.IO.Path.GetFileName(input.YftName);
  //Repacking is slow, so the body repacks on its own thread while the close-up model is worked on here.
  byte[] saved=yft.Save();var repack=Task.Run(()=>Repack(saved));
  var visible=Count(analysis);
  if(input.Hi!=null)
  {
   var hiName=System.IO.Path.GetFileName(input.HiName??LiveryEngine.ModelName(input.YftName)+"_hi.yft");
   var hiYft=LiveryEngine.Load(input.Hi,hiName);var hiAnalysis=LiveryEngine.Analyze(hiYft);
   var hiShared=Shared(hiYft);int slots=0;
   // Groups the real display passes by vertex and index count, so only candidates of equal size
   // are compared for exact equality.
   var sourceBy=display.Select((d,g)=>(d,g)).Where(p=>p.d.Source<0).ToLookup(p=>(p.d.Geom.Positions.Length,p.d.Geom.Indices.Length),p=>p.g);
   foreach(var slot in hiAnalysis.Slots.Where(s=>s.Band==hiAnalysis.DisplayBand)){var geom=LiveryEngine.Read(slot);if(geom==null)continue;
    //The simplifier already gave the exact same shape a topology of its own; reusing it keeps the two copies matching. Exact equality is what tells them apart from other meshes that happen to be the same size.
    int same=sourceBy[(geom.Positions.Length,geom.Indices.Length)].FirstOrDefault(g=>Same(display[g].Geom,geom),-1);
    // A matched mesh that was left unchanged is skipped outright rather than classified and
    // simplified on its own.
    if(same>=0){if(kept[same]!=null){Write(slot,kept[same],hiShared);slots++;}continue;}
    bool[]mask=surfaces.Value.Classify(geom);if(mask==null)continue;
    ushort[]done=Simplify(slot,geom,mask,input.Keep,input.Error,input.Even);if(done==null)continue;
    Write(slot,done,hiShared);slots++;}
   if(slots==0)notes.Add(hiName+": nothing matched the picked parts, saved unchanged.");
   var hi=Repack(hiYft.Save());files.Add(new LiveryFile(hiName,hi));counts.Add(Stats(hiName,hi,Count(hiAnalysis)));
  }
  else if(!input.YftName.EndsWith("_hi.yft",StringComparison.OrdinalIgnoreCase))notes.Add("No "+LiveryEngine.ModelName(input.YftName)+"_hi.yft added: up close the game still shows the full detail.");
  // Waits for the background repack; the body is placed first in both files and counts.
  var body=repack.Result;
  files.Insert(0,new LiveryFile(modelName,body));
  counts.Insert(0,Stats(modelName,body,visible));
  return new ReduceResult(files,counts,before,after,passes,notes);
 }
}
/// <summary>
/// Returns the new 16-bit index list, or null when the geometry can't be read, fewer than 8
/// triangles are picked, or the simplifier removes nothing.
/// </summary>
static ushort[] Simplify(LiveryEngine.Slot slot,LiveryEngine.GeomData geom,bool[] mask,float keep,float error,bool even){
 var vd=LiveryEngine.VertexDataOf(slot.Geometry);if(vd?.Info==null)return null;
 int count=geom.Positions.Length,tris=geom.Indices.Length/3,picked=mask.Count(m=>m);if(picked<8)return null;
 var pos=new float[count*3];for(int v=0;v<count;v++){pos[v*3]=geom.Positions[v].X;pos[v*3+1]=geom.Positions[v].Y;pos[v*3+2]=geom.Positions[v].Z;}
 var info=vd.Info;var channels=new List<Channel>();
 // Normals go in as 3 floats at weight 0.5; channels 6–13 as 2 floats at weight 1; channels 4 and
 // 5 as 4 floats at ColourWeight.
 if(LiveryEngine.Has(info,VertexSemantics.Normal)&&Readable(info,3))channels.Add(new Channel(3,3,NormalWeight));
 for(int c=6;c<=13;c++)if(LiveryEngine.Has(info,(VertexSemantics)c)&&Readable(info,c))channels.Add(new Channel(c,2,UvWeight));
 foreach(int c in new[]{4,5})if(LiveryEngine.Has(info,(VertexSemantics)c)&&Readable(info,c))channels.Add(new Channel(c,4,ColourWeight));
 // A channel equal on every vertex can't steer the simplifier, so it is dropped before the stride
 // is fixed.
 channels.RemoveAll(c=>!Varies(vd,count,c.Component));
 int stride=channels.Sum(c=>c.Size);var attributes=new float[count*stride];
 var weights=channels.SelectMany(c=>Enumerable.Repeat(c.Weight,c.Size)).ToArray();
 for(int v=0;v<count;v++){int q=v*stride;foreach(var c in channels){var x=Get(vd,v,c.Component);if(c.Component==3){var n=new Vector3(x.X,x.Y,x.Z);if(n.LengthSquared()>1e-8f)n.Normalize();x=new Vector4(n,0);}for(int i=0;i<c.Size;i++)attributes[q+i]=x[i];q+=c.Size;}}
 var locks=new byte[count];
 var influence=LiveryEngine.VertexBones(slot,vd);
 bool emissive=slot.Geometry.Shader!=null&&LiveryEngine.ShaderName(slot.Geometry.Shader).Contains("emissive",StringComparison.OrdinalIgnoreCase);
 bool colour=LiveryEngine.Has(info,VertexSemantics.Colour0);
 for(int t=0;t<tris;t++){int a=geom.Indices[t*3],m=geom.Indices[t*3+1],c=geom.Indices[t*3+2];
  // A triangle is pinned when it isn't picked or its three corners differ in bone influence,
  // keeping skinning borders fixed.
  bool wrap=!mask[t]||influence[a]!=influence[m]||influence[m]!=influence[c];
  // On emissive shaders with vertex colour, a change in colour across a triangle marks a lit edge,
  // which is pinned too.
  if(!wrap&&emissive&&colour){var r=vd.GetColour(a,4);wrap=!r.Equals(vd.GetColour(m,4))||!r.Equals(vd.GetColour(c,4));}
  if(wrap)locks[a]=locks[m]=locks[c]=Locked;}
 var weld=new Dictionary<(int x,int y,int z),int>();var first=new int[count];var influenced=new List<int>();var disputed=new List<bool>();
 // Positions are snapped to a 0.00001 grid; vertices landing in the same cell count as one welded
 // corner.
 for(int v=0;v<count;v++){var p=geom.Positions[v];var cell=((int)MathF.Round(p.X/WeldStep),(int)MathF.Round(p.Y/WeldStep),(int)MathF.Round(p.Z/WeldStep));
  if(!weld.TryGetValue(cell,out int w)){weld[cell]=w=influenced.Count;influenced.Add(influence[v]);disputed.Add(false);}
  first[v]=w;if(locks[v]!=0||influenced[w]!=influence[v])disputed[w]=true;}
 // If any copy of a welded corner is pinned or has a different influence, all copies are pinned,
 // so split vertices can't drift apart.
 for(int v=0;v<count;v++)if(disputed[first[v]])locks[v]=Locked;
 var same=new int[influenced.Count];Array.Fill(same,-1);var seam=new bool[influenced.Count];float creaseCos=MathF.Cos(CreaseAngle*MathF.PI/180);
 // Each copy is compared only with the first vertex seen in its cell; one mismatch marks the
 // corner as a seam.
 for(int v=0;v<count;v++){int w=first[v];if(same[w]<0){same[w]=v;continue;}if(seam[w])continue;
  int a=same[w]*stride,b=v*stride;
  foreach(var c in channels){
   // Example: with a 20° crease angle creaseCos is about 0.94, so normals more than 20° apart make
   // a seam.
   if(c.Component==3){if(attributes[a]*attributes[b]+attributes[a+1]*attributes[b+1]+attributes[a+2]*attributes[b+2]<creaseCos)seam[w]=true;}
   else{float gap=Colourish(c.Component)?ColourGap:UvGap;for(int i=0;i<c.Size;i++)if(MathF.Abs(attributes[a+i]-attributes[b+i])>gap)seam[w]=true;}
   a+=c.Size;b+=c.Size;}}
 for(int v=0;v<count;v++)if(seam[first[v]])locks[v]|=Protected;
 var indices=geom.Indices.Select(i=>(uint)i).ToArray();
 // Target keeps all unpicked triangles plus the kept share of picked ones. Example: 1000
 // triangles, 400 picked, keep 0.5: 600+200 = 800 triangles, 2400 indices. keep is clamped to
 // 0.02–1.
 int target=(tris-picked+(int)MathF.Round(picked*Math.Clamp(keep,0.02f,1)))*3;
 var destination=new uint[indices.Length];
 uint flags=ErrorAbsolute|Permissive|(even?RegularizeLight:0);
 // Positions are 12 bytes per vertex; attributes are stride floats, so stride×4 bytes.
 nuint kept=meshopt_simplifyWithAttributes(destination,indices,(nuint)indices.Length,pos,(nuint)count,(nuint)12,attributes,(nuint)(stride*4),weights,(nuint)stride,locks,(nuint)target,error,flags,out _);
 if((int)kept<=0||(int)kept>=indices.Length)return null;
 var output=new ushort[(int)kept];for(int i=0;i<(int)kept;i++)output[i]=(ushort)destination[i];
 return output;
}
const float ColourWeight=0.1f,UvWeight=1,NormalWeight=.5f;
const float CreaseAngle=20f,UvGap=0.001f,ColourGap=0.02f;
static bool Readable(VertexDeclaration info,int component)=>info.GetComponentType(component) is VertexComponentType.Half2 or VertexComponentType.Half4 or VertexComponentType.Float2 or VertexComponentType.Float3 or VertexComponentType.Float4 or VertexComponentType.UByte4 or VertexComponentType.Colour or VertexComponentType.RGBA8SNorm;
static Vector4 Get(VertexData vd,int v,int c)
{
 switch(vd.Info.GetComponentType(c))
 {
  case VertexComponentType.Float2:{var u=vd.GetVector2(v,c);return new Vector4(u.X,u.Y,0,0);}
  case VertexComponentType.Float3:return new Vector4(vd.GetVector3(v,c),0);
  case VertexComponentType.Float4:return vd.GetVector4(v,c);
  case VertexComponentType.Half2:{var u=vd.GetHalf2(v,c);return new Vector4((float)u.X,(float)u.Y,0,0);}
  case VertexComponentType.Half4:{var u=vd.GetHalf4(v,c);return new Vector4((float)u.X,(float)u.Y,(float)u.Z,(float)u.W);}
  case VertexComponentType.RGBA8SNorm:return vd.GetRGBA8SNorm(v,c);
  // One-byte channels: for 4 and 5 each byte maps to 0–1, for others to −1–1 (0→−1, 255→1).
  default:{var u=vd.GetColour(v,c);return Colourish(c)?new Vector4(u.R/255f,u.G/255f,u.B/255f,u.A/255f):new Vector4(u.R/127.5f-1,u.G/127.5f-1,u.B/127.5f-1,u.A/127.5f-1);}
 }
}
/// <summary>
/// Compares every vertex against vertex 0 and stops at the first difference.
/// </summary>
static bool Varies(VertexData vd,int count,int c)
{var first=Get(vd,0,c);for(int v=1;v<count;v++)if(Get(vd,v,c)!=first)return true;return false;}
static bool Colourish(int c)=>c is>=4 and<=5;
//A vertex buffer other geometry shares with this one is left whole, so the other mesh is never disturbed; only the indices change.
static void Write(LiveryEngine.Slot slot,ushort[] indices,HashSet<VertexData> shared)
{
 // written stays the input list when the buffer is shared; otherwise it is rewritten to the
 // compacted buffer.
 var geom=slot.Geometry;var vd=LiveryEngine.VertexDataOf(geom);var written=indices;
 if(!shared.Contains(vd))
 {
  int[] remap=new int[vd.VertexCount];Array.Fill(remap,-1);var kept=new List<int>();
  written=new ushort[indices.Length];
  // Vertices are renumbered in first-use order. Example: indices 5,2,5,7 keep vertices 5,2,7 and
  // become 0,1,0,2.
  for(int i=0;i<indices.Length;i++){int v=indices[i];if(remap[v]<0){remap[v]=kept.Count;kept.Add(v);}written[i]=(ushort)remap[v];}
  int size=vd.VertexStride;var data=new byte[kept.Count*size];
  for(int i=0;i<kept.Count;i++)Buffer.BlockCopy(vd.VertexBytes,kept[i]*size,data,i*size,size);
  vd.VertexBytes=data;vd.VertexCount=kept.Count;
  // Data2 is repointed only when it was its own object, so a buffer that aliased Data1 keeps
  // aliasing it.
  var vb=geom.VertexBuffer;if(vb!=null){vb.VertexCount=(uint)kept.Count;if(vb.Data2!=null&&vb.Data2!=vb.Data1)vb.Data2=vd;vb.Data1=vd;}
  geom.VertexData=vd;geom.VerticesCount=(ushort)kept.Count;
 }
 var ib=geom.IndexBuffer;ib.Indices=written;ib.IndicesCount=(uint)written.Length;
 geom.IndicesCount=(uint)written.Length;geom.TrianglesCount=(uint)(written.Length/3);
}
//Used to match the close-up model's meshes against the display ones: exact equality on indices and positions.
static bool Same(LiveryEngine.GeomData a,LiveryEngine.GeomData b)=>a.Indices.AsSpan().SequenceEqual(b.Indices)&&a.Positions.AsSpan().SequenceEqual(b.Positions);
static HashSet<VertexData> Shared(YftFile yft)
{
 // Reference equality, so distinct buffers with equal contents are never treated as shared.
 var seen=new HashSet<VertexData>(ReferenceEqualityComparer.Instance);var shared=new HashSet<VertexData>(ReferenceEqualityComparer.Instance);
 var geoms=new HashSet<DrawableGeometry>(ReferenceEqualityComparer.Instance);
 //A geometry may be inside more than one drawable, so dedupe on the geometry itself.
 void Visit(FragDrawable drawable){
  var group=drawable?.DrawableModels;if(group==null)return;
  // All four detail levels are scanned, so sharing across levels is caught.
  foreach(var level in new[]{group.High,group.Med,group.Low,group.VLow})
   foreach(var model in level??Array.Empty<DrawableModel>())
    foreach(var geometry in model?.Geometries??Array.Empty<DrawableGeometry>()){if(geometry==null||!geoms.Add(geometry))continue;var v=LiveryEngine.VertexDataOf(geometry);if(v!=null&&!seen.Add(v))shared.Add(v);}
 }
 var fragment=yft.Fragment;
 Visit(fragment.Drawable);
 foreach(var drawable in fragment.DrawableArray?.data_items??Array.Empty<FragDrawable>())Visit(drawable);
 // Physics children carry their own drawables, which may reuse buffers from the main ones.
 foreach(var child in fragment.PhysicsLODGroup?.PhysicsLOD1?.Children?.data_items??Array.Empty<FragPhysTypeChild>()){Visit(child?.Drawable1);Visit(child?.Drawable2);}
 return shared;
}
static ReduceStats Stats(string name,byte[] bytes,(int[],int[]) counts)
{var(t,v)=counts;(long graphics,long system)=Memory(bytes);return new ReduceStats(name,bytes.Length,graphics,system,t,v);}
static(int[] triangles,int[] vertices)Count(LiveryEngine.Analysis analysis)
{
 // One slot per band, so slot.Band must fall in 0–3.
 var tris=new int[4];var verts=new int[4];
 foreach(var slot in analysis.Slots){tris[slot.Band]+=slot.Geometry.IndexBuffer?.Indices?.Length/3??0;verts[slot.Band]+=LiveryEngine.VertexDataOf(slot.Geometry)?.VertexCount??0;}
 return(tris,verts);
}
/// <summary>
/// The first 16 bytes are a header copied as is; the rest is inflated and deflated again at the
/// smallest size. Files under 16 bytes come back unchanged.
/// </summary>
static byte[] Repack(byte[] data){if(data.Length<16)return data;
 using var inflated=new MemoryStream();
 using(var deflate=new DeflateStream(new MemoryStream(data,16,data.Length-16),CompressionMode.Decompress))deflate.CopyTo(inflated);
 //Deflate kept only when it actually wins.
 var packed=new MemoryStream();
 try{
  packed.Write(data,0,16);
  using(var deflate=new DeflateStream(packed,CompressionLevel.SmallestSize,leaveOpen:true))inflated.WriteTo(deflate);
  // The recompressed copy is kept only if smaller than the input; otherwise the input bytes are
  // returned.
  return packed.Length<data.Length?packed.ToArray():data;}
 finally {packed?.Dispose();}}
static(long graphics,long system)Memory(byte[] data)
{
 if(data.Length<16)return(0,0);
 // Page flags are read from the header words at offsets 8 and 12; files under 16 bytes report
 // zero.
 var system=new RpfResourcePageFlags(BitConverter.ToUInt32(data,8));
 var graphics=new RpfResourcePageFlags(BitConverter.ToUInt32(data,12));
 return(graphics.Size,system.Size);
}
}}
