/*
 * Exposes a loopback HTTP listener that lets a local agent run code through an ICodeExecutor,
 * clear state, save commands and drive Grasshopper tools. Start begins an accept loop that hands
 * each connection to HandleRequestAsync on the thread pool. That handler sets CORS headers, routes
 * by method and path, checks the bearer secret on POST routes, and always closes the response.
 * JSON bodies pass through a size-capped reader before deserialization. An optional ExecutionGate
 * shared by /execute and mutating Grasshopper operations turns overlapping work into 409 replies,
 * and one cancellation source, cancelled by Dispose, flows into every executor and Grasshopper
 * call.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using Almetec.Core.Constants;
using Almetec.Core.Enums;
using Almetec.Core.Models;
using Almetec.Core.Models.Api;

namespace Almetec.Core.Services.Execution;

/// <summary>
/// Local HTTP bridge for agent tool calls (/execute, /clear, /grasshopper), bound to 127.0.0.1.
/// Not a public API — CORS permissive.
/// </summary>
public sealed class LocalCodeExecutionServer : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Its token drives the accept loop and is passed to every executor and Grasshopper invocation,
    /// so cancelling it in Dispose reaches in-flight work as well as the loop.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    private readonly int _port;
    private readonly ICodeExecutor _executor;
    private readonly Action<string> _log;
    private readonly Func<Task>? _clearHandler;
    /// <summary>
    /// Shared between /execute and mutating Grasshopper operations; when null, requests never get
    /// 409 and may overlap.
    /// </summary>
    private readonly ExecutionGate? _gate;
    private readonly Func<string, string, string, List<string>, string?, string>? _saveCommandHandler;
    private readonly GrasshopperToolDispatcher? _grasshopper;
    private Task? _listenTask;
    private bool _disposed;

    public int Port => _port;

    /// <summary>Per-process secret required as <c>Authorization: Bearer</c> on mutating routes (/execute, /clear, /grasshopper).</summary>
    public string Secret { get; }

    /// <summary>
    /// Reflects the listener itself, so it is false before Start and turns false again once Dispose
    /// stops it.
    /// </summary>
    public bool IsRunning => _listener.IsListening;

    public LocalCodeExecutionServer(
        int port,
        ICodeExecutor executor,
        Action<string> log,
        Func<Task>? clearHandler = null,
        ExecutionGate? gate = null,
        Func<string, string, string, List<string>, string?, string>? saveCommandHandler = null,
        string? secret = null,
        GrasshopperToolDispatcher? grasshopper = null)
    {
        _port = port;
        _executor = executor;
        _log = log;
        _clearHandler = clearHandler;
        _gate = gate;
        _saveCommandHandler = saveCommandHandler;
        _grasshopper = grasshopper;
        // A caller-supplied secret wins; otherwise each instance gets a fresh random one that
        // clients must learn through Secret.
        Secret = secret ?? GenerateSecret();
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public static LocalCodeExecutionServer? StartOnAvailablePort(
        int basePort,
        ICodeExecutor executor,
        Action<string> log,
        Func<Task>? clearHandler = null,
        ExecutionGate? gate = null,
        Func<string, string, string, List<string>, string?, string>? saveCommandHandler = null,
        int maxAttempts = 10,
        GrasshopperToolDispatcher? grasshopper = null)
    {
        // Tries consecutive ports, e.g. basePort 5000 with maxAttempts 10 covers 5000 through
        // 5009; each candidate builds a fresh server with its own generated secret, so callers
        // must read Secret from the returned instance.
        for (var attempt = 0; attempt < maxAttempts; attempt++)
        {
            var port = basePort + attempt;
            try
            {
                var server = new LocalCodeExecutionServer(port, executor, log, clearHandler, gate, saveCommandHandler, grasshopper: grasshopper);
                server.Start();
                return server;
            }
            catch (HttpListenerException)
            {
                // Only HttpListenerException from Start counts as a taken port; any other
                // exception leaves this method uncaught.
                log($"[Almetec] Port {port} in use, trying next...");
            }
        }
        log($"[Almetec] Failed to find available port ({basePort}-{basePort + maxAttempts - 1})");
        // Null tells the caller that no port in the range could be bound.
        return null;
    }

    public void Start()
    {
        _listener.Start();
        // The loop task is stored, not awaited, so Start returns as soon as the listener is
        // accepting.
        _listenTask = ListenLoopAsync(_cts.Token);
        _log($"[Almetec] Local server started on port {_port}");
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Cancelling before Stop lets the accept loop recognise the HttpListenerException that
        // Stop raises as a shutdown rather than an error; the _disposed flag makes repeat calls do
        // nothing.
        _cts.Cancel();
        if (_listener.IsListening) _listener.Stop();
        _listener.Close();
        _cts.Dispose();
        _log($"[Almetec] Local server stopped on port {_port}");
    }

    private async Task ListenLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                // Waits for the next client; Stop surfaces here as HttpListenerException and Close
                // as ObjectDisposedException, and both end the loop.
                context = await _listener.GetContextAsync().ConfigureAwait(false);
            }
            catch (HttpListenerException) when (ct.IsCancellationRequested) { break; }
            catch (ObjectDisposedException) { break; }
            catch (Exception ex)
            {
                // Any other failure is logged and the loop keeps accepting, so one bad connection
                // does not stop the server.
                _log($"[Almetec] Server error: {ex.Message}");
                continue;
            }

            // Fire-and-forget; handler owns its own lifecycle
            _ = Task.Run(() => HandleRequestAsync(context), CancellationToken.None);
        }
    }

    private async Task HandleRequestAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        // Headers are set before routing so preflight, 401, 404 and 500 replies all carry them.
        SetCorsHeaders(response);

        try
        {
            if (request.HttpMethod == "OPTIONS")
            {
                // Preflight gets an empty 204; the finally block still closes the response.
                response.StatusCode = 204;
                return;
            }

            // Trailing slashes are trimmed, so "/execute/" routes the same as "/execute", and a
            // missing Url yields an empty path that falls to 404.
            var path = request.Url?.AbsolutePath?.TrimEnd('/') ?? string.Empty;

            switch (request.HttpMethod)
            {
                // Health checks need no Authorization header; only the POST routes below call
                // AuthorizeAsync.
                case "GET" when path is "/ping" or "/health":
                    await WriteJsonAsync(response, new { status = "ok", port = _port });
                    break;

                case "POST" when path == "/execute":
                    // On a failed check AuthorizeAsync has already written the 401 body, so the
                    // handler just returns and the finally block closes the response.
                    if (!await AuthorizeAsync(request, response).ConfigureAwait(false)) return;
                    await HandleExecuteAsync(request, response);
                    break;

                case "POST" when path == "/clear":
                    if (!await AuthorizeAsync(request, response).ConfigureAwait(false)) return;
                    await HandleClearAsync(response);
                    break;

                case "POST" when path == "/grasshopper":
                    if (!await AuthorizeAsync(request, response).ConfigureAwait(false)) return;
                    await HandleGrasshopperHttpAsync(request, response);
                    break;

                default:
                    response.StatusCode = 404;
                    await WriteJsonAsync(response, new { error = "Not found" });
                    break;
            }
        }
        catch (Exception ex)
        {
            _log($"[Almetec] Request error: {ex.Message}");
            // Exceptions no route handles, such as malformed JSON thrown by deserialization in
            // HandleExecuteAsync or a failing clear handler, end here as a 500 carrying the
            // exception message.
            response.StatusCode = 500;
            await WriteJsonAsync(response, new { error = ex.Message });
        }
        finally
        {
            // Closing in finally ends every request, including early returns and failures.
            response.Close();
        }
    }

    private async Task<bool> AuthorizeAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        // The header is read raw, so a missing header reaches IsBearerTokenValid as null and is
        // rejected.
        if (IsBearerTokenValid(request.Headers["Authorization"], Secret)) return true;
        response.StatusCode = 401;
        await WriteJsonAsync(response, new { error = "Unauthorized" }).ConfigureAwait(false);
        return false;
    }

    /// <summary>Constant-time compare of a <c>Bearer &lt;token&gt;</c> header against the expected secret.</summary>
    internal static bool IsBearerTokenValid(string? authorizationHeader, string expectedToken)
    {
        // The scheme match is ordinal and needs exactly "Bearer " with one space, so "bearer abc"
        // is rejected and any extra space becomes part of the token.
        if (authorizationHeader is null ||
            !authorizationHeader.StartsWith("Bearer ", StringComparison.Ordinal))
            return false;

        var provided = authorizationHeader.Substring("Bearer ".Length);
        // Compare fixed-length SHA-256 digests so length differences are never
        // derivable from a timing / error-path side channel.
        var providedHash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(provided));
        var expectedHash = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(expectedToken));
        // Both digests are 32 bytes, which FixedTimeEquals needs to compare at all; an empty token
        // after the prefix is hashed and compared like any other.
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(providedHash, expectedHash);
    }

    private async Task HandleExecuteAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        // Content-Type and size problems come back as a failed read and a 400 before any JSON
        // parsing.
        var read = await ReadJsonRequestBodyAsync(request).ConfigureAwait(false);
        if (!read.Success)
        {
            response.StatusCode = 400;
            await WriteJsonAsync(response, new ExecutionResultPayload { Success = false, Error = read.Error });
            return;
        }

        // A body that is literally null deserializes to null and gets the 400 below; malformed
        // JSON throws instead and is answered by HandleRequestAsync.
        var requestBody = JsonSerializer.Deserialize<ExecuteRequestBody>(read.Body!, JsonDefaults.Options);
        if (requestBody is null)
        {
            response.StatusCode = 400;
            await WriteJsonAsync(response, new ExecutionResultPayload { Success = false, Error = "Invalid request body" });
            return;
        }

        // Handle save_command tool
        if (requestBody.ToolName == "save_command")
        {
            // save_command is checked before the empty-code test and the gate, so it never waits
            // on or blocks a running execution.
            await HandleSaveCommandAsync(requestBody, response);
            return;
        }

        if (string.IsNullOrWhiteSpace(requestBody.Code))
        {
            response.StatusCode = 400;
            await WriteJsonAsync(response, new ExecutionResultPayload { Success = false, Error = "No code supplied" });
            return;
        }

        // Execution gate: at most one execution at a time
        var needsGate = _gate is not null;
        // TryAcquire does not wait: a second request while one runs gets 409 immediately instead
        // of queueing.
        if (needsGate && !_gate!.TryAcquire())
        {
            response.StatusCode = 409;
            await WriteJsonAsync(response, new { error = "Another execution is in progress" });
            return;
        }

        try
        {
            // A non-positive timeout_ms, including the 0 left when the field is absent, falls back
            // to ExecutionConstants.DefaultTimeoutMs; each call gets fresh turn and conversation
            // ids, so nothing ties separate HTTP calls together.
            var execRequest = new CodeExecutionRequest
            {
                Code = requestBody.Code,
                Usings = requestBody.Usings ?? new List<string>(),
                IsTrustedCode = requestBody.Trusted,
                SelfManagedTransaction = requestBody.SelfManagedTransaction,
                TimeoutMs = requestBody.TimeoutMs > 0 ? requestBody.TimeoutMs : ExecutionConstants.DefaultTimeoutMs,
                TurnId = Guid.NewGuid(),
                ConversationId = Guid.NewGuid()
            };

            // The stopwatch brackets only the executor call, so reading and parsing the body are
            // not counted in ExecutionTimeMs.
            var sw = Stopwatch.StartNew();
            var result = await _executor.ExecuteAsync(execRequest, _cts.Token);
            sw.Stop();

            // Empty object lists are sent as null rather than as empty arrays.
            var payload = new ExecutionResultPayload
            {
                Success = result.Success,
                Stdout = result.Stdout,
                Error = result.Error,
                ErrorType = result.ErrorType,
                ObjectsAdded = result.ObjectsAdded.Count > 0 ? result.ObjectsAdded : null,
                ObjectsModified = result.ObjectsModified.Count > 0 ? result.ObjectsModified : null,
                ObjectsDeleted = result.ObjectsDeleted.Count > 0 ? result.ObjectsDeleted : null,
                Warnings = ExecutionResultFeedback.ToPayloadWarnings(result.Warnings),
                ExecutionTimeMs = sw.ElapsedMilliseconds,
                TimedOut = result.TimedOut
            };

            await WriteJsonAsync(response, payload);
        }
        finally
        {
            // Release runs in finally, so an executor exception still frees the gate; the
            // null-conditional covers servers built without a gate.
            _gate?.Release();
        }
    }

    /// <summary>
    /// HTTP 200: optional <c>isError</c> for Grasshopper tool outcomes.
    /// HTTP 501: Grasshopper not supported on this server.
    /// </summary>
    private async Task HandleGrasshopperHttpAsync(HttpListenerRequest request, HttpListenerResponse response)
    {
        var read = await ReadJsonRequestBodyAsync(request).ConfigureAwait(false);
        // A failed read skips parsing and becomes a 400 with the reader's message.
        var outcome = read.Success
            ? await ProcessGrasshopperAsync(read.Body!, _cts.Token).ConfigureAwait(false)
            : GrasshopperRouteOutcome.Error(400, read.Error!);

        // Every outcome, validation errors included, is written with its own status code and body.
        response.StatusCode = outcome.StatusCode;
        await WriteJsonAsync(response, outcome.Body).ConfigureAwait(false);
    }

    /// <summary>True when Content-Type is application/json (ignoring any parameters).</summary>
    internal static bool IsJsonContentType(string? contentType)
    {
        if (string.IsNullOrWhiteSpace(contentType)) return false;
        var semi = contentType.IndexOf(';');
        // Only the part before the first semicolon is compared after trimming, so
        // "application/json; charset=utf-8" and " Application/JSON " pass while
        // "application/json-patch+json" does not.
        var mediaType = semi >= 0 ? contentType.AsSpan(0, semi).Trim() : contentType.AsSpan().Trim();
        return mediaType.Equals("application/json", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads request.InputStream in full, capped at 12,000,000 bytes, before the caller
    /// attempts JSON deserialization.
    /// </summary>
    private static async Task<RequestBodyReadResult> ReadJsonRequestBodyAsync(HttpListenerRequest request)
    {
        if (!IsJsonContentType(request.ContentType))
            return RequestBodyReadResult.Fail("Content-Type must be application/json");

        const int maxBytes = ExecutionConstants.MaxRequestBodyBytes;
        var oversize = RequestBodyReadResult.Fail($"Request body exceeds maximum of {maxBytes} bytes");
        // A declared length over the cap is rejected without reading; a missing length (-1) or an
        // understated one is caught by the counting loop below.
        if (request.ContentLength64 > maxBytes)
            return oversize;

        // The cast is in range because ContentLength64 was just checked against the cap; unknown
        // lengths start with a 4096-byte buffer that grows.
        await using var buffer = new MemoryStream(request.ContentLength64 > 0 ? (int)request.ContentLength64 : 4096);
        var chunk = new byte[8192];
        var input = request.InputStream;
        var total = 0;
        while (true)
        {
            // Each read asks for at most one byte past the cap, so an oversize body is noticed
            // without reading it all: with a cap of 10000 and 9000 bytes held, toRead is 1001, and
            // receiving all of them makes total 10001 and returns the oversize failure.
            var toRead = Math.Min(chunk.Length, maxBytes - total + 1);
            var read = await input.ReadAsync(chunk.AsMemory(0, toRead)).ConfigureAwait(false);
            if (read == 0) break;

            total += read;
            if (total > maxBytes)
                return oversize;

            await buffer.WriteAsync(chunk.AsMemory(0, read)).ConfigureAwait(false);
        }

        // GetBuffer exposes the backing array, which can be longer than the data, so it is sliced
        // to Length.
        var span = buffer.GetBuffer().AsSpan(0, (int)buffer.Length);
        // Strip UTF-8 BOM if present (PowerShell pipes, some proxies)
        if (span.Length >= 3 && span[0] == 0xEF && span[1] == 0xBB && span[2] == 0xBF)
            span = span.Slice(3);

        // Invalid UTF-8 sequences are replaced by the decoder rather than rejected.
        return RequestBodyReadResult.Ok(Encoding.UTF8.GetString(span));
    }

    /// <summary>
    /// Takes raw JSON rather than an HTTP request, so the route's logic runs without a listener;
    /// checks go parse, op, timeout range, dispatcher presence, then TryPrepare, so bad input gets
    /// 400 even where Grasshopper is unavailable.
    /// </summary>
    internal async Task<GrasshopperRouteOutcome> ProcessGrasshopperAsync(
        string bodyJson,
        CancellationToken ct = default)
    {
        GrasshopperRouteRequest? body;
        try
        {
            body = JsonSerializer.Deserialize<GrasshopperRouteRequest>(bodyJson, JsonDefaults.Options);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            // Unparsable JSON joins the null-body path and yields the same 400 as a missing op.
            body = null;
        }

        if (body is null || string.IsNullOrWhiteSpace(body.Op))
            return GrasshopperRouteOutcome.Error(400, "Invalid request body");

        if (!TryMapOp(body.Op, out var kind))
            return GrasshopperRouteOutcome.Error(400, "Unknown op");

        // Zero passes and later means the default Grasshopper timeout; only negatives and values
        // above the maximum are refused.
        if (body.TimeoutMs < 0)
            return GrasshopperRouteOutcome.Error(400, "timeout_ms must be >= 0");

        if (body.TimeoutMs > ExecutionConstants.MaxGrasshopperTimeoutMs)
            return GrasshopperRouteOutcome.Error(400,
                $"timeout_ms exceeds maximum of {ExecutionConstants.MaxGrasshopperTimeoutMs}");

        if (_grasshopper is null)
            return GrasshopperRouteOutcome.Error(501, "Grasshopper is not supported on this instance");

        // When the dispatcher declines to prepare, it supplies the result to return directly, and
        // neither the gate nor the timer is involved.
        if (!_grasshopper.TryPrepare(kind, body.Input, out var prepared, out var earlyResult))
            return GrasshopperRouteOutcome.FromResult(earlyResult!.Value);

        bool gateAcquired = false;
        // Only mutating operations take the gate, so reads and searches can run alongside an
        // execution; the flag records whether this call must release it.
        if (prepared!.IsMutating && _gate is not null)
        {
            if (!_gate.TryAcquire())
                return GrasshopperRouteOutcome.Error(409, "Another execution is in progress");
            gateAcquired = true;
        }

        try
        {
            // The work starts before the timer, and ct is the server-wide token, so Dispose can
            // cancel it.
            var workTask = prepared.InvokeAsync(ct);

            var timeoutMs = body.TimeoutMs > 0
                ? body.TimeoutMs
                : ExecutionConstants.DefaultGrasshopperTimeoutMs;
            using var timeoutCts = new CancellationTokenSource();
            var timeoutTask = Task.Delay(timeoutMs, timeoutCts.Token);

            // Task.WhenAny never throws; exceptions stay on individual tasks.
            var winner = WhenAnyOverride is null
                ? await Task.WhenAny(workTask, timeoutTask).ConfigureAwait(false)
                : await WhenAnyOverride(workTask, timeoutTask).ConfigureAwait(false);

            // If both tasks finished, the work result is still used; only work still running when
            // the timer wins is treated as timed out.
            if (winner != workTask && !workTask.IsCompleted)
            {
                // The running task is left to finish on its own: its fault is observed and it is
                // handed to the watchdog, and the reply is a 200 marked IsError and TimedOut
                // rather than an HTTP error.
                ObserveAbandoned(workTask);
                NativeModalRecoveryWatchdog.StartForTimedOutExecution(workTask, null);
                return new GrasshopperRouteOutcome(200, new GrasshopperRouteResponse
                {
                    Content = $"Grasshopper operation timed out after {timeoutMs}ms",
                    IsError = true,
                    TimedOut = true
                });
            }

            // Cancelling stops the pending delay; awaiting it then throws the cancellation caught
            // below, or returns normally if the delay had already elapsed.
            timeoutCts.Cancel();
            // Observe the timeout task so it can't surface as an unobserved exception.
            try { await timeoutTask.ConfigureAwait(false); } catch (OperationCanceledException) { }

            return await AwaitGrasshopperResultAsync(workTask).ConfigureAwait(false);
        }
        finally
        {
            // The release runs on every exit, the timed-out return included, whenever this call
            // took the gate.
            if (gateAcquired) _gate?.Release();
        }
    }

    /// <summary>
    /// Test seam: replaces <see cref="Task.WhenAny(Task, Task)"/> in the timeout race so a test
    /// can force the timeout branch (and the abandoned-task path) deterministically without
    /// depending on wall-clock timing. Null in production.
    /// </summary>
    internal Func<Task, Task, Task<Task>>? WhenAnyOverride { get; set; }

    /// <summary>Awaits the work task, mapping exceptions into a failed GrasshopperToolResult.</summary>
    private static async Task<GrasshopperRouteOutcome> AwaitGrasshopperResultAsync(Task<GrasshopperToolResult> workTask)
    {
        try
        {
            return GrasshopperRouteOutcome.FromResult(await workTask.ConfigureAwait(false));
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than mapped, so it propagates to HandleRequestAsync
            // and is answered with a 500.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure becomes an ordinary execution-error result carrying the exception
            // message, which FromResult turns into the HTTP outcome.
            return GrasshopperRouteOutcome.FromResult(GrasshopperToolResult.Execution(
                $"Grasshopper operation failed: {ex.Message}"));
        }
    }

    /// <summary>Keeps a post-timeout task fault observed so the runtime doesn't raise
    /// TaskScheduler.UnobservedTaskException after its finalizer runs.</summary>
    private static void ObserveAbandoned(Task task)
    {
        // The combined options leave only the faulted case, and reading t.Exception is what marks
        // the fault as observed.
        task.ContinueWith(
            static t => t.Exception,
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled |
                TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private static bool TryMapOp(string op, out GrasshopperToolKind kind)
    {
        // Matching trims and lowercases first, so " Search " maps to SearchComponents.
        switch (op.Trim().ToLowerInvariant())
        {
            case "search":
                kind = GrasshopperToolKind.SearchComponents;
                return true;
            case "create":
                kind = GrasshopperToolKind.CreateDefinition;
                return true;
            case "read":
                kind = GrasshopperToolKind.ReadCanvas;
                return true;
            case "edit":
                kind = GrasshopperToolKind.EditDefinition;
                return true;
            case "open":
                kind = GrasshopperToolKind.OpenDocument;
                return true;
            case "save":
                kind = GrasshopperToolKind.SaveDocument;
                return true;
            case "new":
                kind = GrasshopperToolKind.NewDocument;
                return true;
            case "show":
                kind = GrasshopperToolKind.ShowEditor;
                return true;
            case "hide":
                kind = GrasshopperToolKind.HideEditor;
                return true;
            default:
                // The out parameter must be assigned, so a placeholder is set; callers use kind
                // only when the method returns true.
                kind = GrasshopperToolKind.SearchComponents;
                return false;
        }
    }

    private async Task HandleSaveCommandAsync(ExecuteRequestBody request, HttpListenerResponse response)
    {
        if (_saveCommandHandler is null)
        {
            // Unlike /clear, a missing handler here answers 501 in the execution payload shape.
            response.StatusCode = 501;
            await WriteJsonAsync(response, new ExecutionResultPayload { Success = false, Error = "save_command not supported on this instance" });
            return;
        }

        var name = request.Name ?? "";
        var kernelCode = request.Code ?? "";
        // When interactive_code is absent the kernel code is passed for both.
        var interactiveCode = request.InteractiveCode ?? kernelCode;
        var usings = request.Usings ?? new List<string>();
        var commandId = request.CommandId;

        // Checked after the null coalescing, so absent, empty and whitespace-only values are all
        // rejected.
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(kernelCode))
        {
            response.StatusCode = 400;
            await WriteJsonAsync(response, new ExecutionResultPayload { Success = false, Error = "save_command requires 'name' and 'code'" });
            return;
        }

        try
        {
            // The handler is synchronous and runs on the request's thread-pool thread; its
            // returned string is sent back as Stdout.
            var resultMsg = _saveCommandHandler(name, kernelCode, interactiveCode, usings, commandId);
            await WriteJsonAsync(response, new ExecutionResultPayload { Success = true, Stdout = resultMsg });
        }
        catch (Exception ex)
        {
            // Handler failures still answer with status 200, signalling failure through Success
            // false and a Runtime error type.
            await WriteJsonAsync(response, new ExecutionResultPayload { Success = false, Error = ex.Message, ErrorType = ExecutionErrorType.Runtime });
        }
    }

    private async Task HandleClearAsync(HttpListenerResponse response)
    {
        if (_clearHandler is null)
        {
            // A server built without a clear handler reports the route as not found.
            response.StatusCode = 404;
            await WriteJsonAsync(response, new { error = "/clear not supported" });
            return;
        }

        // Exceptions from the handler are not caught here and become a 500 in HandleRequestAsync.
        await _clearHandler();
        await WriteJsonAsync(response, new { success = true });
    }

    /// <summary>
    /// Result of reading an HTTP request body. On success, <see cref="Body"/> holds the JSON text.
    /// On failure, <see cref="Error"/> holds a client-facing message.
    /// </summary>
    private readonly record struct RequestBodyReadResult(bool Success, string? Body, string? Error)
    {
        public static RequestBodyReadResult Ok(string body) => new(true, body, null);
        public static RequestBodyReadResult Fail(string error) => new(false, null, error);
    }

    private static void SetCorsHeaders(HttpListenerResponse response)
    {
        // Any origin may call, and Authorization is listed so browser preflights allow the bearer
        // header.
        response.Headers.Set("Access-Control-Allow-Origin", "*");
        response.Headers.Set("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
        response.Headers.Set("Access-Control-Allow-Headers", "Content-Type, Authorization");
    }

    private static async Task WriteJsonAsync<T>(HttpListenerResponse response, T payload)
    {
        response.ContentType = "application/json";
        // Serializing to a byte array first gives the exact length, which is set before the body
        // is written.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, JsonDefaults.Options);
        response.ContentLength64 = bytes.Length;
        await response.OutputStream.WriteAsync(bytes);
    }

    private static string GenerateSecret()
    {
        var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        // 32 random bytes give 44 Base64 characters ending in one "="; stripping "+", "/" and "="
        // leaves at most 43 letters and digits, which go into a header without escaping.
        return Convert.ToBase64String(bytes).Replace("+", "").Replace("/", "").Replace("=", "");
    }

    /// <summary>
    /// Wire names are snake_case; one shape serves both code execution and save_command, and value
    /// fields that are absent deserialize as 0 or false.
    /// </summary>
    private sealed class ExecuteRequestBody
    {
        [System.Text.Json.Serialization.JsonPropertyName("tool_name")]
        public string? ToolName { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("code")]
        public string? Code { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("usings")]
        public List<string>? Usings { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("timeout_ms")]
        public int TimeoutMs { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("trusted")]
        public bool Trusted { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("self_managed_transaction")]
        public bool SelfManagedTransaction { get; set; }

        // save_command fields
        [System.Text.Json.Serialization.JsonPropertyName("name")]
        public string? Name { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("interactive_code")]
        public string? InteractiveCode { get; set; }

        [System.Text.Json.Serialization.JsonPropertyName("command_id")]
        public string? CommandId { get; set; }
    }

    /// <summary>
    /// Request body for the native Grasshopper local HTTP route. <c>op</c> is one of
    /// search, create, read, edit, open, save, new, show, hide and is mapped to a
    /// <see cref="GrasshopperToolKind"/> by <see cref="TryMapOp"/>.
    /// </summary>
    private sealed class GrasshopperRouteRequest
    {
        [System.Text.Json.Serialization.JsonPropertyName("op")]
        public string? Op { get; set; }

        /// <summary>
        /// When absent, Input is a default JsonElement whose ValueKind is Undefined, passed as is
        /// to TryPrepare.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("input")]
        public JsonElement Input { get; set; }

        /// <summary>
        /// Missing means 0, which selects the default Grasshopper timeout.
        /// </summary>
        [System.Text.Json.Serialization.JsonPropertyName("timeout_ms")]
        public int TimeoutMs { get; set; }
    }
}
