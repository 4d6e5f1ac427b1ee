/*
 * Reads a DWG or DXF drawing with ACadSharp and returns every entity in the document's entity
 * collection that is a block reference with at least one non-empty attribute tag.
 * ExtractInsertsAsJson wraps ExtractInsertsWithAttributes and serializes the result with a count.
 * ExtractInsertsWithAttributes picks the reader by file extension, filters and collects the
 * attributes, and converts rotation from radians to degrees through NormalizeDegrees.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using System.Text.Json;

namespace Almetec.Core.Dwg;

public static class DwgMarkExtractor
{
    public sealed record DwgInsert(
        string BlockName,
        double X,
        double Y,
        double RotationDegrees,
        IReadOnlyDictionary<string, string> Attributes);

    // Walk the DWG model space; for every Insert entity (a block reference)
    // that carries attributes, emit its block name, insert point, rotation in
    // degrees, and the attribute tag -> value dictionary. Inserts without
    // attributes are skipped.
    public static IReadOnlyList<DwgInsert> ExtractInsertsWithAttributes(string dwgPath)
    {
        string extension = Path.GetExtension(dwgPath);
        // Only a case-insensitive ".dxf" extension selects the DXF reader; any other extension, or
        // none, goes to the DWG reader.
        CadDocument doc = extension.Equals(".dxf", StringComparison.OrdinalIgnoreCase)
            ? DxfReader.Read(dwgPath)
            : DwgReader.Read(dwgPath);

        var results = new List<DwgInsert>();
        foreach (Entity entity in doc.Entities)
        {
            if (entity is not Insert insert || insert.Attributes.Count is 0)
            {
                continue;
            }

            // Ordinal keys keep tags that differ only in case apart, and a repeated tag keeps the
            // last value seen.
            var attrs = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (AttributeEntity attr in insert.Attributes)
            {
                string tag = attr.Tag ?? string.Empty;
                if (tag.Length > 0)
                {
                    attrs[tag] = attr.Value ?? string.Empty;
                }
            }

            // Drops inserts whose attributes all have empty or null tags, even though they passed
            // the earlier count check.
            if (attrs.Count is 0) continue;

            // A missing block reference yields an empty name; a rotation of -π/2 radians becomes
            // -90 degrees and then 270.
            results.Add(new DwgInsert(
                BlockName: insert.Block?.Name ?? string.Empty,
                X: insert.InsertPoint.X,
                Y: insert.InsertPoint.Y,
                RotationDegrees: NormalizeDegrees(insert.Rotation * 180.0 / Math.PI),
                Attributes: attrs));
        }
        return results;
    }

    public static string ExtractInsertsAsJson(string dwgPath)
    {
        IReadOnlyList<DwgInsert> inserts = ExtractInsertsWithAttributes(dwgPath);
        // Rounding to two decimals happens only in the JSON, not in the records, and the attribute
        // dictionary serializes as a tag-to-value object.
        return JsonSerializer.Serialize(new
        {
            count = inserts.Count,
            inserts = inserts.Select(i => new
            {
                blockName = i.BlockName,
                x = Math.Round(i.X, 2),
                y = Math.Round(i.Y, 2),
                rotationDegrees = Math.Round(i.RotationDegrees, 2),
                attributes = i.Attributes,
            })
        });
    }

    /// <summary>
    /// Maps any finite angle into [0, 360): 450 gives 90, and -90 gives -90 from the remainder,
    /// then 270.
    /// </summary>
    private static double NormalizeDegrees(double degrees)
    {
        double d = degrees % 360.0;
        if (d < 0)
        {
            d += 360.0;
        }
        return d;
    }
}
