/*
 * Gives MessageRole the same lowercase strings as the JSON converter.
 */
namespace Almetec.Core.Enums;

public static class MessageRoleExtensions
{
    /// <summary>
    /// An unlisted role throws here instead of defaulting.
    /// </summary>
    public static string ToJsString(this MessageRole role) => role switch
    {
        MessageRole.User => "user",
        MessageRole.Assistant => "assistant",
        MessageRole.System => "system",
        MessageRole.Guidance => "guidance",
        _ => throw new ArgumentOutOfRangeException(nameof(role))
    };
}
