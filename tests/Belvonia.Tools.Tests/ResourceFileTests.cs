/*
 * Checks two clothing routes that return base64 resource data. bake-ydd turns a posted quad into a
 * drawable dictionary, which is read back to check its geometry and texture. pack/build compiles a
 * clothing meta, whose reply is checked only by its first word and length.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Belvonia.Tools.Server;
using CodeWalker.GameFiles;
using Xunit;

namespace Belvonia.Tools.Tests;

// Resource files the clothing tool writes: a baked drawable dictionary and a compiled clothing meta.
public class ResourceFileTests
{
    [Fact]
    public async Task FitBakeYdd_GivesADrawableDictionaryThatOpensWithTheMeshAndItsTexture()
    {
        await using var host = await TestHost.Start(app => app.MapFit());
        // A unit square in the z = 0 plane, with every normal facing +z and two triangles sharing
        // the 0–2 diagonal.
        var quad = new
        {
            name = "p_head_000",
            positions = new[] { 0f, 0, 0, 1, 0, 0, 1, 1, 0, 0, 1, 0 },
            normals = new[] { 0f, 0, 1, 0, 0, 1, 0, 0, 1, 0, 0, 1 },
            uvs = new[] { 0f, 0, 1, 0, 1, 1, 0, 1 },
            indices = new[] { 0, 1, 2, 0, 2, 3 },
        };
        var response = await host.Client.PostAsJsonAsync("/api/fit/bake-ydd", quad);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

        // The reply's yddBase64 is decoded and parsed back into a YddFile.
        var ydd = RpfFile.GetResourceFile<YddFile>(Convert.FromBase64String(body.GetProperty("yddBase64").GetString()!));
        var geometry = ydd.Drawables.Single().DrawableModels.High.Single().Geometries.Single();
        // The vertex count comes from VertexData when present, otherwise from the vertex buffer's
        // Data2.
        Assert.Equal(4, (geometry.VertexData ?? geometry.VertexBuffer.Data2).VertexCount);
        Assert.Equal(new ushort[] { 0, 1, 2, 0, 2, 3 }, geometry.IndexBuffer.Indices);
        // The first parameter with DataType 0 holds the texture, and its name must match the
        // textureStem in the reply.
        var sampler = geometry.Shader.ParametersList.Parameters.First(p => p.DataType == 0);
        Assert.Equal(body.GetProperty("textureStem").GetString(), ((TextureBase)sampler.Data).Name);

        // One vertex and a degenerate triangle are refused with 400 and "Mesh too small".
        var tooSmall = await host.Client.PostAsJsonAsync("/api/fit/bake-ydd", new { name = "x", positions = new[] { 0f, 0, 0 }, indices = new[] { 0, 0, 0 } });
        Assert.Equal(HttpStatusCode.BadRequest, tooSmall.StatusCode);
        Assert.Contains("Mesh too small", await tooSmall.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task FitPack_CompilesTheClothingMetaToAResourceFile()
    {
        await using var host = await TestHost.Start(app => app.MapFit());
        var response = await host.Client.PostAsJsonAsync("/api/fit/pack/build", new { collection = "belvonia", gender = "male", kind = "component", slotIndex = 11, drawableIndex = 0, textureCount = 1 });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var ymt = Convert.FromBase64String(JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("ymtBase64").GetString()!);
        // Only the first word and the presence of data after the first 16 bytes are checked.
        Assert.Equal(0x37435352u, BitConverter.ToUInt32(ymt, 0));
        Assert.True(ymt.Length > 16);
    }
}
