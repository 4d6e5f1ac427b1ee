/*
 * Records enough about a code execution that timed out to report its result later, and hashes the
 * code so it can be matched again. FromRequest builds the record only when there is a conversation
 * and a tool-use id.
 */
using System.Security.Cryptography;
using System.Text;

namespace Almetec.Core.Models;

public sealed record TimedOutExecutionContext(
    Guid TurnId,
    Guid ConversationId,
    string OriginalToolUseId,
    int TimeoutMs,
    string CodeHash)
{
    /// <summary>
    /// Also requires a code hash, which FromRequest always sets but a direct construction might
    /// not; TurnId is not checked.
    /// </summary>
    public bool CanReport =>
        ConversationId != Guid.Empty
        && !string.IsNullOrWhiteSpace(OriginalToolUseId)
        && !string.IsNullOrWhiteSpace(CodeHash);

    public static TimedOutExecutionContext? FromRequest(CodeExecutionRequest request)
    {
        // Without a conversation or tool-use id, null is returned and no context is kept.
        if (request.ConversationId == Guid.Empty || string.IsNullOrWhiteSpace(request.ToolUseId))
        {
            return null;
        }

        return new TimedOutExecutionContext(
            request.TurnId,
            request.ConversationId,
            request.ToolUseId,
            request.TimeoutMs,
            TimedOutExecutionCodeHash.FromCode(request.Code));
    }
}

public static class TimedOutExecutionCodeHash
{
    /// <summary>
    /// Trims leading and trailing whitespace, then gives the SHA-256 of the UTF-8 bytes as 64
    /// upper-case hex characters, so "x=1" and "  x=1\n" give the same hash.
    /// </summary>
    public static string FromCode(string code)
    {
        var normalized = code.Trim();
        var bytes = Encoding.UTF8.GetBytes(normalized);
        return Convert.ToHexString(SHA256.HashData(bytes));
    }
}
