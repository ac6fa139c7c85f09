using Belvonia.Tools.Core.Livery;
using Belvonia.Tools.Core.Windows;
using CodeWalker.GameFiles;
using SharpDX;
using Xunit.Abstractions;
namespace Belvonia.Tools.Tests;
public class DbgTests(ITestOutputHelper log)
{
    [Fact]
    public void Dbg()
    {
        var yft = LiveryEngine.Load(ModelTests.LitCar.Value, "testcar.yft");
        var lod = yft.Fragment.PhysicsLODGroup.PhysicsLOD1;
        lod.Children.data_items = [.. lod.Children.data_items, new FragPhysTypeChild { BoneTag = 5 }];
        var comp = (BoundComposite)lod.Bound;
        var old = new BoundGeometry { Type = BoundsType.Geometry, Vertices = [new(-0.1f, -0.1f, -0.1f), new(0.1f, 0.1f, 0.1f), new(0.1f, -0.1f, 0.1f)], Polygons = [new BoundPolygonTriangle { vertIndex1 = 0, vertIndex2 = 1, vertIndex3 = 2 }], Materials = [new BoundMaterial_s()], PolygonMaterialIndices = [0] };
        old.Position = new Vector3(-0.91f, 0.55f, 1.1f);
        comp.Children.data_items = [.. comp.Children.data_items, old];
        if (lod.FragTransforms?.Matrices is { } mats) lod.FragTransforms.Matrices = [.. mats, Matrix.Translation(-0.91f, 0.55f, 1.1f)];
        var bytes = yft.Save();
        var result = WindowsEngine.Apply([("testcar.yft", bytes)], new WindowsEdit(null, null, RebuildCollision: true));
        log.WriteLine(string.Join("\n", result.Notes));
        var back = LiveryEngine.Load(result.Files[0].Data, "testcar.yft");
        var c2 = (BoundComposite)back.Fragment.PhysicsLODGroup.PhysicsLOD1.Bound;
        var g = (BoundGeometry)c2.Children.data_items[^1];
        log.WriteLine($"{g.GetType().Name} verts {g.Vertices.Length} polys {g.Polygons.Length} box {g.BoxMin} {g.BoxMax} center {g.CenterGeom} pos {g.Position} mats {g.Materials.Length} {g.Materials[0].Type.Index} {g.Materials[0].Flags} r {g.SphereRadius} q {g.Quantum} oct {string.Join(",", g.OctantCounts ?? [])}");
        log.WriteLine($"edges {string.Join(";", g.Polygons.Cast<BoundPolygonTriangle>().Select(t => $"{t.edgeIndex1},{t.edgeIndex2},{t.edgeIndex3} a{t.Area}"))}");
        log.WriteLine($"comp box {c2.BoxMin} {c2.BoxMax} bvh {c2.BvhNodes?.Length} items {string.Join(",", c2.BvhItems ?? [])}");
        log.WriteLine($"shrunk {string.Join(" ", g.VerticesShrunk ?? [])}");
        log.WriteLine(System.Text.Json.JsonSerializer.Serialize(WindowsEngine.Inspect(result.Files[0].Data, "testcar.yft").Windows[0]));
    }
}
