using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Belvonia.Tools.Server;

namespace Belvonia.Tools.Tests;

// The clothing tool and the outside programs it runs: Node with the clothes scripts, Blender, and
// the folder window.
public class ClothesTests
{
    /// <summary>
    /// The JsonDocument is never disposed, so the returned RootElement stays usable.
    /// </summary>
    static async Task<JsonElement> Json(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    /// <summary>
    /// CallerFilePath makes the compiler pass this source file's path, so this gives the test
    /// source folder, not the build output folder.
    /// </summary>
    static string Here([System.Runtime.CompilerServices.CallerFilePath] string file = "") => Path.GetDirectoryName(file)!;

    /// <summary>
    /// The upload goes in the single "file" field, unlike the backup form, which uses "files".
    /// </summary>
    static MultipartFormDataContent Upload(byte[] data, string name) =>
        new() { { new ByteArrayContent(data), "file", name } };

    [Fact]
    public async Task ABakedDrawableBecomesABinaryGltfWithItsMesh()
    {
        await using var host = await TestHost.Start(app => { app.MapFit(); app.MapClothesMesh(); });
        // A unit quad of 4 vertices and two triangles; the response carries the baked drawable as
        // base64.
        var baked = await Json(await host.Client.PostAsJsonAsync("/api/fit/bake-ydd", new
        {
            name = "p_head_000",
            positions = new[] { 0f, 0, 0, 1, 0, 0, 0, 1, 0, 1, 1, 0 },
            normals = new[] { 0f, 0, 1, 0, 0, 1, 0, 0, 1, 0, 0, 1 },
            uvs = new[] { 0f, 0, 1, 0, 0, 1, 1, 1 },
            indices = new[] { 0, 1, 2, 2, 1, 3 },
        }));
        var ydd = Convert.FromBase64String(baked.GetProperty("yddBase64").GetString()!);

        var response = await host.Client.PostAsync("/api/clothes/ydd-to-glb", Upload(ydd, "p_head_000.ydd"));
        // The response body is the assertion message, so a failure shows the server's error text.
        Assert.True(response.StatusCode == HttpStatusCode.OK, await response.Content.ReadAsStringAsync());
        var glb = await response.Content.ReadAsByteArrayAsync();
        Assert.Equal("glTF", System.Text.Encoding.ASCII.GetString(glb, 0, 4));
        // A GLB starts with a 12-byte header (magic, version, total length), then the first
        // chunk's length at byte 12 and its type at byte 16; the JSON starts at byte 20 and runs
        // for that length.
        var json = JsonDocument.Parse(glb.AsMemory(20, BitConverter.ToInt32(glb, 12))).RootElement;
        var accessors = json.GetProperty("accessors");
        var primitive = json.GetProperty("meshes")[0].GetProperty("primitives")[0];
        // Both counts must match what was baked: 4 positions and 6 indices.
        Assert.Equal(4, accessors[primitive.GetProperty("attributes").GetProperty("POSITION").GetInt32()].GetProperty("count").GetInt32());
        Assert.Equal(6, accessors[primitive.GetProperty("indices").GetInt32()].GetProperty("count").GetInt32());
    }

    /// <summary>
    /// Both heads must be refused with 400; only the first must be reported as encrypted.
    /// </summary>
    [Theory]
    [InlineData("FXAP0000", true)]
    [InlineData("ABCD0000", false)]
    public async Task AFileThatIsntADrawableIsRefused(string head, bool encrypted)
    {
        await using var host = await TestHost.Start(app => app.MapClothesMesh());
        var response = await host.Client.PostAsync("/api/clothes/ydd-to-glb", Upload(System.Text.Encoding.ASCII.GetBytes(head), "x.ydd"));
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Equal(encrypted, (await Json(response)).GetProperty("encrypted").GetBoolean());
    }

    [Fact]
    public async Task BlenderTurnsABlendIntoAGlb()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var blend = Path.Combine(folder, "cube.blend");
        // Blender runs headless with factory settings and saves its startup scene to the temp
        // folder; the r'' string stops Python from treating backslashes in a Windows path as
        // escapes.
        using (var blender = Process.Start(new ProcessStartInfo("blender",
                   ["--background", "--factory-startup", "--python-expr", $"import bpy; bpy.ops.wm.save_as_mainfile(filepath=r'{blend}')"])
               { RedirectStandardOutput = true, RedirectStandardError = true })!)
        {
            // Standard output is read to the end before waiting, so Blender cannot block on a full
            // output pipe before it exits.
            await blender.StandardOutput.ReadToEndAsync();
            await blender.WaitForExitAsync();
        }
        await using var host = await TestHost.Start(app => app.MapFit());
        var response = await host.Client.PostAsync("/api/fit/blend-to-glb", Upload(File.ReadAllBytes(blend), "cube.blend"));
        Assert.True(response.StatusCode == HttpStatusCode.OK, await response.Content.ReadAsStringAsync());
        // The first four bytes of a GLB spell its magic.
        Assert.Equal("glTF", System.Text.Encoding.ASCII.GetString((await response.Content.ReadAsByteArrayAsync())[..4]));
    }

    [Fact]
    public async Task BackupsLandUnderTheBackupRootAndItsFolderOpens()
    {
        await using var host = await TestHost.Start(app => app.MapWorkspace());
        var root = Path.Combine(host.Folder, "backups");
        var outside = Directory.CreateTempSubdirectory().FullName;
        var form = new MultipartFormDataContent
        {
            { new StringContent("stream/car.yft"), "paths" },
            { new ByteArrayContent([1, 2, 3]), "files", "car.yft" },
            { new StringContent("police"), "folder" },
            // A folder outside the backup root is not used.
            { new StringContent(outside), "into" },
        };
        var into = (await Json(await host.Client.PostAsync("/api/workspace/backup", form))).GetProperty("folder").GetString()!;
        // The "folder" field names a subfolder under the backup root, and the "into" path outside
        // that root is not used.
        Assert.StartsWith(Path.Combine(root, "police"), into);
        // Each "paths" entry gives the relative location of the file sent with it, so car.yft
        // lands in stream/car.yft.
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(into, "stream", "car.yft")));
        // The outside folder must stay empty, not merely unused.
        Assert.Empty(Directory.EnumerateFileSystemEntries(outside));

        // The folder window is the explorer.exe stand-in, which the start puts on the PATH.
        var stub = Path.GetFullPath(Path.Combine(Here(), "..", "..", "stubs", "explorer"));
        if (!(Environment.GetEnvironmentVariable("PATH") ?? "").Contains(stub))
            Environment.SetEnvironmentVariable("PATH", stub + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        // A POST with no body must answer 204 No Content once the folder window has been started.
        Assert.Equal(HttpStatusCode.NoContent, (await host.Client.PostAsync("/api/workspace/backups/open", null)).StatusCode);
    }
}
