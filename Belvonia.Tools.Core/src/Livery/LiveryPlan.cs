namespace Belvonia.Tools.Core.Livery;

/// <summary>
/// الخطة اللي يرسمها المستعمل.
/// </summary>
public sealed class LiveryPlan
{
    /// <summary>فهارس الخامات المختارة.</summary>
    public int[] Materials { get; set; } = System.Array.Empty<int>();

    /// <summary>قيم مفروضة يدوياً حسب الاسم.</summary>
    public System.Collections.Generic.Dictionary<string, int> Overrides { get; set; }
        = new(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>الملصقات المرصوفة يدوياً. لكل خارطة وضع مستقل.</summary>
    public LiveryPlacement[] Views { get; set; } = System.Array.Empty<LiveryPlacement>();
}
