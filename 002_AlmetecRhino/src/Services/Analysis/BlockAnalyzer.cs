/*
 * Gathers the block definitions that selected insert objects point to, follows inserts inside
 * those definitions recursively, and renders the result as a markdown section. CollectDefinitions
 * scans the top-level selection and hands each newly found definition to CollectNestedDefinitions;
 * both share one dictionary keyed by definition index, so each definition is kept once.
 * FormatDefinitions then calls AnalyzeDefinition for every collected definition, which recurses
 * into nested inserts itself and indents two spaces per level. Both recursions stop at
 * MaxBlockNestingDepth and read the active Rhino document, returning nothing useful when none is
 * open.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Almetec.Rhino.Services.Analysis.TypeAnalyzers;

namespace Almetec.Rhino.Services.Analysis;

/// <summary>
/// Deep inspection of block (InstanceDefinition) children — beyond what
/// the general object analysis already gives.  Collects and formats nested
/// block definitions referenced by insert entities.
/// </summary>
internal static class BlockAnalyzer
{
    /// <summary>
    /// Shared by collection and formatting: a recursive call with depth 5 or more scans no further
    /// children.
    /// </summary>
    private const int MaxBlockNestingDepth = 5;

    /// <summary>
    /// Collects all unique InstanceDefinitions referenced by the selected objects,
    /// including nested definitions up to the nesting depth limit.
    /// </summary>
    public static List<InstanceDefinition> CollectDefinitions(
        List<(RhinoObject obj, GeometryBase geo)> objects)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc is null) return [];

        // Keyed by definition index; because every add is preceded by a ContainsKey check, a
        // definition reached through several inserts or paths is stored and scanned only once.
        var definitions = new Dictionary<int, InstanceDefinition>();

        foreach (var (_, geo) in objects)
        {
            if (geo is not InstanceReferenceGeometry iref) continue;

            var def = doc.InstanceDefinitions.FindId(iref.ParentIdefId);
            if (def is null || def.IsDeleted) continue;
            // Skipping a known definition here also skips rescanning its children, which were
            // handled on first sight.
            if (definitions.ContainsKey(def.Index)) continue;

            definitions[def.Index] = def;
            CollectNestedDefinitions(def, definitions, 0, doc);
        }

        return [.. definitions.Values];
    }

    /// <summary>
    /// Formats a list of block definitions into a markdown summary.
    /// Returns null if the list is empty.
    /// </summary>
    public static string? FormatDefinitions(List<InstanceDefinition> definitions)
    {
        // Null and empty input both yield null, so callers can omit the section entirely.
        if (definitions is null || definitions.Count == 0) return null;

        var lines = new List<string> { "## Block Definitions" };

        foreach (var def in definitions)
        {
            lines.Add($"### \"{def.Name}\"");

            // Nested definitions were also collected, so one can appear twice: under its own
            // heading and again inside its parent's analysis.
            var analysis = AnalyzeDefinition(def, 0);
            if (analysis != null)
                lines.Add(analysis);
        }

        return string.Join("\n", lines);
    }

    private static void CollectNestedDefinitions(
        InstanceDefinition definition,
        Dictionary<int, InstanceDefinition> collected,
        int depth,
        RhinoDoc doc)
    {
        // Starting at depth 0 from CollectDefinitions, calls at depths 0 through 4 scan children,
        // so definitions up to five levels below a top-level one are collected.
        if (depth >= MaxBlockNestingDepth) return;

        var objects = definition.GetObjects();
        if (objects is null) return;

        foreach (var child in objects)
        {
            if (child?.Geometry is not InstanceReferenceGeometry iref) continue;

            var nestedDef = doc.InstanceDefinitions.FindId(iref.ParentIdefId);
            if (nestedDef is null || nestedDef.IsDeleted) continue;
            if (collected.ContainsKey(nestedDef.Index)) continue;

            collected[nestedDef.Index] = nestedDef;
            CollectNestedDefinitions(nestedDef, collected, depth + 1, doc);
        }
    }

    /// <summary>
    /// Analyzes a single block definition — contents, bounding box, nesting.
    /// Depth limits recursion for deeply nested blocks.
    /// </summary>
    private static string? AnalyzeDefinition(InstanceDefinition definition, int depth)
    {
        if (definition is null || definition.IsDeleted) return null;

        // Two spaces per level; at depth 2 the indent is 4 spaces and each detail line gets 6.
        var indent = new string(' ', depth * 2);
        var lines = new List<string>();

        var objects = definition.GetObjects();
        if (objects is null || objects.Length == 0)
        {
            lines.Add($"{indent}  (empty)");
            return string.Join("\n", lines);
        }

        // Children without geometry are dropped here, so they count in neither the bounding box,
        // the contents list nor nested references.
        var geoObjects = objects.Where(o => o?.Geometry is not null).ToList();

        // Block bounding box
        var bbox = GeometryUtilities.GetCombinedBoundingBox(
            geoObjects.Select(o => o.Geometry!));
        // An invalid combined box simply omits the Base BBox line.
        if (bbox.IsValid)
        {
            lines.Add($"{indent}  Base BBox: ({GeometryUtilities.F(bbox.Min.X)}, " +
                      $"{GeometryUtilities.F(bbox.Min.Y)}, " +
                      $"{GeometryUtilities.F(bbox.Min.Z)}) - " +
                      $"({GeometryUtilities.F(bbox.Max.X)}, " +
                      $"{GeometryUtilities.F(bbox.Max.Y)}, " +
                      $"{GeometryUtilities.F(bbox.Max.Z)})");
        }

        // Contents list with per-type analysis
        if (geoObjects.Count <= 5)
        {
            // Five or fewer objects get individual analysis; each line of a multi-line result is
            // prefixed with the indent plus four spaces so it nests under this heading.
            lines.Add($"{indent}  Contents ({geoObjects.Count} objects):");
            foreach (var obj in geoObjects)
            {
                var objAnalysis = TypeAnalyzerRegistry.Analyze(obj.Geometry!, detailed: false);
                lines.Add(string.Join("\n",
                    objAnalysis.Split('\n').Select(l => indent + "    " + l)));
            }
        }
        else
        {
            // Above five objects only per-type counts are listed, e.g. groups of 4 and 3 give "4
            // X, 3 Y".
            var counts = geoObjects
                .GroupBy(o => GeometryUtilities.GetTypeName(o.Geometry!))
                .Select(g => $"{g.Count()} {g.Key}");
            lines.Add($"{indent}  Contains: {string.Join(", ", counts)}");
        }

        // Nested block references
        var nestedRefs = geoObjects
            .Select(o => o.Geometry! as InstanceReferenceGeometry)
            .Where(g => g != null)
            .ToList();

        if (nestedRefs.Count > 0 && depth < MaxBlockNestingDepth)
        {
            var doc = RhinoDoc.ActiveDoc;
            if (doc is not null)
            {
                // Grouping by index analyzes each referenced definition once even when it is
                // inserted several times.
                foreach (var nestedDef in nestedRefs
                    .Select(b => doc.InstanceDefinitions.FindId(b!.ParentIdefId))
                    .Where(d => d != null && !d.IsDeleted)
                    .GroupBy(d => d!.Index)
                    .Select(g => g.First())
                    .ToList())
                {
                    // Counts inserts by definition Id; three inserts of one definition print a
                    // single heading with (x3).
                    var count = nestedRefs.Count(b => b!.ParentIdefId == nestedDef!.Id);
                    lines.Add($"{indent}  Nested Block \"{nestedDef!.Name}\" (x{count}):");
                    var nestedAnalysis = AnalyzeDefinition(nestedDef!, depth + 1);
                    if (nestedAnalysis != null)
                        lines.Add(nestedAnalysis);
                }
            }
        }
        else if (nestedRefs.Count > 0)
        {
            // At the depth limit nested blocks are only flagged, not expanded.
            lines.Add($"{indent}  (contains nested blocks - depth limit reached)");
        }

        return string.Join("\n", lines);
    }
}
