/*
 * Carries the outcome of a Rhino model load and writes it as a single JSON object built by hand
 * with StringBuilder. A failed result, made through Failed, serializes to only an error key. A
 * successful one writes its five string fields and then its two counts, in a fixed key order.
 * JsonEscape is the one escaping path for every string value written.
 */
using System.Globalization;
using System.Text;

namespace Almetec.Rhino.Services.Loading;

public sealed class RhinoModelLoadResult
{
    public bool Success { get; init; }
    public string Error { get; init; } = "";
    public string Mode { get; init; } = "";
    public string FilePath { get; init; } = "";
    public string ObjectId { get; init; } = "";
    public string LayerName { get; init; } = "";
    public string DefinitionName { get; init; } = "";
    public int LoadedObjectCount { get; init; }
    public int DeletedCount { get; init; }

    /// <summary>
    /// Every other property keeps its default, which ToJson never reads because the failure branch
    /// writes only the error.
    /// </summary>
    public static RhinoModelLoadResult Failed(string error) => new()
    {
        Success = false,
        Error = error,
    };

    /// <summary>
    /// Emit the result as a JSON object WITHOUT a trailing newline.
    /// </summary>
    public string ToJson()
    {
        if (!Success)
        {
            // For example, an Error of a "b" becomes {"error":"a \"b\""}.
            return "{\"error\":\"" + JsonEscape(Error) + "\"}";
        }

        var sb = new StringBuilder();
        sb.Append("{");
        // Only the first key omits the leading comma, so the order of these calls sets both the
        // key order and the separators.
        AppendString(sb, "mode", Mode, first: true);
        AppendString(sb, "file_path", FilePath, first: false);
        AppendString(sb, "object_id", ObjectId, first: false);
        AppendString(sb, "layer_name", LayerName, first: false);
        AppendString(sb, "definition_name", DefinitionName, first: false);
        // The counts are written unquoted with the invariant culture, so they stay plain JSON
        // numbers such as 12 whatever the current culture is.
        sb.Append(",\"loaded_object_count\":").Append(LoadedObjectCount.ToString(CultureInfo.InvariantCulture));
        sb.Append(",\"deleted_count\":").Append(DeletedCount.ToString(CultureInfo.InvariantCulture));
        sb.Append("}");
        return sb.ToString();
    }

    private static void AppendString(StringBuilder sb, string key, string value, bool first)
    {
        if (!first)
        {
            sb.Append(",");
        }

        sb.Append("\"").Append(key).Append("\":\"").Append(JsonEscape(value)).Append("\"");
    }

    private static string JsonEscape(string s)
    {
        // Null and empty both produce an empty string, so a null property still comes out as "" in
        // the JSON.
        if (string.IsNullOrEmpty(s))
        {
            return "";
        }

        var sb = new StringBuilder(s.Length);
        foreach (var c in s)
        {
            switch (c)
            {
                case '\\':
                    sb.Append("\\\\");
                    break;
                case '"':
                    sb.Append("\\\"");
                    break;
                case '\n':
                    sb.Append("\\n");
                    break;
                case '\r':
                    sb.Append("\\r");
                    break;
                case '\t':
                    sb.Append("\\t");
                    break;
                case '\b':
                    sb.Append("\\b");
                    break;
                case '\f':
                    sb.Append("\\f");
                    break;
                default:
                    if (c < 0x20)
                    {
                        sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        sb.Append(c);
                    }
                    break;
            }
        }

        return sb.ToString();
    }
}
