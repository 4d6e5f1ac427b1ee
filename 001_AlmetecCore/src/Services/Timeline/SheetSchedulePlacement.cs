using System;

namespace Almetec.Core.Services.Timeline;

/// <summary>
/// A single schedule placed onto a sheet.
///
/// <see cref="ScheduleRef"/> is the <c>elementId</c> of a <c>schedules[]</c>
/// entry in the same envelope — chrome renders that schedule's <c>flatRows</c>
/// as a grid positioned per <see cref="Point"/>/<see cref="Rotation"/>.
/// </summary>
public sealed record SheetSchedulePlacement
{
    /// <summary>Identity of the schedule placed on the sheet.</summary>
    public string ScheduleRef { get; init; }

    /// <summary>Sheet-local (x, y) in feet from the sheet's bottom-left.</summary>
    public RevitTimelinePoint Point { get; init; }

    /// <summary>Rotation about the sheet z-axis, in degrees.</summary>
    public string Rotation { get; init; }

    /// <summary>Index of the T1 planning segment this placement belongs to.</summary>
    public int SegmentIndex { get; init; }

    /// <summary>
    /// Free-form extension parameters. Lightweight JSON-safe value domain
    /// (<see cref="ParameterValue"/>); intentionally not
    /// <c>Almetec</c> <c>TypedParametersBag</c> or contract <c>XResolvedValue</c>.
    /// </summary>
    public ParameterBag Parameters { get; init; }

    /// <summary>
    /// Positional constructor whose parameter names match the property names, so System.Text.Json
    /// can bind each JSON property to its argument by name. SegmentIndex defaults to -1, meaning no
    /// planning segment, and Parameters defaults to null rather than an empty bag.
    /// </summary>
    public SheetSchedulePlacement(
        string ScheduleRef,
        RevitTimelinePoint Point,
        string Rotation,
        int SegmentIndex = -1,
        ParameterBag Parameters = null)
    {
        // Values are stored as given, with no null or range checks; a null ScheduleRef or Point
        // passes through.
        this.ScheduleRef = ScheduleRef;
        this.Point = Point;
        this.Rotation = Rotation;
        this.SegmentIndex = SegmentIndex;
        this.Parameters = Parameters;
    }
}
