/*
 * Immutable positional records that group a notice, a selected commit id, a maintenance object, a
 * flag and lists of branches, commits and before/after changes into one payload.
 */
using System.Collections.Generic;

namespace Almetec.Core.Services.Timeline;

public sealed record TimelineWebPayload(
    string Notice,
    string SelectedCommitId,
    TimelineWebMaintenance Maintenance,
    IReadOnlyList<TimelineWebBranch> Branches,
    bool TurnActive,
    IReadOnlyList<TimelineWebCommit> Commits,
    IReadOnlyList<TimelineWebChange> Changes);

public sealed record TimelineWebBranch(
    string Uuid,
    string Name,
    string HeadCommitId,
    bool IsCurrent);

/// <summary>
/// As a positional record, two commits compare equal only when all eleven values match, including
/// the three separate change counts.
/// </summary>
public sealed record TimelineWebCommit(
    string Id,
    string Time,
    string Summary,
    int Added,
    int Modified,
    int Deleted,
    bool Baseline,
    bool Manual,
    string Author,
    string Parent,
    int Lane);

public sealed record TimelineWebChange(string Kind, string Item, string Field, string Before, string After);
