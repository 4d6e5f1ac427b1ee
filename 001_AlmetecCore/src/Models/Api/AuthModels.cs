/*
 * Request and response shapes for sign-in, the token pair, the user profile and the selection
 * context, each property bound to its JSON name by its JsonPropertyName attribute.
 */
using System.Text.Json.Serialization;

namespace Almetec.Core.Models.Api;

public class LoginRequest
{
    /// <summary>
    /// The empty-string initializers mean that a field missing from the JSON reads as an empty
    /// string, not null.
    /// </summary>
    [JsonPropertyName("email")] public string Email { get; init; } = string.Empty;
    [JsonPropertyName("password")] public string Password { get; init; } = string.Empty;
}

/// <summary>
/// Read without the shared serializer options, so the attribute names are the wire names.
/// </summary>
public class TokenPairResponse
{
    [JsonPropertyName("access_token")] public string AccessToken { get; init; } = string.Empty;
    [JsonPropertyName("refresh_token")] public string RefreshToken { get; init; } = string.Empty;
    [JsonPropertyName("expires_in")] public int ExpiresIn { get; init; }
    [JsonPropertyName("refresh_expires_in")] public int RefreshExpiresIn { get; init; }
}

public class UserProfile
{
    [JsonPropertyName("email")] public string Email { get; init; } = string.Empty;
}

public class SelectionContextPayload
{
    [JsonPropertyName("geometry_data")] public string GeometryData { get; init; } = string.Empty;
}
