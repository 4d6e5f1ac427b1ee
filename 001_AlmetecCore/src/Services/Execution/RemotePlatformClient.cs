/*
 * Forwards code-execution and save-command requests to another platform instance on the local
 * machine and turns every outcome into a ToolResultBlock. Both public methods only build a typed
 * payload and pass it to SendRequestAsync. SendRequestAsync posts the payload as JSON to the
 * instance's /execute endpoint with a bearer header, through one shared HttpClient. HTTP 409,
 * connection failures, timeouts, cancellation and any other exception each become an error block.
 * That block's content is a serialized ExecutionResultPayload rather than an exception.
 */
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Almetec.Core.Constants;
using Almetec.Core.Models;
using Almetec.Core.Models.Api;

namespace Almetec.Core.Services.Execution;

/// <summary>
/// Helper class to communicate with external Almetec platform instances over HTTP.
/// </summary>
public static class RemotePlatformClient
{
    /// <summary>
    /// Sends a code execution request to a target Almetec platform instance.
    /// </summary>
    public static async Task<ToolResultBlock> ExecuteCodeAsync(
        InstanceEntry instance,
        string toolUseId,
        string code,
        List<string> usings,
        bool trusted,
        bool selfManagedTransaction,
        CancellationToken ct)
    {
        var payload = new RemoteExecuteCodeRequest
        {
            Code = code,
            Usings = usings,
            Trusted = trusted,
            SelfManagedTransaction = selfManagedTransaction,
        };

        // Unlike the save payload, this one carries no tool_name property.
        return await SendRequestAsync(instance, toolUseId, payload, ct);
    }

    /// <summary>
    /// Sends a request to save a command on the target instance.
    /// </summary>
    public static async Task<ToolResultBlock> SaveCommandAsync(
        InstanceEntry instance,
        string toolUseId,
        string name,
        string code,
        string interactiveCode,
        List<string> usings,
        string? commandId,
        CancellationToken ct)
    {
        var payload = new RemoteSaveCommandRequest
        {
            Name = name,
            Code = code,
            InteractiveCode = interactiveCode,
            Usings = usings,
            CommandId = commandId,
        };

        // This payload always carries tool_name "save_command" from its default, and is posted to
        // the same /execute endpoint as code execution.
        return await SendRequestAsync(instance, toolUseId, payload, ct);
    }

    private static async Task<ToolResultBlock> SendRequestAsync<TPayload>(
        InstanceEntry instance,
        string toolUseId,
        TPayload payload,
        CancellationToken ct)
        where TPayload : class
    {
        // Always targets the loopback address. Only the port, and the secret in the header below,
        // vary per instance.
        var url = $"http://127.0.0.1:{instance.Port}/execute";
        var json = JsonSerializer.Serialize(payload, JsonDefaults.Options);

        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };

        request.Headers.Add("Authorization", $"Bearer {instance.Secret}");

        try
        {
            var response = await SharedClient.SendAsync(request, ct);

            // 409 is reported as "busy" rather than passing the body through. This matches the 409
            // that GrasshopperRouteOutcome uses for its Busy failure kind.
            if (response.StatusCode == System.Net.HttpStatusCode.Conflict)
            {
                return ErrorResult(toolUseId, $"Target instance ({instance.Platform}:{instance.Port}) is busy executing another request.");
            }

            var responseContent = await response.Content.ReadAsStringAsync(ct);

            // Any other status passes the response body through unchanged. IsError is set only
            // from the status code, so a 200 whose body reports a failure still arrives with
            // IsError false.
            return new ToolResultBlock
            {
                ToolUseId = toolUseId,
                Content = responseContent,
                IsError = !response.IsSuccessStatusCode,
            };
        }
        catch (HttpRequestException ex) when (ex.InnerException is SocketException)
        {
            return ErrorResult(toolUseId, $"Cannot connect to {instance.Platform} instance on port {instance.Port}. Is it still running?");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return ErrorResult(toolUseId, $"Request to {instance.Platform} instance on port {instance.Port} timed out.");
        }
        catch (TaskCanceledException)
        {
            return ErrorResult(toolUseId, "Request was cancelled.");
        }
        catch (Exception ex)
        {
            return ErrorResult(toolUseId, "Error communicating with " + instance.Platform + " instance: " + ex.Message);
        }
    }

    /// <summary>
    /// Error blocks carry a JSON ExecutionResultPayload with Success false. Their content therefore
    /// has a structured shape, while pass-through responses carry whatever body the instance
    /// returned.
    /// </summary>
    private static ToolResultBlock ErrorResult(string toolUseId, string error)
    {
        var payload = new ExecutionResultPayload { Success = false, Error = error };
        return new ToolResultBlock
        {
            ToolUseId = toolUseId,
            Content = JsonSerializer.Serialize(payload, JsonDefaults.Options),
            IsError = true,
        };
    }

    /// <summary>
    /// One static client is reused for every call. Its 35 s Timeout applies to each request on top
    /// of any cancellation from ct.
    /// </summary>
    private static readonly HttpClient SharedClient = new()
    {
        Timeout = TimeSpan.FromMilliseconds(35_000),
    };

    /// <summary>
    /// The explicit snake_case JsonPropertyName attributes fix the wire names regardless of the
    /// naming policy in JsonDefaults.Options.
    /// </summary>
    private sealed class RemoteExecuteCodeRequest
    {
        [JsonPropertyName("code")]
        public string Code { get; init; } = "";

        [JsonPropertyName("usings")]
        public List<string> Usings { get; init; } = [];

        [JsonPropertyName("trusted")]
        public bool Trusted { get; init; }

        [JsonPropertyName("self_managed_transaction")]
        public bool SelfManagedTransaction { get; init; }
    }

    private sealed class RemoteSaveCommandRequest
    {
        [JsonPropertyName("tool_name")]
        public string ToolName { get; init; } = "save_command";

        [JsonPropertyName("name")]
        public string Name { get; init; } = "";

        [JsonPropertyName("code")]
        public string Code { get; init; } = "";

        [JsonPropertyName("interactive_code")]
        public string InteractiveCode { get; init; } = "";

        [JsonPropertyName("usings")]
        public List<string> Usings { get; init; } = [];

        [JsonPropertyName("command_id")]
        public string? CommandId { get; init; }
    }
}
