/*
 * Immutable records for a diff between two commit UUIDs; the result echoes its request beside the
 * fidelity and the entries.
 */
using System.Collections.Generic;

namespace Almetec.Core.Services.Timeline;

public sealed record TimelineDiffRequest(
    string FromCommitUuid,
    string ToCommitUuid
);

/// <summary>
/// Either summary may be null.
/// </summary>
public sealed record TimelineDiffEntry(
    TimelineDiffKind Kind,
    string IdentityId,
    string Label,
    string? BeforeSummary,
    string? AfterSummary
);

public sealed record TimelineDiffResult(
    TimelineDiffRequest Request,
    TimelineAdapterFidelity Fidelity,
    IReadOnlyList<TimelineDiffEntry> Entries
);
