using System.Diagnostics.CodeAnalysis;
using Almetec.Core.Enums;

namespace Almetec.Core.Services.Timeline;

/// <summary>
/// Identifies the product and the open document so that the timeline history is kept per document.
/// RepositoryUuid names the document's timeline repository; it is empty when none is attached.
/// </summary>
public sealed record TimelineDocumentIdentity
{
    [SetsRequiredMembers]
    public TimelineDocumentIdentity(Platform product, string repositoryUuid, string documentTitle)
    {
        ProductId = product.ToString();
        RepositoryUuid = repositoryUuid;
        DocumentTitle = documentTitle;
    }

    public required string ProductId { get; init; }
    public required string RepositoryUuid { get; init; }
    public required string DocumentTitle { get; init; }
}
