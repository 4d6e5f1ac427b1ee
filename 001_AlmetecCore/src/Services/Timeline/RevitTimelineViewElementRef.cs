/*
 * Refers to an element by IdentityId; Name is optional and defaults to null.
 */
namespace Almetec.Core.Services.Timeline
{
    public sealed record RevitTimelineViewElementRef(string IdentityId, string? Name = null);
}
