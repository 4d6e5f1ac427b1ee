/*
 * Client contract for the remote service. It covers token-based session calls, a message call that
 * hands events to a callback and returns the final turn result, and compaction. It also tracks
 * undo, feedback, saved commands and selection context per conversation or message. Every method
 * except the synchronous Logout takes an optional cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Almetec.Core.Models.Api;

namespace Almetec.Core.Services;

// LLM, auth, command, and feedback API surface.
public interface IAlmetecClient
{
    // Authentication
    Task<LoginResult> LoginAsync(string email, string password, CancellationToken ct = default);
    Task<bool> RefreshTokenAsync(CancellationToken ct = default);
    Task<bool> EnsureAuthenticatedAsync(CancellationToken ct = default);
    Task<UserProfile?> GetProfileAsync(CancellationToken ct = default);
    Task<UsageResponse?> GetUsageAsync(CancellationToken ct = default);
    void Logout();

    // LLM Communication
    Task<TurnResult> SendMessagesAsync(MessagesRequest request, System.Action<SSEEvent> onEvent, CancellationToken ct = default);
    Task<CompactResponse> CompactAsync(MessagesRequest request, CancellationToken ct = default);

    // Undo Tracking
    Task ReportUndoAsync(System.Guid conversationId, CancellationToken ct = default);

    // Feedback Tracking
    Task SubmitFeedbackAsync(System.Guid conversationId, bool positive, CancellationToken ct = default);

    // Command Tracking
    Task CreateCommandAsync(string commandId, string name, string code, System.Collections.Generic.List<string> usings, string conversationId, CancellationToken ct = default);
    Task DeleteCommandAsync(string commandId, CancellationToken ct = default);

    // Selection Context
    Task SaveSelectionContextAsync(System.Guid messageId, SelectionContextPayload payload, CancellationToken ct = default);
}
