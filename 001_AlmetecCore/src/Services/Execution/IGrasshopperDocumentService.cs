/*
 * Declares document operations to open, save, create, show and hide a document, each returning an
 * operation result. Open takes a force flag and save takes an optional path and an overwrite flag;
 * these default to false or null when omitted.
 */
using Almetec.Core.Models.Grasshopper;

namespace Almetec.Core.Services.Execution;

public interface IGrasshopperDocumentService
{
    Task<GrasshopperDocumentOpResult> OpenAsync(string path, bool force = false, CancellationToken ct = default);
    Task<GrasshopperDocumentOpResult> SaveAsync(string? path = null, bool overwrite = false, CancellationToken ct = default);
    Task<GrasshopperDocumentOpResult> NewAsync(CancellationToken ct = default);
    Task<GrasshopperDocumentOpResult> ShowAsync(CancellationToken ct = default);
    Task<GrasshopperDocumentOpResult> HideAsync(CancellationToken ct = default);
}
