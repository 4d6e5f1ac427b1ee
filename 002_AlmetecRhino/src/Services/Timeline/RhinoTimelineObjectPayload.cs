/*
 * Immutable record pairing a schema version with geometry and attribute JSON text and semantic
 * attribute state, serialized under snake_case names.
 */
using System.Text.Json.Serialization;
using Almetec.Core.Services.Timeline;

namespace Almetec.Rhino.Services.Timeline;

/// <summary>
/// Geometry and attributes are strings, so System.Text.Json writes them as escaped JSON text rather
/// than nested objects.
/// </summary>
internal sealed record RhinoTimelineObjectPayload(
    [property: JsonPropertyName("schema_version")] int SchemaVersion,
    [property: JsonPropertyName("geometry_json")] string GeometryJson,
    [property: JsonPropertyName("attributes_json")] string AttributesJson,
    [property: JsonPropertyName("semantic_attributes")] TimelineAttributeState SemanticAttributes);
