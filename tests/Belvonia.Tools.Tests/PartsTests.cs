/*
 * Checks how PartsEngine.ShaderXml turns a Z3dMaterial into shader XML. A listed shader name gives
 * its .sps file, with the material's textures and vectors filled in. An unlisted name falls back
 * to vehicle_mesh and adds one note to the list the caller passes in.
 */
using Belvonia.Tools.Core.Parts;
using Xunit;

namespace Belvonia.Tools.Tests;

public class PartsTests
{
    // A part's material becomes a whole game shader: its texture and vector settings go in,
    // every other parameter keeps the shader's default.
    [Fact]
    public void KnownShaderTakesTheMaterialsTexturesAndVectors()
    {
        var notes = new List<string>();
        var material = new Z3dMaterial("lamp", "vehicle_lightsemissive",
            new Dictionary<string, string> { ["DiffuseSampler"] = "lamp_d" }, new Dictionary<string, float[]> { ["emissiveMultiplier"] = [4] });
        var shader = PartsEngine.ShaderXml(material, notes);
        var parameters = shader.Element("Parameters")!.Elements("Item").ToDictionary(p => p.Attribute("name")!.Value);
        Assert.Equal("vehicle_lightsemissive.sps", shader.Element("FileName")!.Value);
        Assert.Equal("lamp_d", parameters["DiffuseSampler"].Element("Name")!.Value);
        // The material names no SpecSampler, so that item keeps the shader's default and carries
        // no Name element.
        Assert.Null(parameters["SpecSampler"].Element("Name"));
        // The material gives emissiveMultiplier one float, so x takes it and y stays at 0.
        Assert.Equal(("4", "0"), (parameters["emissiveMultiplier"].Attribute("x")!.Value, parameters["emissiveMultiplier"].Attribute("y")!.Value));
        Assert.Empty(notes);
        Assert.Contains("vehicle_badges", PartsEngine.KnownShaders);
    }

    [Fact]
    public void UnknownShaderFallsBackToVehicleMeshWithANote()
    {
        var notes = new List<string>();
        var shader = PartsEngine.ShaderXml(new Z3dMaterial("glow", "my_shader", new Dictionary<string, string>(), new Dictionary<string, float[]>()), notes);
        Assert.Equal("vehicle_mesh", shader.Element("Name")!.Value);
        // Assert.Single proves exactly one note was added and hands it back for the name check.
        Assert.Contains("my_shader", Assert.Single(notes));
    }
}
