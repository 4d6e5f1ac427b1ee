/*
 * Parses a turn id and a positive flag from raw strings, typically callback arguments. Only the
 * turn id can make parsing fail.
 */
using System;

namespace Almetec.Core.Helpers;

public static class FeedbackCallbackHelper
{
    public static bool TryParseFeedback(string? turnIdStr, string? positiveStr, out Guid turnId, out bool positive)
    {
        turnId = Guid.Empty;
        positive = false;

        if (string.IsNullOrEmpty(turnIdStr))
        {
            return false;
        }

        if (!Guid.TryParse(turnIdStr, out turnId))
        {
            return false;
        }

        // Any value other than "true", ignoring case, gives false, including null or "yes", and
        // the parse still succeeds.
        positive = string.Equals(positiveStr, "true", StringComparison.OrdinalIgnoreCase);
        return true;
    }
}
