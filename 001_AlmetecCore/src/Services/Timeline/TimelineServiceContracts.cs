namespace Almetec.Core.Services.Timeline;

using System.Collections.Generic;
using Almetec.Core.Timeline;

/// <summary>
/// Summarizes the result of an explicit project cleanup operation.
/// </summary>
public sealed record TimelineProjectClearResult(
    TimelineDocumentIdentity Document,
    TimelineRepositoryClearReport Report,
    TimelineProjectMaintenanceStatus StatusAfterClear);

/// <summary>
/// Stable input payload for an export operation.
/// </summary>
public sealed record TimelineExportRequest(string BundlePath);

/// <summary>
/// Stable result payload for an export operation.
/// </summary>
public sealed record TimelineExportResult(TimelineDocumentIdentity Document, string BundlePath);

/// <summary>
/// Stable input payload for an import operation.
/// </summary>
public sealed record TimelineImportRequest(string BundlePath);

/// <summary>
/// Stable result payload for an import operation.
/// </summary>
public sealed record TimelineImportResult(
    TimelineDocumentIdentity Document,
    string BundlePath,
    string? PreviousRepositoryUuid);

/// <summary>
/// Result of listing available branches.
/// </summary>
public sealed record TimelineListBranchesResult(IReadOnlyList<TimelineBranch> Branches);

/// <summary>
/// Request to create a new branch from a commit.
/// </summary>
public sealed record TimelineCreateBranchRequest(string BranchName, string? FromCommitUuid = null);

/// <summary>
/// Result of creating a new branch.
/// </summary>
public sealed record TimelineCreateBranchResult(TimelineBranch Branch);

/// <summary>
/// Request to checkout (switch to) a branch and optionally move to a target commit.
/// </summary>
public sealed record TimelineCheckoutRequest(string BranchUuid, string? TargetHeadUuid = null);
