/*
 * Holds an instance definition blueprint: identity, name, base point, link source and member
 * objects, with restore fidelity defaulting to Full and an optional limitation note.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Almetec.Core.Services.Timeline;

/// <summary>Public contract for an instance definition blueprint payload.</summary>
public sealed record RhinoInstanceDefinitionBlueprintPayload(
    int SchemaVersion,
    string IdentityId,
    string DomainId,
    string Name,
    string? Description,
    RhinoTimelinePoint BasePoint,
    string Url,
    string UrlTag,
    IReadOnlyList<RhinoInstanceDefinitionObjectPayload> Objects,
    TimelineRestoreFidelity Fidelity = TimelineRestoreFidelity.Full,
    string? Limitation = null)
{
    /// <summary>
    /// The Format media type also says version=1, so keep the two in step.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>Payload media type.</summary>
    public const string Format = "application/vnd.almetec.timeline.rhino-instance-definition+json;version=1";

    /// <summary>
    /// Redeclaring the positional Objects turns a null argument into an empty array, so readers can
    /// enumerate without null checks.
    /// </summary>
    public IReadOnlyList<RhinoInstanceDefinitionObjectPayload> Objects { get; init; } =
        Objects ?? Array.Empty<RhinoInstanceDefinitionObjectPayload>();
}
