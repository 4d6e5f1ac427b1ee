namespace Almetec.Rhino.Services.Grasshopper;

/// <summary>
/// Opaque document identity safe to pass through host-free orchestration.
/// Concrete Grasshopper <c>GH_Document</c> instances live inside
/// <see cref="IGrasshopperDocumentRuntime"/> implementations.
/// </summary>
internal sealed class GrasshopperDocumentHandle
{
    public GrasshopperDocumentHandle(string id, object? native = null)
    {
        // Id is required because all identity comparisons use it; Native may be null.
        Id = id ?? throw new ArgumentNullException(nameof(id));
        Native = native;
    }

    public string Id { get; }

    public object? Native { get; }
}
