using System.Collections.Generic;

namespace Almetec.Core.Services.Timeline;

/// <summary>
/// Declarative slice of an adapter's restore capability: the fidelity,
/// the scope, and a user-facing limitation message.
/// </summary>
public sealed record TimelineAdapterRestoreContract(
	TimelineRestoreFidelity Fidelity,
	TimelineRestoreScope Scope,
	string UserVisibleLimit);

/// <summary>
/// A request to capture a timeline commit, with the branch it targets,
/// the expected head, and the conversation step that caused it.
/// </summary>
public sealed record TimelineCaptureRequest(
	TimelineCaptureReason Reason,
	string? BranchUuid,
	string? ExpectedHeadUuid,
	string Message,
	string Description,
	string? TurnId = null,
	string? StepId = null,
	string? ConversationId = null,
	string? DocumentKey = null);

/// <summary>
/// One captured object keyed by its identity; Payload is stored as given in the stated Format.
/// </summary>
public sealed record TimelineCapturedObject(string IdentityId, string Format, byte[] Payload);

public sealed record TimelineCapturedContainer(string Format, byte[] Data);

/// <summary>
/// Snapshot content split into objects captured fresh and existing ones referenced only by UUID,
/// plus the container holding them.
/// </summary>
public sealed record TimelineCapturePayload(
	IReadOnlyList<TimelineCapturedObject> NewObjects,
	IReadOnlyList<string> ReusedObjectUuids,
	TimelineCapturedContainer Container);

/// <summary>
/// When Forked is true the commit went to a new branch whose UUID is NewBranchUuid; otherwise
/// NewBranchUuid can be null.
/// </summary>
public sealed record TimelineCaptureResult(
	string CommitUuid,
	string BranchUuid,
	TimelineCapturePayload Payload,
	bool Forked,
	string? NewBranchUuid);

/// <summary>
/// Asks the adapter to give every document item a timeline identity; existing ids are kept when
/// PreserveExistingIds is set.
/// </summary>
public sealed record TimelineIdentityRequest(bool PreserveExistingIds);

/// <summary>
/// The document the identities belong to, with the ids newly assigned and the duplicates given
/// a new id.
/// </summary>
public sealed record TimelineIdentityReport(
	TimelineDocumentIdentity Document,
	IReadOnlyList<string> AssignedIdentityIds,
	IReadOnlyList<string> ReassignedDuplicateIdentityIds);
