/*
 * Holds the opened Timeline store together with the document's identity, plus small helpers for
 * converting Rhino view and document state into Timeline values.
 */
using System;
using Rhino.DocObjects;
using Almetec.Core.Enums;
using Almetec.Core.Services.Timeline;
using Almetec.Core.Timeline;

namespace Almetec.Rhino.Services.Timeline;

/// <summary>
/// Owns Almetec-side Timeline persistence for one Rhino document.
/// </summary>
internal sealed class RhinoTimelineDocumentStore : IDisposable
{
    /// <summary>
    /// Both arguments are required; a null argument throws immediately.
    /// </summary>
    public RhinoTimelineDocumentStore(TimelineStore store, TimelineDocumentIdentity document)
    {
        Store = store ?? throw new ArgumentNullException(nameof(store));
        Document = document ?? throw new ArgumentNullException(nameof(document));
    }

    public TimelineStore Store { get; }

    public TimelineDocumentIdentity Document { get; }

    /// <summary>
    /// Disposing this object closes the underlying TimelineStore, so the store must not be used
    /// afterwards.
    /// </summary>
    public void Dispose()
    {
        Store.Dispose();
    }
}

internal static class RhinoTimelineHelpers
{
    public static RhinoTimelineViewProjection GetViewProjection(ViewportInfo viewport)
    {
        // The two-point test must come before the general perspective test so that it takes
        // precedence.
        if (viewport.IsTwoPointPerspectiveProjection)
        {
            return RhinoTimelineViewProjection.TwoPointPerspective;
        }

        if (viewport.IsPerspectiveProjection)
        {
            return RhinoTimelineViewProjection.Perspective;
        }

        return RhinoTimelineViewProjection.Parallel;
    }

    /// <summary>
    /// Unlisted reasons default to Commit.
    /// </summary>
    public static TimelineTier ToTimelineTier(TimelineCaptureReason reason) =>
        reason switch
        {
            TimelineCaptureReason.StepCheckpoint => TimelineTier.Checkpoint,
            TimelineCaptureReason.BeforeRestore => TimelineTier.Checkpoint,
            _ => TimelineTier.Commit,
        };

    /// <summary>
    /// Whitespace-only strings count as absent, just like null or empty strings.
    /// </summary>
    public static string? NormalizeOptional(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;

    /// <summary>
    /// "D" format gives the hyphenated 36-character GUID form.
    /// </summary>
    public static string NewIdentityId() => Guid.NewGuid().ToString("D");

    public static string GetDocumentName(global::Rhino.RhinoDoc doc)
    {
        // Example: with no Name and a Path ending in "part.3dm", the result is "part".
        if (!string.IsNullOrWhiteSpace(doc.Name))
        {
            return doc.Name!;
        }

        if (!string.IsNullOrWhiteSpace(doc.Path))
        {
            return System.IO.Path.GetFileNameWithoutExtension(doc.Path!);
        }

        return "Untitled Rhino Document";
    }
}
