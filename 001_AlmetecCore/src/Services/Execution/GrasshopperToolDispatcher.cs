/*
 * Turns Grasshopper tool requests into deferred operations and runs them, returning status-tagged
 * JSON envelopes. TryPrepare switches on the tool kind, checks the JsonElement input and, where
 * needed, deserializes it into a graph, a diff or a document request. It then wraps a closure over
 * the matching ...Async method in a GrasshopperPreparedOp, which the caller invokes later with its
 * own cancellation token. Create, edit, open, save and new run through RunLatchedAsync, which
 * shares one ExecutionStateTracker, so a mutation started while another holds the latch returns
 * Busy; search, read, show and hide bypass it. A service left null makes its tools report
 * Unsupported, at the latest when the op runs.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Almetec.Core.Constants;
using Almetec.Core.Models.Grasshopper;
using Almetec.Core.Services.Grasshopper;

namespace Almetec.Core.Services.Execution;

/// <summary>
/// Deserializes, validates, and executes the structured Grasshopper tools
/// (create / search / read / edit). Responses are explicit JSON protocol
/// error objects rather than exceptions; pure validation has no SDK
/// dependency. Execution delegates to the reader / builder / editor.
/// </summary>
public sealed class GrasshopperToolDispatcher
{
    /// <summary>
    /// Responses returned when the service backing a tool is unavailable.
    /// </summary>
    private const string SearchUnsupportedMessage = "Grasshopper is not supported on this platform. search_gh_components requires Rhino 8 with Grasshopper.";
    private const string CreateUnsupportedMessage = "Grasshopper is not supported on this platform. create_grasshopper_definition requires Rhino 8 with Grasshopper.";
    private const string ReadUnsupportedMessage = "Grasshopper is not supported on this platform. read_grasshopper_canvas requires Rhino 8 with Grasshopper.";
    private const string EditUnsupportedMessage = "Grasshopper is not supported on this platform. edit_grasshopper_definition requires Rhino 8 with Grasshopper.";
    private const string DocumentUnsupportedMessage = "Grasshopper is not supported on this platform. Grasshopper document ops require Rhino 8 with Grasshopper.";

    /// <summary>
    /// Every service is optional, and a null one makes its tools answer with an Unsupported result
    /// instead of throwing. The document service alone backs five kinds: open, save, new, show and
    /// hide.
    /// </summary>
    private readonly IGrasshopperGraphBuilder? _graphBuilder;
    private readonly ICanvasReader? _canvasReader;
    private readonly IGrasshopperGraphEditor? _graphEditor;
    private readonly IGrasshopperComponentSearch? _componentSearch;
    private readonly IGrasshopperDocumentService? _documentService;
    /// <summary>
    /// How long one mutation may hold the latch before the lease releases it; the default of 600000
    /// ms is ten minutes.
    /// </summary>
    private readonly TimeSpan _mutationLatchLease;

    /// <summary>
    /// Serializes mutating (create / edit / open / save / new) prepared ops.
    /// Read-only ops (search / read / show / hide) stay off this latch so a
    /// stuck mutation never blocks canvas reads or window toggles.
    /// </summary>
    private readonly ExecutionStateTracker _mutationInProgress = new();

    public GrasshopperToolDispatcher(IGrasshopperGraphBuilder? graphBuilder = null, ICanvasReader? canvasReader = null, IGrasshopperGraphEditor? graphEditor = null, IGrasshopperComponentSearch? componentSearch = null, IGrasshopperDocumentService? documentService = null, TimeSpan? mutationLatchLease = null)
    {
        _graphBuilder = graphBuilder;
        _canvasReader = canvasReader;
        _graphEditor = graphEditor;
        _componentSearch = componentSearch;
        _documentService = documentService;
        _mutationLatchLease = mutationLatchLease ?? TimeSpan.FromMilliseconds(600000);

        // Zero or negative leases and anything above int.MaxValue milliseconds (about 24.8 days)
        // are rejected here, because CancellationTokenSource cannot take such a delay; checking
        // once here keeps RunLatchedAsync from throwing on each mutation.
        if (_mutationLatchLease <= TimeSpan.Zero || _mutationLatchLease.TotalMilliseconds > int.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(mutationLatchLease), _mutationLatchLease, "mutationLatchLease must be a finite positive duration within CancellationTokenSource limits.");
        }
    }

    /// <summary>
    /// Mutating vs read-only classification: create / edit and the document
    /// open / save / new ops are mutating; search / read / show / hide only
    /// read canvas or component state.
    /// </summary>
    public static bool IsMutating(GrasshopperToolKind kind) =>
        kind == GrasshopperToolKind.CreateDefinition ||
        kind == GrasshopperToolKind.EditDefinition ||
        kind is GrasshopperToolKind.OpenDocument or GrasshopperToolKind.SaveDocument or GrasshopperToolKind.NewDocument;

    /// <summary>
    /// Validates and deserializes the tool input into a deferred op the
    /// executor will drive/await later. Pure: no SDK, no execution. False +
    /// error is a structured protocol/capability failure (not a thrown
    /// exception) — the caller surfaces it through the normal result path.
    /// </summary>
    public bool TryPrepare(GrasshopperToolKind kind, JsonElement input, [NotNullWhen(true)] out GrasshopperPreparedOp? prepared, [NotNullWhen(false)] out GrasshopperToolResult? error)
    {
        // Both outs start null, so on every return the unused one stays null and each case sets
        // only the one that matches its outcome.
        prepared = null;
        error = null;
        switch (kind)
        {
            case GrasshopperToolKind.SearchComponents:
                // Undefined and Null fail this check too, so a missing input is rejected here,
                // while the search service itself is not checked until the op runs.
                if (input.ValueKind != JsonValueKind.Object)
                {
                    error = GrasshopperToolResult.Protocol("search requires a non-null 'input' object");
                    return false;
                }

                // A copy of the input element is captured and is deserialized only when the op
                // runs. For this reason an invalid query is reported at execution time, not during
                // preparation.
                JsonElement searchInput = input.Clone();
                // The clone taken above detaches the element from its parent JsonDocument, which
                // the caller may dispose before the deferred op runs.
                prepared = new GrasshopperPreparedOp(kind, ct => SearchComponentsAsync(searchInput, ct));
                return true;
            case GrasshopperToolKind.ReadCanvas:
                // Read takes no payload: input is ignored entirely, and only the reader's presence
                // is checked.
                if (!TryPrepareRead(out error))
                {
                    return false;
                }

                // ReadCanvasAsync already matches the op delegate's signature, so it is passed as
                // a method group rather than a closure.
                prepared = new GrasshopperPreparedOp(kind, ReadCanvasAsync);
                return true;
            case GrasshopperToolKind.CreateDefinition:
                // Unlike search, create and edit deserialize at prepare time, so a bad graph or
                // diff is reported before anything runs and the op captures the already-parsed
                // object.
                if (IsMissingInput(input))
                {
                    error = GrasshopperToolResult.Protocol("create requires a non-null 'input' graph payload");
                    return false;
                }

                if (!TryPrepareCreate(input, out NormalizedGraph? graph, out error))
                {
                    return false;
                }
                prepared = new GrasshopperPreparedOp(kind, ct => CreateAsync(graph!, ct));
                return true;
            case GrasshopperToolKind.EditDefinition:
                if (IsMissingInput(input))
                {
                    error = GrasshopperToolResult.Protocol("edit requires a non-null 'input' diff payload");
                    return false;
                }

                if (!TryPrepareEdit(input, out NormalizedGraphDiff? diff, out error))
                {
                    return false;
                }
                prepared = new GrasshopperPreparedOp(kind, ct => EditAsync(diff!, ct));
                return true;
            case GrasshopperToolKind.OpenDocument:
                // The trimmed path and the force flag are captured by value now, so later changes
                // to the input JSON cannot reach the op.
                if (!TryPrepareOpen(input, out string? openPath, out bool force, out error))
                {
                    return false;
                }
                prepared = new GrasshopperPreparedOp(kind, ct => OpenDocumentAsync(openPath!, force, ct));
                return true;
            case GrasshopperToolKind.SaveDocument:
                if (!TryPrepareSave(input, out string? savePath, out bool overwrite, out error))
                {
                    return false;
                }
                // savePath may stay null, and SaveDocumentAsync hands that null straight to the
                // service for a save without a new path.
                prepared = new GrasshopperPreparedOp(kind, ct => SaveDocumentAsync(savePath, overwrite, ct));
                return true;
            case GrasshopperToolKind.NewDocument:
                // New, show and hide share one validator; only the op name in its error message
                // differs.
                if (!TryPrepareNoInputOp("new", input, out error))
                {
                    return false;
                }
                prepared = new GrasshopperPreparedOp(kind, NewDocumentAsync);
                return true;
            case GrasshopperToolKind.ShowEditor:
                if (!TryPrepareNoInputOp("show", input, out error))
                {
                    return false;
                }
                prepared = new GrasshopperPreparedOp(kind, ShowEditorAsync);
                return true;
            case GrasshopperToolKind.HideEditor:
                if (!TryPrepareNoInputOp("hide", input, out error))
                {
                    return false;
                }
                prepared = new GrasshopperPreparedOp(kind, HideEditorAsync);
                return true;
            default:
                // Any other enum value, including an undefined integer cast to the enum, ends here
                // as a protocol error.
                error = GrasshopperToolResult.Protocol("Unknown op");
                return false;
        }
    }

    /// <summary>
    /// Undefined covers an absent property or a default JsonElement, and Null covers an explicit
    /// JSON null; other kinds, such as an empty string or an array, count as present.
    /// </summary>
    private static bool IsMissingInput(JsonElement input) => input.ValueKind == JsonValueKind.Undefined || input.ValueKind == JsonValueKind.Null;

    public async Task<GrasshopperToolResult> SearchComponentsAsync(JsonElement input, CancellationToken ct)
    {
        // The service check comes first, so with no search service even an empty or malformed
        // query answers Unsupported.
        if (_componentSearch == null)
        {
            return GrasshopperToolResult.Unsupported(SearchUnsupportedMessage);
        }

        SearchGhComponentsRequest? request;
        // Only JsonException and NotSupportedException are caught, and both are treated like a
        // missing query, so the caller gets one message whatever went wrong in the JSON; other
        // exception types propagate.
        try
        {
            request = JsonSerializer.Deserialize<SearchGhComponentsRequest>(input, JsonDefaults.Options);
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            request = null;
        }

        // A whitespace-only query fails here exactly as a failed parse does.
        if (request == null || string.IsNullOrWhiteSpace(request.Query))
        {
            return GrasshopperToolResult.Protocol("search_gh_components requires a non-empty 'query'.");
        }

        // This catch has no filter, so a cancellation during the search also comes back as an
        // Execution result rather than an exception.
        try
        {
            return GrasshopperToolResult.Ok(await _componentSearch.SearchAsync(request.Query, request.Category, ct).ConfigureAwait(false));
        }
        catch (Exception exception)
        {
            return GrasshopperToolResult.Execution("Grasshopper component search failed: " + exception.Message);
        }
    }

    public bool TryPrepareCreate(JsonElement input, [NotNullWhen(true)] out NormalizedGraph? graph, [NotNullWhen(false)] out GrasshopperToolResult? error)
    {
        graph = null;
        error = null;
        // The service is checked before the payload, so without a builder the answer is
        // Unsupported even for malformed input.
        if (_graphBuilder == null)
        {
            error = GrasshopperToolResult.Unsupported(CreateUnsupportedMessage);
            return false;
        }

        // Example: the JSON literal null deserializes to null and yields "Invalid Grasshopper
        // graph payload: deserialized to null."; TryPrepare's IsMissingInput check stops that case
        // earlier, but this method is public and can be called directly.
        if (!TryDeserialize(input, out graph, out string? payloadError))
        {
            error = GrasshopperToolResult.Protocol("Invalid Grasshopper graph payload: " + payloadError + ".");
            return false;
        }

        return true;
    }

    public async Task<GrasshopperToolResult> CreateAsync(NormalizedGraph graph, CancellationToken ct)
    {
        // Checked again because CreateAsync is public and can be called without TryPrepareCreate.
        if (_graphBuilder == null)
        {
            return GrasshopperToolResult.Unsupported(CreateUnsupportedMessage);
        }

        // ct goes to the builder only and the lease token is not passed in, so lease expiry frees
        // the latch without cancelling the build.
        return await RunMutationAsync(() => _graphBuilder.BuildAsync(graph, ct)).ConfigureAwait(false);
    }

    public bool TryPrepareRead([NotNullWhen(false)] out GrasshopperToolResult? error)
    {
        error = null;
        if (_canvasReader == null)
        {
            error = GrasshopperToolResult.Unsupported(ReadUnsupportedMessage);
            return false;
        }

        return true;
    }

    public async Task<GrasshopperToolResult> ReadCanvasAsync(CancellationToken ct)
    {
        if (_canvasReader == null)
        {
            return GrasshopperToolResult.Unsupported(ReadUnsupportedMessage);
        }

        // There is no try/catch, so exceptions from the reader, cancellation included, reach the
        // caller, unlike search.
        CanvasSnapshot snapshot = await _canvasReader.ReadActiveCanvasAsync(ct).ConfigureAwait(false);
        // The snapshot is serialized with the shared JsonDefaults options and always returned as
        // Ok.
        return GrasshopperToolResult.Ok(JsonSerializer.Serialize(snapshot, JsonDefaults.Options));
    }

    public bool TryPrepareEdit(JsonElement input, [NotNullWhen(true)] out NormalizedGraphDiff? diff, [NotNullWhen(false)] out GrasshopperToolResult? error)
    {
        diff = null;
        error = null;
        if (_graphEditor == null)
        {
            error = GrasshopperToolResult.Unsupported(EditUnsupportedMessage);
            return false;
        }

        // The diff is parsed once here and captured by the op, so EditAsync receives the typed
        // object rather than JSON.
        if (!TryDeserialize(input, out diff, out string? payloadError))
        {
            error = GrasshopperToolResult.Protocol("Invalid Grasshopper diff payload: " + payloadError + ".");
            return false;
        }

        return true;
    }

    public async Task<GrasshopperToolResult> EditAsync(NormalizedGraphDiff diff, CancellationToken ct)
    {
        if (_graphEditor == null)
        {
            return GrasshopperToolResult.Unsupported(EditUnsupportedMessage);
        }

        // Editor exceptions are caught neither here nor in RunMutationAsync; they propagate after
        // RunLatchedAsync's finally releases the latch.
        return await RunMutationAsync(() => _graphEditor.ApplyDiffAsync(diff, ct)).ConfigureAwait(false);
    }

    public bool TryPrepareOpen(JsonElement input, [NotNullWhen(true)] out string? path, out bool force, [NotNullWhen(false)] out GrasshopperToolResult? error)
    {
        path = null;
        force = false;
        error = null;
        if (IsMissingInput(input) || input.ValueKind != JsonValueKind.Object)
        {
            error = GrasshopperToolResult.Protocol("open requires a non-null 'input' object with 'path'");
            return false;
        }

        // payloadError is null when parsing succeeded but the path is blank, hence the fallback;
        // for example, a path of two spaces gives "open requires a non-empty 'path': missing
        // path.".
        if (!TryDeserialize(input, out GrasshopperDocumentOpenRequest? request, out string? payloadError) || request == null || string.IsNullOrWhiteSpace(request.Path))
        {
            error = GrasshopperToolResult.Protocol("open requires a non-empty 'path': " + (payloadError ?? "missing path") + ".");
            return false;
        }

        // Trimming before the extension check means surrounding spaces neither fail the check nor
        // reach the service.
        string candidate = request.Path.Trim();
        if (!GrasshopperDocumentPolicy.IsSupportedExtension(candidate))
        {
            error = GrasshopperToolResult.Protocol(GrasshopperDocumentPolicy.UnsupportedExtensionMessage(candidate));
            return false;
        }

        // The extension is checked before the service, so a bad extension is reported as a
        // protocol error even where document ops are unsupported.
        if (!TryPrepareDocumentService(out error))
        {
            return false;
        }

        path = candidate;
        force = request.Force;
        return true;
    }

    public bool TryPrepareSave(JsonElement input, out string? path, out bool overwrite, [NotNullWhen(false)] out GrasshopperToolResult? error)
    {
        path = null;
        overwrite = false;
        error = null;
        // A missing input still requires the document service; path stays null and overwrite stays
        // false.
        if (IsMissingInput(input))
        {
            return TryPrepareDocumentService(out error); // same-path save defaults
        }

        if (input.ValueKind != JsonValueKind.Object)
        {
            error = GrasshopperToolResult.Protocol("save 'input' must be an object when provided");
            return false;
        }

        if (!TryDeserialize(input, out GrasshopperDocumentSaveRequest? request, out string? payloadError) || request == null)
        {
            error = GrasshopperToolResult.Protocol("Invalid save payload: " + (payloadError ?? "deserialized to null") + ".");
            return false;
        }

        // A blank or whitespace path is treated like no path at all, so it falls back to the
        // same-path save instead of failing.
        string? candidate = string.IsNullOrWhiteSpace(request.Path) ? null : request.Path.Trim();
        if (candidate != null && !GrasshopperDocumentPolicy.IsSupportedExtension(candidate))
        {
            error = GrasshopperToolResult.Protocol(GrasshopperDocumentPolicy.UnsupportedExtensionMessage(candidate));
            return false;
        }

        if (!TryPrepareDocumentService(out error))
        {
            return false;
        }

        path = candidate;
        overwrite = request.Overwrite;
        return true;
    }

    public bool TryPrepareNoInputOp(string opName, JsonElement input, [NotNullWhen(false)] out GrasshopperToolResult? error)
    {
        error = null;
        // An absent input, null or any object passes, and the object's properties are never read;
        // an array or a string fails with, for example, "hide does not accept a non-object
        // 'input'".
        if (!IsMissingInput(input) && input.ValueKind != JsonValueKind.Object)
        {
            error = GrasshopperToolResult.Protocol(opName + " does not accept a non-object 'input'");
            return false;
        }

        return TryPrepareDocumentService(out error);
    }

    private bool TryPrepareDocumentService([NotNullWhen(false)] out GrasshopperToolResult? error)
    {
        error = null;
        if (_documentService == null)
        {
            error = GrasshopperToolResult.Unsupported(DocumentUnsupportedMessage);
            return false;
        }

        return true;
    }

    /// <summary>
    /// These three document operations go through the latch; the two window toggles below do not.
    /// </summary>
    public Task<GrasshopperToolResult> OpenDocumentAsync(string path, bool force, CancellationToken ct) =>
        RunDocumentMutationAsync(service => service.OpenAsync(path, force, ct));

    public Task<GrasshopperToolResult> SaveDocumentAsync(string? path, bool overwrite, CancellationToken ct) =>
        RunDocumentMutationAsync(service => service.SaveAsync(path, overwrite, ct));

    public Task<GrasshopperToolResult> NewDocumentAsync(CancellationToken ct) =>
        RunDocumentMutationAsync(service => service.NewAsync(ct));

    public Task<GrasshopperToolResult> ShowEditorAsync(CancellationToken ct) =>
        RunEditorToggleAsync("show", service => service.ShowAsync(ct));

    public Task<GrasshopperToolResult> HideEditorAsync(CancellationToken ct) =>
        RunEditorToggleAsync("hide", service => service.HideAsync(ct));

    /// <summary>
    /// Serializes Grasshopper tool mutations within this dispatcher. The
    /// latch carries its own finite cancellation lease: if the work never
    /// returns, the lease expiry releases the latch so later mutations are
    /// not blocked for the whole session. The stuck work may still be
    /// running; callers must not assume zero concurrency after a timeout.
    /// </summary>
    private async Task<GrasshopperToolResult> RunLatchedAsync(Func<Task<GrasshopperToolResult>> work)
    {
        // TryBegin does not wait: while another mutation holds the latch this call returns Busy at
        // once and the work never starts. mutationId is handed to both release paths below.
        if (!_mutationInProgress.TryBegin(out long mutationId))
        {
            return GrasshopperToolResult.Busy("Another Grasshopper mutation is still in progress");
        }

        // The timer starts when the source is constructed, so the lease counts from the moment the
        // latch is taken.
        using var mutationLease = new CancellationTokenSource(_mutationLatchLease);
        using CancellationTokenRegistration releaseOnLeaseExpiry = mutationLease.Token.Register(
            static state =>
            {
                // The lambda is static and captures nothing, so the tracker and id arrive through
                // the state tuple.
                var (tracker, id) = ((ExecutionStateTracker, long))state!;
                tracker.Complete(id);
            },
            (_mutationInProgress, mutationId));

        try
        {
            // Exceptions from work are not caught here; they propagate after the finally releases
            // the latch.
            return await work().ConfigureAwait(false);
        }
        finally
        {
            // The latch is released on every exit path; once the method returns, the using
            // declarations dispose the registration and the source, so the lease timer no longer
            // acts for this run.
            _mutationInProgress.Complete(mutationId);
        }
    }

    /// <summary>
    /// Build and edit results are turned into envelopes inside the latched work, so serialization
    /// also happens while the latch is held.
    /// </summary>
    private Task<GrasshopperToolResult> RunMutationAsync(Func<Task<GraphBuildResult>> work) =>
        RunLatchedAsync(async () => FromBuildResult(await work().ConfigureAwait(false)));

    /// <summary>
    /// Adapts a document-service op to the structured envelope under the
    /// mutation latch. Exceptions other than cancellation are wrapped into
    /// execution results; OperationCanceledException propagates to the caller.
    /// </summary>
    private Task<GrasshopperToolResult> RunDocumentMutationAsync(Func<IGrasshopperDocumentService, Task<GrasshopperDocumentOpResult>> work)
    {
        // Checked before the latch, so an absent service never takes or blocks it.
        if (_documentService == null)
        {
            return Task.FromResult(GrasshopperToolResult.Unsupported(DocumentUnsupportedMessage));
        }

        return RunLatchedAsync(async () =>
        {
            // OperationCanceledException is let through so the caller can tell cancellation from
            // failure; RunLatchedAsync's finally still releases the latch in that case.
            try
            {
                GrasshopperDocumentOpResult result = await work(_documentService).ConfigureAwait(false);
                return FromDocumentResult(result);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                return GrasshopperToolResult.Execution("Grasshopper document operation failed: " + exception.Message);
            }
        });
    }

    /// <summary>
    /// Window show/hide is NOT latched: it does not mutate the document, so
    /// a stuck, still-running mutation can never make `show`/`hide` return
    /// Busy. Any exception is wrapped into an execution result.
    /// </summary>
    private async Task<GrasshopperToolResult> RunEditorToggleAsync(string opName, Func<IGrasshopperDocumentService, Task<GrasshopperDocumentOpResult>> work)
    {
        if (_documentService == null)
        {
            return GrasshopperToolResult.Unsupported(DocumentUnsupportedMessage);
        }

        try
        {
            GrasshopperDocumentOpResult result = await work(_documentService).ConfigureAwait(false);
            return FromDocumentResult(result);
        }
        catch (Exception exception)
        {
            // Unlike RunDocumentMutationAsync, this catch has no filter, so cancellation also
            // becomes an Execution result; opName only labels the message, as in "Grasshopper show
            // failed: ...".
            return GrasshopperToolResult.Execution($"Grasshopper {opName} failed: " + exception.Message);
        }
    }

    private static bool TryDeserialize<T>(JsonElement input, [NotNullWhen(true)] out T? value, [NotNullWhen(false)] out string? payloadError) where T : class
    {
        try
        {
            // Deserialize returns null for a JSON null literal, which becomes the payload error
            // "deserialized to null"; malformed or mismatched JSON throws instead, and that
            // exception's message becomes the error.
            value = input.Deserialize<T>(JsonDefaults.Options);
            payloadError = value == null ? "deserialized to null" : null;
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException)
        {
            value = null;
            payloadError = exception.Message;
        }

        // Other exception types propagate to the caller; a true result always comes with a
        // non-null value and a null error, matching the NotNullWhen contracts.
        return value != null;
    }

    private static GrasshopperToolResult FromBuildResult(GraphBuildResult result)
    {
        // The full result is serialized either way, and only the Success flag decides between Ok
        // and Execution, so failure details travel in the same JSON shape.
        string json = JsonSerializer.Serialize(result, JsonDefaults.Options);
        return result.Success ? GrasshopperToolResult.Ok(json) : GrasshopperToolResult.Execution(json);
    }

    /// <summary>
    /// Serializes the document result; unsuccessful results are reported as
    /// execution failures.
    /// </summary>
    private static GrasshopperToolResult FromDocumentResult(GrasshopperDocumentOpResult result)
    {
        string json = JsonSerializer.Serialize(result, JsonDefaults.Options);
        return result.Success ? GrasshopperToolResult.Ok(json) : GrasshopperToolResult.Execution(json);
    }
}

/// <summary>
/// A validated, deferred Grasshopper op. The dispatcher has already consumed
/// and normalized the input JSON; the caller drives <see cref="InvokeAsync"/>
/// and awaits the task itself.
/// </summary>
public sealed class GrasshopperPreparedOp
{
    /// <summary>
    /// A closure built by TryPrepare over already-checked input; it does nothing until InvokeAsync
    /// calls it.
    /// </summary>
    private readonly Func<CancellationToken, Task<GrasshopperToolResult>> _invoke;

    public GrasshopperPreparedOp(GrasshopperToolKind kind, Func<CancellationToken, Task<GrasshopperToolResult>> invoke)
    {
        Kind = kind;
        _invoke = invoke;
    }

    public GrasshopperToolKind Kind { get; }

    /// <summary>
    /// Lets the caller treat mutating ops differently without its own kind table; the latch itself
    /// is still enforced inside the dispatcher.
    /// </summary>
    public bool IsMutating => GrasshopperToolDispatcher.IsMutating(Kind);

    /// <summary>
    /// Each call runs the delegate anew, so invoking a create op twice builds twice; the token
    /// given here is the one the op passes to the service.
    /// </summary>
    public Task<GrasshopperToolResult> InvokeAsync(CancellationToken ct) => _invoke(ct);
}
