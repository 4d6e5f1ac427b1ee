// Stand-in for the remote Almetec backend (sign-in, usage, agent stream, compaction, and the
// fire-and-forget routes). Every answer is computed from the request; state lives in memory.
//
// Start: dotnet run --project stubs/AlmetecServer [port]   (or ALMETEC_STUB_PORT; default 8000,
// 0 = any free port). Listens on 127.0.0.1 and prints "Listening on http://127.0.0.1:<port>".
// Environment:
//   ALMETEC_STUB_ACCOUNTS       accounts as "email:password;email2:password2"
//   ALMETEC_STUB_ACCOUNTS_FILE  file with one "email:password" per line
//   ALMETEC_STUB_ACCESS_TTL     access token lifetime in seconds (default 3600)
//   ALMETEC_STUB_REFRESH_TTL    refresh token lifetime in seconds (default 2592000)
//   ALMETEC_STUB_COMPACT_CHARS  history size (characters of the messages JSON) above which
//                               /v1/messages compacts first (default 400000)
// Agent: a user message line "/tool <name> <json input>", also right after the client's
// "[User Guidance]: " prefix (JSON may run over several lines, up to the next "/tool" line), asks
// for that client tool; tool results get a reply quoting them; any other prompt gets a reply
// built from the prompt and a summary of the context's attachments.
// Test routes: POST /stub/usage {"email","credit_balance","next_expiration"?} sets an account's
// usage (accounts start unpaid, and /v1/messages refuses an unpaid account); POST /stub/expire drops all access tokens; GET /stub/records lists what undo, feedback,
// selection-context and /v1/commands received.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

static string Env(string key, string fallback) =>
    Environment.GetEnvironmentVariable(key) is { Length: > 0 } v ? v : fallback;

var port = args.FirstOrDefault() ?? Env("ALMETEC_STUB_PORT", "8000");
var accessTtl = int.Parse(Env("ALMETEC_STUB_ACCESS_TTL", "3600"));
var refreshTtl = int.Parse(Env("ALMETEC_STUB_REFRESH_TTL", "2592000"));
var compactChars = int.Parse(Env("ALMETEC_STUB_COMPACT_CHARS", "400000"));

var accounts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
var accountText = Env("ALMETEC_STUB_ACCOUNTS", "").Replace(';', '\n');
if (Env("ALMETEC_STUB_ACCOUNTS_FILE", "") is { Length: > 0 } accountFile)
    accountText += "\n" + File.ReadAllText(accountFile);
foreach (var line in accountText.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
    if (line.IndexOf(':') is > 0 and var colon)
        accounts[line[..colon]] = line[(colon + 1)..];
if (accounts.Count == 0)
    Console.Error.WriteLine("No accounts configured (ALMETEC_STUB_ACCOUNTS / ALMETEC_STUB_ACCOUNTS_FILE).");

var plain = new JsonSerializerOptions();
var accessTokens = new ConcurrentDictionary<string, (string Email, DateTime Expires)>();
var refreshTokens = new ConcurrentDictionary<string, (string Email, DateTime Expires)>();
var usage = new ConcurrentDictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase);
var commands = new ConcurrentDictionary<string, JsonNode?>();
var records = new List<JsonObject>();

IResult Json(object body, int status = 200) => Results.Json(body, plain, statusCode: status);
IResult Unauthorized() => Json(new { detail = "Invalid or expired token" }, 401);
IResult Invalid(string field) => Json(new { detail = new[] { new { loc = new[] { "body", field }, msg = "Field required" } } }, 422);
string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_');

string? Who(HttpRequest req)
{
    var header = req.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && accessTokens.TryGetValue(header[7..], out var t) && t.Expires > DateTime.UtcNow
        ? t.Email : null;
}

