/*
 * The two host platforms, read and written as JSON by PlatformConverter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Almetec.Core.Enums;

[JsonConverter(typeof(PlatformConverter))]
public enum Platform
{
    Rhino,
    Revit
}
