using System;


using Belvonia.Tools.Core.Parts;

namespace Belvonia.Tools.Core.Importing {
    /// <summary>Represents the source model draft of a convert.</summary>
    public sealed class ConvertDraft {
        /// <summary>Gets the source model name.</summary>
        public required string Model { get; init; }

        /// <summary>Gets the source mesh scene.</summary>
        public required Z3dScene Scene { get; init; }

        /// <summary>Gets the source finish names.</summary>
        public required string[] Finish { get; init; }

        /// <summary>Gets the source bone index for each mesh.</summary>
        public required int[] Bone { get; init; }

        /// <summary>Gets the source body marker for each mesh.</summary>
        public required bool[] Body { get; init; }

        /// <summary>Gets the dummy draft.</summary>
        public required ConvertDummy[] Dummies { get; init; }

        /// <summary>Gets the flat model bounding box.</summary>
        public required float[] Bounds { get; init; }

        /// <summary>Gets model-level notes.</summary>
        public required string[] Notes { get; init; }

        /// <summary>Gets the model length.</summary>
        public float Length { get; init; }

        /// <summary>Gets the model width.</summary>
        public float Width { get; init; }

        /// <summary>Gets the model height.</summary>
        public float Height { get; init; }
    }

    /// <summary>Represents UI-ready convert data.</summary>
    public sealed record ConvertOpen(
        Guid Id,
        string Model,
        float Length,
        float Width,
        float Height,
        int Triangles,
        float[] Bounds,
        string[] Notes,
        ConvertMeshInfo[] Meshes,
        ConvertDummy[] Dummies,
        ConvertFinishInfo[] Finishes,
        ConvertTextureInfo[] Textures,
        ConvertMaterialInfo[] Materials);

    /// <summary>Represents a UI-ready material convert row.</summary>
    public sealed record ConvertMaterialInfo(
        int Index,
        string Name,
        string Shader,
        string Finish,
        string Texture,
        int Pieces);
}
