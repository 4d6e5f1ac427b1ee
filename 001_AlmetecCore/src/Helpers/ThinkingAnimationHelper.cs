/*
 * Constants and pure helpers for the animated thinking status. A dot count cycles through 0 to 3,
 * and each count is rendered as trailing dots after the status message.
 */
namespace Almetec.Core.Helpers;

public static class ThinkingAnimationHelper
{
    public const double AnimationIntervalSeconds = 0.4;
    public const string DefaultStatusText = "How can I help?";
    public const string AttachmentsStatusText = "Attached files consume more usage per request";

    public static string GetAnimatedDots(int dotCount)
    {
        // Zero shows three dots, so the cycle 0, 1, 2, 3 renders "...", ".", "..", "...". A
        // negative count makes the string constructor throw.
        var clamped = dotCount == 0 ? 3 : dotCount;
        return new string('.', clamped);
    }

    public static int NextDotCount(int currentCount)
    {
        // Wraps from 3 back to 0, which keeps counts in the range the dot renderer expects.
        return (currentCount + 1) % 4;
    }

    public static string FormatStatusMessage(string message, int dotCount)
    {
        return message + GetAnimatedDots(dotCount);
    }

    public static bool ShouldShowThinkingIndicator(bool isProcessing, bool isStreaming)
    {
        return isProcessing && !isStreaming;
    }

    public static string ResolveThinkingText(string? statusText)
    {
        return string.IsNullOrEmpty(statusText) ? "Thinking" : statusText;
    }
}
