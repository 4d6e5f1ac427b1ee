/*
 * Identifies a Rhino and Grasshopper setup by the two versions, the libraries that contribute
 * component proxies, and a hash. The hash is stored as given rather than computed here, so it
 * matches the other fields only if whoever fills them keeps it so.
 */
namespace Almetec.Core.Models.Grasshopper;

public sealed class GrasshopperEnvironmentSignature
{
    public string RhinoVersion { get; init; } = string.Empty;
    public string GrasshopperVersion { get; init; } = string.Empty;

    /// <summary>
    /// Libraries contributing component proxies.
    /// </summary>
    public List<GrasshopperLibraryDescriptor> Libraries { get; init; } = new();

    /// <summary>
    /// Hash identifying this environment.
    /// </summary>
    public string Hash { get; init; } = string.Empty;
}

/// <summary>
/// Id, name and version of one library in the environment signature.
/// </summary>
public sealed class GrasshopperLibraryDescriptor
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
}
