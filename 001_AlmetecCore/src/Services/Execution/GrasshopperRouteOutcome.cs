using System.Text.Json.Serialization;

namespace Almetec.Core.Services.Execution;

/// <summary>
/// Maps a <see cref="GrasshopperToolResult"/> to the HTTP status + response body a route handler
/// should emit, using the explicit <see cref="GrasshopperFailureKind"/> tag rather than
/// reconstructing the failure mode from the human-readable <c>Content</c> prefix. Keeping
/// this mapping pure (no <see cref="Task.Run"/>/UI dispatcher) lets it be unit-tested.
///
/// Status codes: 200 = handled (possibly business-logic <c>IsError</c>), 400 = malformed
/// request, 409 = already in progress, 501 = not supported by the host.
/// </summary>
internal readonly record struct GrasshopperRouteOutcome(int StatusCode, GrasshopperRouteResponse Body)
{
    /// <summary>
    /// Failure bodies carry only Error and IsError; Content stays null.
    /// </summary>
    public static GrasshopperRouteOutcome Error(int statusCode, string error)
        => new(statusCode, new GrasshopperRouteResponse { Error = error, IsError = true });

    public static GrasshopperRouteOutcome FromResult(GrasshopperToolResult result)
        => result.FailureKind switch
        {
            GrasshopperFailureKind.Protocol => Error(400, result.Content),
            GrasshopperFailureKind.Unsupported => Error(501, result.Content),
            GrasshopperFailureKind.Busy => Error(409, result.Content),
            _ => new GrasshopperRouteOutcome(200, new GrasshopperRouteResponse { Content = result.Content, IsError = result.IsError }),
        };
}

internal sealed class GrasshopperRouteResponse
{
    [JsonPropertyName("content")]
    public string? Content { get; init; }

    [JsonPropertyName("is_error")]
    public bool IsError { get; init; }

    /// <summary>
    /// This field is never set in the mapping here, so it is always false in these replies.
    /// </summary>
    [JsonPropertyName("timed_out")]
    public bool TimedOut { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }
}
