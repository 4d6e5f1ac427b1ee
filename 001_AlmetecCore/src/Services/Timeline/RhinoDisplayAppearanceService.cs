/*
 * Immutable records describe Rhino display-mode and environment blueprints for the timeline, each
 * with a schema version, identity id, name, restore fidelity and optional limitation note.
 */
using System;
using System.Collections.Generic;

namespace Almetec.Core.Services.Timeline;

public sealed record RhinoDisplayBlueprintPayload(int SchemaVersion, string IdentityId, string Name, string IniContent,
    bool InMenu, TimelineRestoreFidelity Fidelity, string? Limitation = null)
{
    public const int CurrentSchemaVersion = 1;
    /// <summary>
    /// The version=1 suffix matches CurrentSchemaVersion, so changing one without the other puts
    /// the media type and schema out of step.
    /// </summary>
    public const string Format = "application/vnd.almetec.timeline.rhino-display+json;version=1";
}

public sealed record RhinoEnvironmentBlueprintPayload(int SchemaVersion, string IdentityId, RhinoEnvironmentKind Kind,
    string Name, RhinoEnvironmentDefinition Definition, TimelineRestoreFidelity Fidelity,
    string? Limitation = null)
{
    public const int CurrentSchemaVersion = 1;
    public const string Format = "application/vnd.almetec.timeline.rhino-environment+json;version=1";
}

/// <summary>
/// Both parts default to null, so a definition can hold only an environment, only render settings,
/// or neither.
/// </summary>
public sealed record RhinoEnvironmentDefinition(
    RhinoRenderEnvironmentDefinition? Environment = null,
    RhinoRenderSettingsDefinition? RenderSettings = null);

public sealed record RhinoRenderEnvironmentDefinition(
    string Xml,
    string? TypeName,
    string? TypeId,
    bool Hidden,
    bool IsLocked);

public sealed record RhinoRenderSettingsDefinition(
    RhinoGroundPlaneState GroundPlane,
    RhinoSkylightState Skylight,
    RhinoBackgroundState Background,
    RhinoTimelineColor AmbientLight,
    IReadOnlyList<RhinoEnvironmentSlot> EnvironmentSlots);
