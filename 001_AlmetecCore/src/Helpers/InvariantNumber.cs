/*
 * Formats and parses numbers with the invariant culture, so decimal separators stay "." whatever
 * the user's locale. ParseDouble throws on bad input, while each Try method returns false and sets
 * the result to zero.
 */
using System.Globalization;

namespace Almetec.Core.Helpers;

public static class InvariantNumber
{
    public static string FormatDouble(double value)
    {
        return value.ToString(CultureInfo.InvariantCulture);
    }

    public static double ParseDouble(string value)
    {
        return double.Parse(value, CultureInfo.InvariantCulture);
    }

    public static bool TryParseDouble(string? value, out double result)
    {
        // Uses the default float styles, so thousands separators and exponents are accepted,
        // unlike the integer parsers below.
        return double.TryParse(value, CultureInfo.InvariantCulture, out result);
    }

    public static bool TryParseInt32(string? value, out int result)
    {
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
    }

    public static bool TryParseInt64(string? value, out long result)
    {
        return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result);
    }
}
