/*
 * Immutable display row for a background task, copied field by field from a
 * BackgroundTaskSnapshot. StatusName exposes the enum name for binding. CanCancel is true only
 * while the task is Running or CancellationRequested, so cancel stays available after a request.
 * FromSnapshots maps a list in order and returns an empty array for null input.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Almetec.Core.Enums;
using Almetec.Core.Services.Execution;

namespace Almetec.Core.ViewModels;

public sealed record BackgroundTaskDisplayItem
{
    public Guid TaskId { get; init; }
    public string Label { get; init; } = string.Empty;
    public BackgroundTaskStatus Status { get; init; }
    public string StatusName => Status.ToString();
    public DateTimeOffset StartedAtUtc { get; init; }
    public DateTimeOffset? CompletedAtUtc { get; init; }
    public string? LastProgressText { get; init; }
    public bool CanCancel => Status is BackgroundTaskStatus.Running or BackgroundTaskStatus.CancellationRequested;

    public static BackgroundTaskDisplayItem FromSnapshot(BackgroundTaskSnapshot snapshot) => new()
    {
        TaskId = snapshot.TaskId,
        Label = snapshot.Label,
        Status = snapshot.Status,
        StartedAtUtc = snapshot.StartedAtUtc,
        CompletedAtUtc = snapshot.CompletedAtUtc,
        LastProgressText = snapshot.LastProgressText,
    };

    public static IReadOnlyList<BackgroundTaskDisplayItem> FromSnapshots(IReadOnlyList<BackgroundTaskSnapshot>? snapshots)
        => snapshots is null
            ? Array.Empty<BackgroundTaskDisplayItem>()
            : [.. snapshots.Select(FromSnapshot)];
}
