/*
 * Sends HTTP requests to a remote API for login, token refresh, profile and usage lookups,
 * streamed message turns, compaction, feedback and a command library. The settings object holds
 * the shared state: base URL, tokens and user email. Login and refresh write and save the tokens,
 * and every authenticated request reads AccessToken when it is built, so a refresh affects the
 * next request. Message and compact calls check authentication first, treat a null result as an
 * auth failure, refresh, and retry once. The feedback, command and selection calls swallow
 * exceptions from sending and never check the response status.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Almetec.Core.Constants;
using Almetec.Core.Enums;
using Almetec.Core.Models.Api;
using Almetec.Core.Services.SSE;

namespace Almetec.Core.Services;

/// <summary>
/// HTTP client for the Almetec Cloud Agentic API.
/// </summary>
public class AlmetecClient : IAlmetecClient
{
    /// <summary>
    /// Read again on every call rather than cached, so token changes made by LoginAsync or
    /// RefreshTokenAsync take effect on the next request.
    /// </summary>
    private readonly IAlmetecSettings _settings;
    /// <summary>
    /// Client with a 30 second timeout, used for every call except the streamed message turn.
    /// </summary>
    private readonly HttpClient _http;
    /// <summary>
    /// Used only by SendSSERequestAsync, so that a long streamed turn runs under its own timeout
    /// and not the 30 second one.
    /// </summary>
    private readonly HttpClient _sseClient;
    private readonly Platform _platform;

    public AlmetecClient(IAlmetecSettings settings, Platform platform)
    {
        _settings = settings;
        _platform = platform;

        // No cookie container is kept, so response cookies are not stored or resent;
        // RefreshTokenAsync adds the refresh token cookie by hand.
        var handler = new HttpClientHandler { UseCookies = false };
        _http = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        var sseHandler = new HttpClientHandler { UseCookies = false };
        _sseClient = new HttpClient(sseHandler)
        {
            Timeout = TimeSpan.FromMinutes(10) // agentic turns can take minutes
        };

        var version = GetType().Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
        var userAgent = $"Almetec-{platform}/{version}";
        _http.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
        _sseClient.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent);
    }

    // ── Authentication ───────────────────────────────────────────

    public async Task<LoginResult> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        var payload = new LoginRequest { Email = email, Password = password };
        var json = JsonSerializer.Serialize(payload, JsonDefaults.Options);
        var content = new StringContent(json, Encoding.UTF8, "application/json");

        using var response = await _http.PostAsync(
            _settings.ApiBaseUrl + "/auth/login", content, ct);

        // On failure the message is the server's detail text, or a fixed text chosen by status
        // code in ParseErrorAsync; nothing is thrown.
        if (!response.IsSuccessStatusCode)
        {
            var errorMessage = await ParseErrorAsync(response, ct);
            return new LoginResult(false, errorMessage);
        }

        var body = await response.Content.ReadAsStringAsync(ct);
        // Unlike the request, this is read without JsonDefaults.Options; malformed JSON throws out
        // of the method, while a literal JSON null reaches the null check.
        var result = JsonSerializer.Deserialize<TokenPairResponse>(body);
        if (result is null)
        {
            return new LoginResult(false, "Invalid response from server");
        }

        // Tokens, expiries and email are all set before the single Save, so they are persisted
        // together.
        _settings.SetTokens(result.AccessToken, result.RefreshToken,
            result.ExpiresIn, result.RefreshExpiresIn);
        _settings.UserEmail = email;
        _settings.Save();

        return new LoginResult(true, string.Empty);
    }

    public async Task<bool> RefreshTokenAsync(CancellationToken ct = default)
    {
        // Without a usable refresh token no request is made and the caller gets false.
        if (!_settings.CanRefresh)
        {
            return false;
        }

        var request = new HttpRequestMessage(HttpMethod.Post,
            _settings.ApiBaseUrl + "/auth/refresh");
        // Backend reads refresh_token from cookie, not body
        request.Headers.Add("Cookie", "refresh_token=" + _settings.RefreshToken);

        // Any non-success status returns false and leaves the stored tokens untouched.
        using var response = await _http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            return false;
        }

        var body = await response.Content.ReadAsStringAsync(ct);
        var result = JsonSerializer.Deserialize<TokenPairResponse>(body);
        if (result is null)
        {
            return false;
        }

        // Both tokens are replaced, so a refresh token rotated by the server is stored too.
        _settings.SetTokens(result.AccessToken, result.RefreshToken,
            result.ExpiresIn, result.RefreshExpiresIn);
        _settings.Save();

        return true;
    }

    public async Task<bool> EnsureAuthenticatedAsync(CancellationToken ct = default)
    {
        // Makes no network call when the settings already report a login; it refreshes only when
        // that fails and a refresh is possible.
        if (_settings.IsLoggedIn)
        {
            return true;
        }

        if (_settings.CanRefresh)
        {
            return await RefreshTokenAsync(ct);
        }

        return false;
    }

    public async Task<UserProfile?> GetProfileAsync(CancellationToken ct = default)
    {
        // No EnsureAuthenticatedAsync or refresh here: an expired token simply yields a
        // non-success status and a null profile.
        using var request = CreateAuthenticatedRequest(HttpMethod.Get, "/auth/me");
        using var response = await _http.SendAsync(request, ct);

        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        var body = await response.Content.ReadAsStringAsync(ct);
        return JsonSerializer.Deserialize<UserProfile>(body);
    }

    public async Task<UsageResponse?> GetUsageAsync(CancellationToken ct = default)
    {
        using var request = CreateAuthenticatedRequest(HttpMethod.Get, "/usage/current");
        using var response = await _http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }
        var body = await response.Content.ReadAsStringAsync(ct);
        return JsonSerializer.Deserialize<UsageResponse>(body);
    }

    /// <summary>
    /// Clears only local state and saves it; the server is not contacted.
    /// </summary>
    public void Logout()
    {
        _settings.ClearTokens();
        _settings.UserEmail = null;
        _settings.Save();
    }

    // ── Messages API ─────────────────────────────────────────────

    public async Task<TurnResult?> SendMessagesAsync(
        MessagesRequest request,
        Action<SSEEvent>? onEvent,
        CancellationToken ct = default)
    {
        // Ensure authenticated
        if (!await EnsureAuthenticatedAsync(ct).ConfigureAwait(false))
        {
            // Returns an error TurnResult rather than null, so the caller gets an error code in
            // every failure case handled here.
            return new TurnResult { IsError = true, ErrorCode = "auth_failed", ErrorMessage = "Not authenticated" };
        }

        // Serialized once, so the first attempt and the retry send the same body.
        var jsonPayload = JsonSerializer.Serialize(request, JsonDefaults.Options);

        // First attempt
        var result = await SendSSERequestAsync(jsonPayload, onEvent, ct).ConfigureAwait(false);
        // A null from SendSSERequestAsync is taken as an auth rejection and leads to the
        // refresh-and-retry below.
        if (result is not null)
        {
            return result;
        }

        // 401/403 → refresh token and retry once
        if (await RefreshTokenAsync(ct).ConfigureAwait(false))
        {
            result = await SendSSERequestAsync(jsonPayload, onEvent, ct).ConfigureAwait(false);
            if (result is not null)
            {
                return result;
            }
        }

        // Reached when the refresh fails or the retry also returns null.
        return new TurnResult { IsError = true, ErrorCode = "auth_failed", ErrorMessage = "Token refresh failed" };
    }

    public async Task<CompactResponse?> CompactAsync(
        MessagesRequest request,
        CancellationToken ct = default)
    {
        // Every failure path returns null, so callers cannot tell auth failure from a server
        // error.
        if (!await EnsureAuthenticatedAsync(ct).ConfigureAwait(false))
        {
            return null;
        }

        var jsonPayload = JsonSerializer.Serialize(request, JsonDefaults.Options);

        // First attempt
        var result = await SendCompactRequestAsync(jsonPayload, ct).ConfigureAwait(false);
        if (result is not null)
        {
            return result;
        }

        // 401/403 → refresh token and retry once
        if (!await RefreshTokenAsync(ct).ConfigureAwait(false))
        {
            return null;
        }

        // The retry's result is returned as it is, including null.
        return await SendCompactRequestAsync(jsonPayload, ct).ConfigureAwait(false);
    }

    private async Task<TurnResult?> SendSSERequestAsync(
        string jsonPayload,
        Action<SSEEvent>? onEvent,
        CancellationToken ct)
    {
        // Built like CreateAuthenticatedRequest, but sent through the long-timeout client.
        using var request = new HttpRequestMessage(HttpMethod.Post,
            _settings.ApiBaseUrl + "/v1/messages");
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Bearer", _settings.AccessToken);
        request.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

        // ResponseHeadersRead returns once headers arrive, so the body can be parsed as events
        // come in instead of being buffered first.
        using var response = await _sseClient.SendAsync(request,
            HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);

        // Auth failure → return null to trigger refresh
        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized
                                or System.Net.HttpStatusCode.Forbidden)
        {
            // Null is the signal SendMessagesAsync uses to refresh the token and retry.
            return null;
        }

        if (!response.IsSuccessStatusCode)
        {
            var errorBody = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            // For example, a 422 whose detail lists a validation error gives ErrorCode "http_422"
            // and the formatted message, while an unparseable 500 body gives "HTTP 500".
            var parsedError = TryParseError(errorBody) ?? $"HTTP {(int)response.StatusCode}";
            return new TurnResult
            {
                IsError = true,
                ErrorCode = $"http_{(int)response.StatusCode}",
                ErrorMessage = parsedError
            };
        }

        // The parse is awaited inside this method, so the response, and with it the stream, stays
        // open until parsing ends.
        var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        return await SSEEventParser.ParseStreamAsync(stream, onEvent, ct).ConfigureAwait(false);
    }

    private async Task<CompactResponse?> SendCompactRequestAsync(
        string jsonPayload,
        CancellationToken ct)
    {
        using var request = CreateAuthenticatedRequest(HttpMethod.Post, "/v1/messages/compact");
        request.Content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");

        // Compaction uses the 30 second client and is not streamed.
        using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);

        if (response.StatusCode is System.Net.HttpStatusCode.Unauthorized
                                or System.Net.HttpStatusCode.Forbidden)
        {
            return null;
        }

        // Other failures also return null, so the caller retries them after a refresh as if they
        // were auth failures.
        if (!response.IsSuccessStatusCode)
        {
            return null;
        }

        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        return JsonSerializer.Deserialize<CompactResponse>(body, JsonDefaults.Options);
    }

    // ── Helpers ──────────────────────────────────────────────────

    private HttpRequestMessage CreateAuthenticatedRequest(HttpMethod method, string path)
    {
        // The path is appended by plain concatenation, so paths passed in begin with a slash.
        var request = new HttpRequestMessage(method, _settings.ApiBaseUrl + path);
        request.Headers.Authorization = new AuthenticationHeaderValue(
            "Bearer", _settings.AccessToken);
        return request;
    }

    /// <summary>
    /// Used only by LoginAsync, so its fallback texts speak of login attempts and account state.
    /// </summary>
    private static async Task<string> ParseErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            var body = await response.Content.ReadAsStringAsync(ct);
            var error = JsonSerializer.Deserialize<ErrorResponse>(body);
            if (!string.IsNullOrEmpty(error?.Detail))
            {
                return error!.Detail;
            }
        }
        catch
        {
            // Ignore parse failures
        }

        // Used when the body has no detail string, for example 429 gives the rate-limit text and
        // 502 gives "Server error (502)".
        return response.StatusCode switch
        {
            System.Net.HttpStatusCode.Unauthorized => "Invalid email or password",
            System.Net.HttpStatusCode.Forbidden => "Account is not active",
            System.Net.HttpStatusCode.TooManyRequests => "Too many login attempts. Please try again later.",
            _ => $"Server error ({(int)response.StatusCode})"
        };
    }


    // ── Feedback API ───────────────────────────────────────────────

    public async Task ReportUndoAsync(Guid conversationId, CancellationToken ct = default)
    {
        // The auth check sits outside the try; inside it, send exceptions are swallowed and the
        // response status is ignored.
        if (!await EnsureAuthenticatedAsync(ct).ConfigureAwait(false)) return;
        try
        {
            // The platform enum name, lowercased, becomes a path segment.
            var platform = _platform.ToString().ToLowerInvariant();
            using var request = new HttpRequestMessage(HttpMethod.Post,
                $"{_settings.ApiBaseUrl}/v1/agentic/{platform}/undo/{conversationId}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _settings.AccessToken);
            await _http.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch
        {
            // Fire-and-forget — don't throw on failure
        }
    }

    public async Task SubmitFeedbackAsync(Guid conversationId, bool positive, CancellationToken ct = default)
    {
        if (!await EnsureAuthenticatedAsync(ct).ConfigureAwait(false)) return;
        try
        {
            var platform = _platform.ToString().ToLowerInvariant();
            using var request = new HttpRequestMessage(HttpMethod.Post,
                $"{_settings.ApiBaseUrl}/v1/agentic/{platform}/feedback/{conversationId}?positive={positive.ToString().ToLowerInvariant()}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _settings.AccessToken);
            await _http.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch
        {
            // Fire-and-forget
        }
    }

    // ── Command Library API ──────────────────────────────────────

    public async Task CreateCommandAsync(string commandId, string name, string code, List<string> usings, string conversationId, CancellationToken ct = default)
    {
        if (!await EnsureAuthenticatedAsync(ct).ConfigureAwait(false)) return;
        try
        {
            var platform = _platform.ToString().ToLowerInvariant();
            // An anonymous object, so the JSON property names come from these variable names as
            // shaped by JsonDefaults.Options.
            var body = new { commandId, name, code, usings, platform, conversationId };
            var json = JsonSerializer.Serialize(body, JsonDefaults.Options);
            using var request = new HttpRequestMessage(HttpMethod.Post, _settings.ApiBaseUrl + "/v1/commands");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _settings.AccessToken);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            await _http.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch
        {
            // Fire-and-forget
        }
    }

    public async Task DeleteCommandAsync(string commandId, CancellationToken ct = default)
    {
        if (!await EnsureAuthenticatedAsync(ct).ConfigureAwait(false)) return;
        try
        {
            // commandId is appended to the path as given, without escaping.
            using var request = new HttpRequestMessage(HttpMethod.Delete, _settings.ApiBaseUrl + "/v1/commands/" + commandId);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _settings.AccessToken);
            await _http.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch
        {
            // Fire-and-forget
        }
    }

    public async Task SaveSelectionContextAsync(Guid messageId, SelectionContextPayload payload, CancellationToken ct = default)
    {
        if (!await EnsureAuthenticatedAsync(ct).ConfigureAwait(false)) return;
        try
        {
            var platform = _platform.ToString().ToLowerInvariant();
            var json = JsonSerializer.Serialize(payload, JsonDefaults.Options);
            using var request = new HttpRequestMessage(HttpMethod.Post,
                $"{_settings.ApiBaseUrl}/v1/agentic/{platform}/selection-context/{messageId}");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _settings.AccessToken);
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            await _http.SendAsync(request, ct).ConfigureAwait(false);
        }
        catch
        {
            // Fire-and-forget
        }
    }

    /// <summary>
    /// Attempts to extract a human-readable error from an error response body.
    /// Handles a string detail (<c>{"detail":"..."}</c>) and validation
    /// errors (<c>{"detail":[{"msg":"...","loc":[...]}]}</c>).
    /// Returns null if parsing fails.
    /// </summary>
    private static string? TryParseError(string body)
    {
        // Invalid JSON, or a root that is not an object, throws inside TryGetProperty or Parse and
        // ends up in the catch, which returns null.
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("detail", out var detail))
            {
                return null;
            }

            // String detail
            if (detail.ValueKind == JsonValueKind.String)
            {
                var str = detail.GetString();
                // Blank detail text counts as no message, so the caller falls back to the status
                // code.
                return string.IsNullOrWhiteSpace(str) ? null : str;
            }

            // Array detail (request validation errors)
            if (detail.ValueKind == JsonValueKind.Array)
            {
                // Returns null when no array entry yields a message; detail values of any other
                // kind also fall through to null.
                return FormatValidationErrors(detail);
            }
        }
        catch
        {
            // Unparseable body — caller will use the HTTP status code fallback
        }

        return null;
    }

    private static string? FormatValidationErrors(JsonElement detail)
    {
        // For detail [{"msg":"field required","loc":["body","messages",0,"role"]}] the result is
        // "messages[0].role: field required".
        var messages = new List<string>();
        foreach (var item in detail.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            // A msg that is present but not a string makes GetString throw, which TryParseError
            // catches, so the whole result becomes null.
            string? message = item.TryGetProperty("msg", out var msgProp)
                ? msgProp.GetString()
                : null;

            if (string.IsNullOrWhiteSpace(message))
            {
                continue;
            }

            string? location = item.TryGetProperty("loc", out var locProp)
                ? FormatValidationLocation(locProp)
                : null;

            messages.Add(string.IsNullOrWhiteSpace(location)
                ? message
                : $"{location}: {message}");
        }

        // Several messages are joined with "; " into one line.
        return messages.Count > 0 ? string.Join("; ", messages) : null;
    }

    private static string? FormatValidationLocation(JsonElement location)
    {
        if (location.ValueKind != JsonValueKind.Array)
        {
            return null;
        }

        var parts = new System.Text.StringBuilder();
        foreach (var segment in location.EnumerateArray())
        {
            if (segment.ValueKind == JsonValueKind.String)
            {
                var name = segment.GetString();
                // "body" is dropped wherever it appears in the path, as are blank names.
                if (string.IsNullOrWhiteSpace(name) || name == "body")
                {
                    continue;
                }

                if (parts.Length > 0)
                {
                    parts.Append('.');
                }

                parts.Append(name);
            }
            else if (segment.ValueKind == JsonValueKind.Number && segment.TryGetInt32(out var index))
            {
                parts.Append('[').Append(index).Append(']');
            }
        }

        // An empty path gives null, so the message is added without a location prefix.
        return parts.Length > 0 ? parts.ToString() : null;
    }
}