IResult TokenPair(string email)
{
    var (access, refresh) = (NewToken(), NewToken());
    accessTokens[access] = (email, DateTime.UtcNow.AddSeconds(accessTtl));
    refreshTokens[refresh] = (email, DateTime.UtcNow.AddSeconds(refreshTtl));
    return Json(new { access_token = access, refresh_token = refresh, expires_in = accessTtl, refresh_expires_in = refreshTtl, token_type = "bearer" });
}

static async Task<JsonNode?> ReadJson(HttpRequest req)
{
    try { return JsonNode.Parse(await new StreamReader(req.Body).ReadToEndAsync()); }
    catch (JsonException) { return null; }
}

static string? Str(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

static bool IsToolResults(JsonNode? msg) =>
    msg?["content"] is JsonArray blocks && blocks.Any(b => Str(b?["type"]) == "tool_result");

static JsonNode? Gunzip(string? base64)
{
    try
    {
        using var zip = new GZipStream(new MemoryStream(Convert.FromBase64String(base64!)), CompressionMode.Decompress);
        return JsonNode.Parse(zip);
    }
    catch (Exception) { return null; }
}

object ContextUsage(int chars) => new
{
    context_tokens = chars / 4,
    context_window = compactChars / 4,
    percent = Math.Round(100.0 * chars / compactChars, 1)
};

// Keeps the newest messages from the last plain user prompt on, behind a note of what was dropped;
// null when nothing precedes that prompt.
static (JsonArray Kept, int Dropped)? Compact(JsonArray msgs)
{
    for (var i = msgs.Count - 1; i > 0; i--)
    {
        if (Str(msgs[i]?["role"]) != "user" || IsToolResults(msgs[i])) continue;
        var chars = msgs.Take(i).Sum(m => m?.ToJsonString().Length ?? 0);
        var kept = new JsonArray(new JsonObject
        {
            ["role"] = "user",
            ["content"] = $"[Compacted by the stand-in: the {i} oldest messages ({chars} characters) were dropped.]"
        });
        foreach (var m in msgs.Skip(i)) kept.Add(m?.DeepClone());
        return (kept, i);
    }
    return null;
}

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
var app = builder.Build();
app.Urls.Add($"http://127.0.0.1:{port}");

app.MapPost("/auth/login", async (HttpRequest req) =>
{
    var body = await ReadJson(req);
    var email = Str(body?["email"]);
    return email != null && accounts.TryGetValue(email, out var pw) && pw == Str(body?["password"])
        ? TokenPair(accounts.Keys.First(k => k.Equals(email, StringComparison.OrdinalIgnoreCase)))
        : Json(new { detail = "Invalid email or password" }, 401);
});

app.MapPost("/auth/refresh", (HttpRequest req) =>
    req.Cookies["refresh_token"] is { } token && refreshTokens.TryRemove(token, out var r) && r.Expires > DateTime.UtcNow
        ? TokenPair(r.Email)
        : Json(new { detail = "Invalid or expired refresh token" }, 401));

app.MapGet("/auth/me", (HttpRequest req) => Who(req) is { } email ? Json(new { email }) : Unauthorized());

app.MapGet("/usage/current", (HttpRequest req) => Who(req) is not { } email ? Unauthorized()
    : usage.TryGetValue(email, out var u) ? Json(u) : Json(new { credit_balance = 0, next_expiration = (object?)null }));

app.MapPost("/stub/usage", async (HttpRequest req) =>
{
    var body = await ReadJson(req);
    if (Str(body?["email"]) is not { } email || !accounts.ContainsKey(email)) return Json(new { detail = "Unknown account" }, 404);
    var u = new JsonObject
    {
        ["credit_balance"] = body!["credit_balance"]?.DeepClone() ?? 0,
        ["next_expiration"] = body["next_expiration"]?.DeepClone()
    };
    usage[email] = u;
    return Json(u);
});

app.MapPost("/stub/expire", () =>
{
    var count = accessTokens.Count;
    accessTokens.Clear();
    return Json(new { expired = count });
});

app.MapGet("/stub/records", () => { lock (records) return Json(records.ToArray()); });

async Task<IResult> Record(HttpRequest req, string kind)
{
    if (Who(req) is not { } email) return Unauthorized();
    var body = await ReadJson(req);
    var rec = new JsonObject { ["kind"] = kind, ["email"] = email, ["method"] = req.Method, ["path"] = req.Path.Value };
    foreach (var (key, value) in req.RouteValues) rec[key] = value?.ToString();
    foreach (var (key, value) in req.Query)
        rec[key] = bool.TryParse(value, out var b) ? JsonValue.Create(b) : JsonValue.Create(value.ToString());
    if (kind == "selection-context" && body is JsonObject payload)
        rec["geometry"] = payload.Select(p => Gunzip(Str(p.Value))).FirstOrDefault(g => g != null);
    var status = 200;
    if (kind == "command" && Str(body?["commandId"]) is { } newId) commands[newId] = body?.DeepClone();
    if (kind == "command-delete") status = commands.TryRemove(rec["commandId"]!.ToString(), out _) ? 200 : 404;
    rec["body"] = body;
    rec["status"] = status;
    lock (records) records.Add(rec);
    return Json(rec, status);
}

foreach (var kind in new[] { "undo", "feedback", "selection-context" })
    app.MapPost($"/v1/agentic/{{platform}}/{kind}/{{id}}", (HttpRequest req) => Record(req, kind));
app.MapPost("/v1/commands", (HttpRequest req) => Record(req, "command"));
app.MapDelete("/v1/commands/{commandId}", (HttpRequest req) => Record(req, "command-delete"));

app.MapPost("/v1/messages/compact", async (HttpRequest req) =>
{
    if (Who(req) is null) return Unauthorized();
    if ((await ReadJson(req))?["messages"] is not JsonArray msgs) return Invalid("messages");
    var compacted = Compact(msgs);
    return Json(new
    {
        compacted = compacted != null,
        messages = compacted?.Kept ?? new JsonArray(),
        dropped_messages = compacted?.Dropped ?? 0,
        context_before = ContextUsage(msgs.ToJsonString().Length)
    });
});

var toolLine = new Regex(@"^[ \t]*(?:\[User Guidance\]:[ \t]*)?/tool[ \t]+(\S+)(.*?)(?=^[ \t]*/tool[ \t]|\z)", RegexOptions.Multiline | RegexOptions.Singleline);

app.MapPost("/v1/messages", async (HttpContext ctx) =>
{
    if (Who(ctx.Request) is null) { await Unauthorized().ExecuteAsync(ctx); return; }
    var body = await ReadJson(ctx.Request);
    if (body?["messages"] is not JsonArray msgs || msgs.Count == 0) { await Invalid("messages").ExecuteAsync(ctx); return; }
    var model = Str(body["modelName"] ?? body["model_name"]) ?? "almetec-stand-in";
    var agent = Str(body["agentName"] ?? body["agent_name"]);
    var supportsCompaction = (body["context"]?["supportsCompaction"] ?? body["context"]?["supports_compaction"]) is not JsonValue sc
        || !sc.TryGetValue<bool>(out var yes) || yes;

    var res = ctx.Response;
    res.ContentType = "text/event-stream";
    res.Headers.CacheControl = "no-cache";
    async Task Send(string name, object data)
    {
        await res.WriteAsync($"event: {name}\ndata: {JsonSerializer.Serialize(data, plain)}\n\n");
        await res.Body.FlushAsync();
    }

    // Credits are the backend's own check: an unpaid account (no balance set through /stub/usage)
    // is refused, as the service refuses an account with no credits left.
    var balance = usage.TryGetValue(Who(ctx.Request)!, out var paid) ? paid["credit_balance"]?.ToString() : null;
    if (!decimal.TryParse(balance, System.Globalization.CultureInfo.InvariantCulture, out var credits) || credits <= 0)
    {
        await Send("error", new { error_code = "USAGE_LIMIT_EXCEEDED", message = "No credits left on this account." });
        return;
    }

    await Send("message_created", new { message_id = Guid.NewGuid() });

    var size = msgs.ToJsonString().Length;
    if (size > compactChars && supportsCompaction && Compact(msgs) is { } compacted)
    {
        var before = ContextUsage(size);
        await Send("compaction_started", new { reason = "threshold", context_before = before });
        await Send("context_compacted", new { messages = compacted.Kept, reason = "threshold", context_before = before });
        msgs = compacted.Kept;
        size = msgs.ToJsonString().Length;
    }
    var context = ContextUsage(size);

    var content = msgs[^1]?["content"];
    var blocks = content as JsonArray ?? new JsonArray();
    var text = Str(content) ?? string.Join("\n", blocks.Where(b => Str(b?["type"]) == "text").Select(b => Str(b?["text"])));
    string reply;
    if (IsToolResults(msgs[^1]))
    {
        var toolUses = msgs.Select(m => m?["content"]).OfType<JsonArray>().SelectMany(a => a).ToList();
        reply = string.Concat(blocks.Where(b => Str(b?["type"]) == "tool_result").Select(b =>
        {
            var id = Str(b?["tool_use_id"]);
            var name = Str(toolUses.LastOrDefault(u => Str(u?["type"]) == "tool_use" && Str(u?["id"]) == id)?["name"]) ?? "unknown tool";
            var failed = b?["is_error"] is JsonValue e && e.TryGetValue<bool>(out var isError) && isError;
            var result = Str(b?["content"]) ?? b?["content"]?.ToJsonString();
            return $"{name} ({id}) {(failed ? "failed" : "returned")}:\n{result}\n\n";
        }));
        if (text.Length > 0) reply += $"Noted: {text}\n";
    }
    else if (toolLine.Matches(text) is { Count: > 0 } calls)
    {
        var uses = new List<JsonObject>();
        foreach (Match call in calls)
        {
            var name = call.Groups[1].Value;
            var raw = call.Groups[2].Value.Trim();
            JsonNode? input;
            try { input = raw.Length == 0 ? new JsonObject() : JsonNode.Parse(raw); }
            catch (JsonException ex) { input = null; raw = ex.Message; }
            if (input is not JsonObject)
            {
                await Send("error", new { error_code = "INVALID_REQUEST", message = $"Input for tool {name} must be a JSON object: {raw}" });
                return;
            }
            var id = "toolu_" + Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
            await Send("tool_call", new { tool_name = name, input });
            uses.Add(new JsonObject { ["type"] = "tool_use", ["id"] = id, ["name"] = name, ["input"] = input });
        }
        await Send("tool_use_end", new
        {
            assistant_message = new { role = "assistant", content = uses },
            tool_uses = uses,
            model,
            agent_name = agent,
            context
        });
        return;
    }
    else
    {
        var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
        reply = $"Stand-in reply to \"{text}\": {words} words, {text.Length} characters, message {msgs.Count} of this conversation.";
        if (body["context"]?["attachments"] is JsonObject att)
            reply += "\nAttachments: " + string.Join("; ", att.Where(p => p.Value != null).Select(p => p.Value is JsonArray images && p.Key == "images"
                ? "images: " + string.Join(", ", images.Select(i => $"{Str(i?["media_type"])} {Str(i?["file_name"]) ?? Str(i?["source"])} ({Str(i?["data"])?.Length} base64 characters)"))
                : $"{p.Key}: {Str(p.Value) ?? p.Value!.ToJsonString()}"));
    }

    foreach (var chunk in reply.Chunk(reply.Length / 4 + 1))
        await Send("stream_delta", new { delta = new string(chunk) });
    await Send("turn_complete", new { text = reply, stop_reason = "completed", model, agent_name = agent, context });
});

await app.StartAsync();
Console.WriteLine($"Listening on {app.Urls.First()}");
await app.WaitForShutdownAsync();
