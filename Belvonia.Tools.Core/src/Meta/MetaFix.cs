namespace Belvonia.Tools.Core.Meta;

/// <summary>A labelled fix: the operations that repair one problem.</summary>
public sealed record MetaFix(string Label, MetaOp[] Ops);
