/*
 * Immutable record of a serialized payload. Record equality compares the Payload array by
 * reference, not by its bytes.
 */
namespace Almetec.Core.Services.Timeline;

public sealed record TimelineBlueprint(
    string IdentityId,
    string DomainId,
    string Format,
    byte[] Payload,
    TimelineRestoreFidelity Fidelity,
    string? ParentIdentityId = null);
