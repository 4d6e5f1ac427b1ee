/*
 * Reasons a compaction ran; the JSON form is set by CompactionReasonConverter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Almetec.Core.Models.Api;

[JsonConverter(typeof(CompactionReasonConverter))]
public enum CompactionReason
{
    Threshold,
    Overflow,
    Manual
}
