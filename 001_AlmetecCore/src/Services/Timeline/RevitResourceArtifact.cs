/*
 * Element references carry a numeric id with optional built-in name, identity and name; parameter
 * filters pair category references with one filter node.
 */
using System.Text.Json.Nodes;

namespace Almetec.Core.Services.Timeline;

public sealed record RevitTimelineElementIdRef(
    long Value,
    string? BuiltInName = null,
    string? IdentityId = null,
    string? Name = null);

public sealed record RevitParameterFilterDefinition(
    IReadOnlyList<RevitTimelineElementIdRef> Categories,
    RevitFilterNode Filter);
