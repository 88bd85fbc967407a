namespace ClashClient.Plugins;

/// <summary>
/// Immutable descriptor returned by a plugin.
/// </summary>
public sealed class PluginMetadata
{
    /// <summary>
    /// Id, Name and Version must be set at construction; the other members fall back to empty
    /// values or "1.0.0".
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Version { get; init; }
    public string Author { get; init; } = "";
    public string Description { get; init; } = "";
    public IReadOnlyList<PluginCapability> Capabilities { get; init; } = [];
    public string MinHostVersion { get; init; } = "1.0.0";
}

/// <summary>
/// A proxy node: name, type, server, port and its remaining options.
/// </summary>
public sealed record NodeEntry(string Name, string Type, string Server, int Port, IReadOnlyDictionary<string, string> Options);
