/*
 * Grasshopper enums for node and object kinds, solve message severity and catalog request origin.
 * Three of them carry their own JSON converters, while GrasshopperCatalogRequestOrigin has none.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Almetec.Core.Models.Grasshopper;

[JsonConverter(typeof(GraphNodeKindConverter))]
public enum GraphNodeKind
{
    Component,
    Slider,
    Panel,
    Toggle,
    Persistent
}

public enum GrasshopperCatalogRequestOrigin
{
    BackgroundPrebuild,
    OnDemandRequest
}

[JsonConverter(typeof(GrasshopperObjectKindConverter))]
public enum GrasshopperObjectKind
{
    Component,
    FloatingParameter,
    Special
}

[JsonConverter(typeof(SolveMessageLevelConverter))]
public enum SolveMessageLevel
{
    Error,
    Warning,
    Remark
}
