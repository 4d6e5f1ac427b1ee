/*
 * Converts DisplayMessageKind to and from lowercase snake_case strings for JSON, and defines the
 * display-history entry that carries it. ToJsString supplies the text when writing, and the
 * converter's Read maps it back, so all three kinds survive a write-then-read round trip. Read
 * lowercases first and falls back to Message instead of failing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Almetec.Core.Enums;

namespace Almetec.Core.Models;

public static class DisplayMessageKindExtensions
{
    /// <summary>
    /// Throws for any value outside the three named kinds, so Write fails for those values too.
    /// </summary>
    public static string ToJsString(this DisplayMessageKind kind) => kind switch
    {
        DisplayMessageKind.Message => "message",
        DisplayMessageKind.CompactionMarker => "compaction_marker",
        DisplayMessageKind.BackgroundTaskMarker => "background_task_marker",
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };
}

public class DisplayMessageKindConverter : JsonConverter<DisplayMessageKind>
{
    /// <summary>
    /// Case-insensitive: "Compaction_Marker" reads as CompactionMarker, while null, "message" or
    /// any unrecognised string yields Message.
    /// </summary>
    public override DisplayMessageKind Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        reader.GetString()?.ToLowerInvariant() switch
        {
            "compaction_marker" => DisplayMessageKind.CompactionMarker,
            "background_task_marker" => DisplayMessageKind.BackgroundTaskMarker,
            _ => DisplayMessageKind.Message
        };

    public override void Write(Utf8JsonWriter writer, DisplayMessageKind value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToJsString());
}

/// <summary>
/// A single item in the conversation's user/assistant display history.
/// Used for UI rendering — distinct from API messages which include tool_result blocks.
/// </summary>
public class DisplayMessage
{
    /// <summary>What this entry represents.</summary>
    public DisplayMessageKind Kind { get; set; } = DisplayMessageKind.Message;

    public MessageRole Role { get; set; }
    public string Content { get; set; } = "";
  public Guid? TimelineTurnId { get; set; }
  public Guid? TimelineConversationId { get; set; }
  public Guid? BackgroundTaskId { get; set; }
  public BackgroundTaskStatus? BackgroundTaskStatus { get; set; }
}
