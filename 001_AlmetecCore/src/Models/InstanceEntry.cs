using System.Text.Json.Serialization;

namespace Almetec.Core.Models;

/// <summary>
/// An entry describing a running instance (port, process, platform and access secret).
/// </summary>
public class InstanceEntry
{
  /// <summary>
  /// Property names are fixed in snake_case so the file does not depend on the serializer naming
  /// policy.
  /// </summary>
  [JsonPropertyName("port")]
  public int Port { get; set; }

  [JsonPropertyName("pid")]
  public int Pid { get; set; }

  [JsonPropertyName("platform")]
  public string Platform { get; set; } = "";

  [JsonPropertyName("platform_version")]
  public string PlatformVersion { get; set; } = "";

  [JsonPropertyName("started_at")]
  public DateTime StartedAt { get; set; }

  /// <summary>
  /// Secret defaults to an empty string, never null.
  /// </summary>
  [JsonPropertyName("secret")]
  public string Secret { get; set; } = "";

  [JsonPropertyName("document_name")]
  public string? DocumentName { get; set; }
}
