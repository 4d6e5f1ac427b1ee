namespace Almetec.Core.Services.Execution;

/// <summary>
/// Formats script execution warnings for execution result payloads.
/// </summary>
internal static class ExecutionResultFeedback
{
    private const int MaxWarnings = 20;
    private const int MaxWarningLength = 4000;
    private const string TruncatedSuffix = "... [truncated]";

    /// <summary>
    /// Returns warnings to report in execution diagnostics, or <c>null</c> when there are none.
    /// </summary>
    public static List<string>? ToPayloadWarnings(List<string> warnings)
    {
        if (warnings.Count == 0)
            return null;

        // Only the first 20 warnings are kept, and each is shortened on its own.
        var payloadWarnings = warnings
            .Take(MaxWarnings)
            .Select(TruncateWarning)
            .ToList();

        // With 25 warnings, 5 are hidden and the summary adds one extra entry, giving 21 entries
        // in all.
        var hiddenCount = warnings.Count - MaxWarnings;

        if (hiddenCount > 0)
            payloadWarnings.Add($"...and {hiddenCount} more warnings");

        return payloadWarnings;
    }

    private static string TruncateWarning(string warning)
    {
        if (warning.Length <= MaxWarningLength)
            return warning;

        // The suffix is counted inside the 4000 limit, so a shortened warning is exactly 4000
        // characters: the first 3985 plus the 15-character suffix.
        var visibleLength = MaxWarningLength - TruncatedSuffix.Length;

        return warning[..visibleLength] + TruncatedSuffix;
    }
}
