namespace Almetec.Core.Services.Timeline;

/// <summary>
/// Identifies the product and the open document so that the timeline history is kept per document.
/// </summary>
public sealed class TimelineDocumentIdentity
{
    public required string ProductId { get; init; }
    public required string DocumentId { get; init; }
    public required string DocumentTitle { get; init; }
}
