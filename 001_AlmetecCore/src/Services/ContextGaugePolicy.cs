using System;
using Almetec.Core.Models.Api;

namespace Almetec.Core.Services;

public static class ContextGaugePolicy
{
    public static bool ShouldShowTokenDetails(bool isDebugBuild)
    {
        return isDebugBuild;
    }

    public static bool ShouldShowTokenDetails()
    {
#if DEBUG
        return ShouldShowTokenDetails(isDebugBuild: true);
#else
        return ShouldShowTokenDetails(isDebugBuild: false);
#endif
    }

    public static string FormatGaugeLabel(ContextUsage usage, bool showTokenDetails)
    {
        int percent = FormatPercent(usage.Percent);
        if (!showTokenDetails)
        {
            return percent + "%";
        }

        string used = FormatContextNumber(usage.ContextTokens);
        string window = FormatContextNumber(usage.ContextWindow);
        return percent + "% · " + used + " / " + window;
    }

    private static int FormatPercent(double value)
    {
        if (!double.IsFinite(value))
        {
            return 0;
        }

        double clamped = Math.Clamp(value, 0, 100);
        return (int)Math.Round(clamped, MidpointRounding.AwayFromZero);
    }

    private static string FormatContextNumber(int value)
    {
        if (value <= 0)
        {
            return "—";
        }

        return value.ToString("N0", global::System.Globalization.CultureInfo.InvariantCulture);
    }
}
