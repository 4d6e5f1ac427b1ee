/*
 * Host platform and release pairs, with JSON handled by PlatformVersionConverter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Almetec.Core.Enums;

[JsonConverter(typeof(PlatformVersionConverter))]
public enum PlatformVersion
{
    Rhino8,
    Revit2025,
    Revit2026,
    Revit2027
}
