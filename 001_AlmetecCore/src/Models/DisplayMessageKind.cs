/*
 * Kinds of entry in a displayed message list; JSON is handled by DisplayMessageKindConverter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Almetec.Core.Constants;

namespace Almetec.Core.Models;

[JsonConverter(typeof(DisplayMessageKindConverter))]
public enum DisplayMessageKind
{
    Message,
    CompactionMarker,
    BackgroundTaskMarker
}
