/*
 * Reads a DWG or DXF drawing, chosen by file extension, and turns its single-line and multi-line
 * text entities into plain strings with insertion point, layer and height. Extract walks the
 * top-level entity list. AddText drops any entry whose text is empty after NormalizeText strips
 * the MText formatting codes. ExtractAsJson wraps the same list in a count plus values rounded to
 * two decimals, all in drawing units.
 */
using System.Text;
using System.Text.Json;

namespace Almetec.Core.Dwg;

public static class DwgTextExtractor
{
    /// <summary>
    /// A text string read from a DWG (or DXF) via ACadSharp, in the drawing's own
    /// coordinates (no unit conversion).
    /// </summary>
    public sealed record DwgText(string Text, double X, double Y, string Layer, double Height);

    public static IReadOnlyList<DwgText> Extract(string dwgPath)
    {
        // Only a .dxf extension, in any case, goes to the DXF reader; every other path, including
        // one with no extension, is read as DWG.
        var doc = Path.GetExtension(dwgPath).Equals(".dxf", StringComparison.OrdinalIgnoreCase)
            ? ACadSharp.IO.DxfReader.Read(dwgPath)
            : ACadSharp.IO.DwgReader.Read(dwgPath);

        var result = new List<DwgText>();
        // Entities other than the two text kinds are skipped.
        foreach (var entity in doc.Entities)
        {
            switch (entity)
            {
                case ACadSharp.Entities.TextEntity txt:
                    AddText(result, txt.Value, txt.InsertPoint.X, txt.InsertPoint.Y, txt.Layer?.Name, txt.Height);
                    break;
                case ACadSharp.Entities.MText m:
                    // no unit conversion: keep the DWG's own coordinates
                    AddText(result, m.Value, m.InsertPoint.X, m.InsertPoint.Y, m.Layer?.Name, m.Height);
                    break;
            }
        }

        return result;
    }

    public static string ExtractAsJson(string dwgPath)
    {
        var texts = Extract(dwgPath);
        // Numbers round to two decimals, so 3.14159 is written as 3.14; count always equals the
        // number of texts.
        return JsonSerializer.Serialize(new
        {
            count = texts.Count,
            texts = texts.Select(t => new
            {
                text = t.Text,
                x = Math.Round(t.X, 2),
                y = Math.Round(t.Y, 2),
                layer = t.Layer,
                height = Math.Round(t.Height, 2),
            }),
        });
    }

    private static void AddText(
        List<DwgText> result,
        string? value,
        double x,
        double y,
        string? layer,
        double height)
    {
        var normalized = NormalizeText(value);
        // Text that is blank, or that consists only of formatting codes, is not added.
        if (normalized.Length == 0)
            return;

        result.Add(new DwgText(
            normalized,
            x,
            y,
            layer ?? string.Empty,
            height));
    }

    private static string NormalizeText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        // ACadSharp gives us MTEXT formatting exactly as AutoCAD stores it.
        // Decode the common paragraph/space/style markers.
        var sb = new StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            var ch = value[i];
            // CR and CRLF each become one newline; a lone LF passes through as an ordinary
            // character.
            if (ch == '\r')
            {
                if (i + 1 < value.Length && value[i + 1] == '\n')
                    i++;
                sb.Append('\n');
                continue;
            }

            // Unescaped braces only group formatting, so they are dropped.
            if (ch == '{' || ch == '}')
                continue;

            if (ch != '\\')
            {
                sb.Append(ch);
                continue;
            }

            // A trailing lone backslash is dropped.
            if (i + 1 >= value.Length)
                continue;

            // Moves i onto the code character, so the loop's own increment then steps past it.
            var code = value[++i];
            if (code == 'P')
            {
                sb.Append('\n');
                continue;
            }

            // Lowercase \p carries paragraph formatting up to its ';', not a line break.
            if (code == 'p')
            {
                // Skips up to the ';', so "\pxi-3;Text" yields "Text".
                i = SkipMTextParameter(value, i);
                continue;
            }

            if (code == '~')
            {
                sb.Append(' ');
                continue;
            }

            // An escaped backslash or brace is kept as a literal character.
            if (code is '\\' or '{' or '}')
            {
                sb.Append(code);
                continue;
            }

            // Drops a code together with its value up to ';', so "\H2.5;Hello" yields "Hello".
            if (IsParameterizedMTextCode(code))
            {
                i = SkipMTextParameter(value, i);
                continue;
            }

            // Toggle codes take no value, so only the code letter is dropped.
            if (IsToggleMTextCode(code))
                continue;

            // Any other escaped character is kept without its backslash, so "\X" gives "X".
            sb.Append(code);
        }

        // Trim also removes the newlines that a leading or trailing \P produced.
        return sb.ToString().Trim();
    }

    private static bool IsParameterizedMTextCode(char code)
    {
        // Case-insensitive, so \h and \H are both treated as taking a value.
        switch (char.ToUpperInvariant(code))
        {
            case 'A':
            case 'C':
            case 'F':
            case 'H':
            case 'Q':
            case 'S':
            case 'T':
            case 'W':
                return true;
            default:
                return false;
        }
    }

    private static bool IsToggleMTextCode(char code)
    {
        switch (char.ToUpperInvariant(code))
        {
            case 'K':
            case 'L':
            case 'O':
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Returns the index of the ';' so the caller's loop resumes after it. With no ';' it returns
    /// codeIndex, which skips only the code letter: "\H2.5" yields "2.5".
    /// </summary>
    private static int SkipMTextParameter(string value, int codeIndex)
    {
        for (var i = codeIndex + 1; i < value.Length; i++)
        {
            if (value[i] == ';')
                return i;
        }

        return codeIndex;
    }
}
