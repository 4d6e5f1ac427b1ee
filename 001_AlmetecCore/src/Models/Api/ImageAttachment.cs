/*
 * Describes an image sent with a request: data string, media type, source and optional file name,
 * defaulting to a PNG from a file.
 */
using System.Text.Json.Serialization;
using Almetec.Core.Enums;

namespace Almetec.Core.Models.Api;

public class ImageAttachment
{
    [JsonPropertyName("data")] public string Data { get; set; } = string.Empty;
    [JsonPropertyName("media_type")] public string MediaType { get; set; } = "image/png";
    [JsonPropertyName("source")] public AttachmentSource Source { get; set; } = AttachmentSource.File;
    [JsonPropertyName("file_name")] public string? FileName { get; set; }
}
