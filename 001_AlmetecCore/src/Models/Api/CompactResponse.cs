/*
 * Models the JSON a compaction step exchanges: context token usage, the reason for compaction, and
 * the resulting messages, kept as raw JSON elements. CompactionReasonConverter maps the reason
 * enum to and from lowercase strings. The data classes name their fields with snake_case
 * attributes and leave message bodies unparsed, so they can be passed on as they arrive.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Almetec.Core.Constants;
using Almetec.Core.Enums;

namespace Almetec.Core.Models.Api;

public class CompactionReasonConverter : JsonConverter<CompactionReason>
{
    /// <summary>
    /// Matching ignores case, so "OVERFLOW" reads as Overflow. A JSON null or any unrecognised
    /// string falls back to Threshold instead of failing.
    /// </summary>
    public override CompactionReason Read(ref Utf8JsonReader reader, Type typeToConvert,
        JsonSerializerOptions options)
    {
        return reader.GetString()?.ToLowerInvariant() switch
        {
            "overflow" => CompactionReason.Overflow,
            "manual" => CompactionReason.Manual,
            _ => CompactionReason.Threshold
        };
    }

    /// <summary>
    /// Every value other than Overflow and Manual is written as "threshold", including undefined
    /// enum values, so reading it back yields Threshold.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, CompactionReason value, JsonSerializerOptions options)
    {
        var str = value switch
        {
            CompactionReason.Overflow => "overflow",
            CompactionReason.Manual => "manual",
            _ => "threshold"
        };
        writer.WriteStringValue(str);
    }
}

public class ContextUsage
{
    [JsonPropertyName("context_tokens")] public int ContextTokens { get; set; }
    [JsonPropertyName("context_window")] public int ContextWindow { get; set; }
    [JsonPropertyName("percent")] public double Percent { get; set; }
}

public class CompactionStartedData
{
    [JsonPropertyName("reason")] public CompactionReason Reason { get; set; }
    [JsonPropertyName("context_before")] public ContextUsage? ContextBefore { get; set; }
}

public class ContextCompactedData
{
    [JsonPropertyName("messages")] public List<JsonElement> Messages { get; set; } = [];
    [JsonPropertyName("reason")] public CompactionReason Reason { get; set; }
    [JsonPropertyName("context_before")] public ContextUsage? ContextBefore { get; set; }
}

public class CompactResponse
{
    [JsonPropertyName("compacted")] public bool Compacted { get; set; }
    [JsonPropertyName("messages")] public List<JsonElement> Messages { get; set; } = [];
    [JsonPropertyName("context_before")] public ContextUsage? ContextBefore { get; set; }
}
