/*
 * Immutable records for one object captured inside a Rhino block definition, with an optional
 * parent identity, and for a nested-reference relink outcome.
 */
using System.Text.Json;
using IOFile = System.IO.File;

namespace Almetec.Core.Services.Timeline;

public sealed record RhinoInstanceDefinitionObjectPayload(
    string IdentityId,
    string GeometryJson,
    string AttributesJson,
    TimelineAttributeState SemanticAttributes,
    string? ParentIdentityId = null)
{
}

public sealed record RhinoInstanceDefinitionReferenceRelinkDecision(
    RhinoInstanceDefinitionReferenceRelinkKind Kind,
    Guid? TargetDefinitionId = null);
