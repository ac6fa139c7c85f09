/*
 * Holds a cache entry: a string key paired with any value.
 */
namespace Belvonia.Tools.Server;

public sealed record ReduceCache(string Key, object Value);
