/*
 * Immutable records for restoring to a commit UUID and reporting the restored path, identity ids
 * and fidelity.
 */
using System.Collections.Generic;

namespace Almetec.Core.Services.Timeline;

public sealed record TimelineRestoreRequest(
    string CommitUuid,
    bool CaptureCurrentStateFirst
);

/// <summary>
/// ChangesAfterRestoreCommit is null when the caller omits it.
/// </summary>
public sealed record TimelineRestoreResult(
    string CommitUuid,
    TimelineRestoreFidelity Fidelity,
    string RestoredReferencePath,
    IReadOnlyList<string> RestoredIdentityIds,
    TimelineCapturedContainer? ChangesAfterRestoreCommit = null
);
