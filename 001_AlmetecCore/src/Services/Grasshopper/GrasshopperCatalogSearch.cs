using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Almetec.Core.Models.Grasshopper;
using Almetec.Core.Services.Grasshopper;

namespace Almetec.Core.Services.Grasshopper;

/// <summary>
/// Deterministic, local search over the in-memory Grasshopper component catalog.
///
/// Stateless (no instance fields). <see cref="SearchFormatted"/> short-circuits on an
/// empty catalog.
/// </summary>
public static class GrasshopperCatalogSearch
{
    /// <summary>
    /// Used whenever the caller gives no limit; Take with a zero or negative limit returns no
    /// results.
    /// </summary>
    private const int DefaultLimit = 5;

    /// <summary>
    /// Word-domain expansions. When a query word is a key of this dictionary, its values
    /// are added to the effective keyword list before scoring. Used by
    /// <see cref="ExpandKeywords"/>.
    /// </summary>
    private static readonly Dictionary<string, string[]> Synonyms = new(StringComparer.OrdinalIgnoreCase)
    {
        ["circle"]       = new[] { "circle" },
        ["line"]         = new[] { "line" },
        ["arc"]          = new[] { "arc" },
        ["polyline"]     = new[] { "polyline" },
        ["rectangle"]    = new[] { "rectangle" },
        ["curve"]        = new[] { "curve", "interpolate", "nurbs" },
        ["interpolate"]  = new[] { "interpolate", "curve" },
        ["ellipse"]      = new[] { "ellipse" },
        ["point"]        = new[] { "point", "construct point", "deconstruct point" },
        ["construct"]    = new[] { "construct", "construct point", "construct domain" },
        ["deconstruct"]  = new[] { "deconstruct", "deconstruct point", "deconstruct vector" },
        ["vector"]       = new[] { "vector", "unit vector", "vector xyz" },
        ["plane"]        = new[] { "plane", "xy plane", "construct plane" },
        ["move"]         = new[] { "move", "translate" },
        ["translate"]    = new[] { "move", "translate" },
        ["rotate"]       = new[] { "rotate", "rotate axis" },
        ["scale"]        = new[] { "scale", "scale nu" },
        ["mirror"]       = new[] { "mirror" },
        ["orient"]       = new[] { "orient" },
        ["array"]        = new[] { "array", "linear array", "rectangular array", "polar array" },
        ["extrude"]      = new[] { "extrude", "extrude point" },
        ["loft"]         = new[] { "loft" },
        ["sweep"]        = new[] { "sweep", "sweep1", "sweep2" },
        ["revolve"]      = new[] { "revolution", "revolve" },
        ["pipe"]         = new[] { "pipe" },
        ["boundary"]     = new[] { "boundary surfaces", "boundary" },
        ["surface"]      = new[] { "surface", "boundary surfaces" },
        ["box"]          = new[] { "box", "domain box", "center box" },
        ["sphere"]       = new[] { "sphere" },
        ["mesh"]         = new[] { "mesh", "construct mesh", "mesh surface" },
        ["union"]        = new[] { "solid union", "region union" },
        ["difference"]   = new[] { "solid difference", "region difference" },
        ["intersection"] = new[] { "solid intersection", "region intersection", "intersect" },
        ["trim"]         = new[] { "trim", "trim solid" },
        ["split"]        = new[] { "split", "split brep" },
        ["add"]          = new[] { "addition", "mass addition" },
        ["subtract"]     = new[] { "subtraction" },
        ["multiply"]     = new[] { "multiplication" },
        ["divide"]       = new[] { "division", "divide curve", "divide domain" },
        ["sum"]          = new[] { "mass addition", "addition" },
        ["expression"]   = new[] { "expression", "evaluate" },
        ["function"]     = new[] { "expression", "evaluate" },
        ["series"]       = new[] { "series" },
        ["range"]        = new[] { "range" },
        ["list"]         = new[] { "list item", "list length", "shift list" },
        ["graft"]        = new[] { "graft", "graft tree" },
        ["flatten"]      = new[] { "flatten", "flatten tree" },
        ["merge"]        = new[] { "merge" },
        ["slider"]       = new[] { "number slider", "slider" },
        ["number"]       = new[] { "number", "number slider" },
        ["panel"]        = new[] { "panel" },
        ["toggle"]       = new[] { "boolean toggle", "toggle" },
        ["button"]       = new[] { "button" },
        ["input"]        = new[] { "number slider", "panel", "boolean toggle" },
        ["param"]        = new[] { "param", "number", "point", "curve", "geometry" },
    };

    /// <summary>
    /// Search the catalog and return a human-readable, formatted result string. Delegates
    /// matching to <see cref="Search"/>, then renders matches via <see cref="FormatMatches"/>.
    /// Handles the empty-catalog case directly.
    /// </summary>
    public static string SearchFormatted(
        GrasshopperCatalog catalog,
        string query,
        string? category,
        int limit = DefaultLimit)
    {
        // The empty-catalog check lives only here; Search itself would dereference a null
        // Components list.
        var components = catalog.Components;
        if (components is null || components.Count == 0)
        {
            return "The Grasshopper component catalog is empty — Grasshopper may still be initializing. " +
                   "Retry shortly, or ask the user to confirm Grasshopper has finished loading.";
        }

        // The category filter is an exact case-insensitive match on Category only; SubCategory is
        // ignored for filtering.
        var matches = Search(catalog, query, category, limit);
        return FormatMatches(matches);
    }

    /// <summary>
    /// Search the catalog for components matching the query, with optional category
    /// filtering. Scores entries by keyword presence and returns the top
    /// <paramref name="limit"/> results.
    /// </summary>
    public static List<GrasshopperComponentEntry> Search(
        GrasshopperCatalog catalog,
        string query,
        string? category,
        int limit = DefaultLimit)
    {
        // A query made only of spaces, tabs, commas or dots yields no keywords and returns an
        // empty list without scanning.
        var keywords = ExpandKeywords(query);
        if (keywords.Count == 0)
            return new List<GrasshopperComponentEntry>();

        // The phrase bonus compares against the trimmed query, not the lowercased split form, so
        // inner punctuation still counts.
        string trimmedQuery = query.Trim();
        // Ties in score are broken by name, case-insensitively, so equal scores give a stable
        // order across runs.
        return catalog.Components
            .Where(e => category is null ||
                string.Equals(e.Category, category, StringComparison.OrdinalIgnoreCase))
            .Select(e => (Entry: e, Score: Score(e, keywords, trimmedQuery)))
            .Where(t => t.Score > 0)
            .OrderByDescending(t => t.Score)
            .ThenBy(t => t.Entry.Name, StringComparer.OrdinalIgnoreCase)
            .Take(limit)
            .Select(t => t.Entry)
            .ToList();
    }

    /// <summary>
    /// Build the effective keyword list: the raw keywords extracted from the query, plus
    /// any synonyms for keywords found in the <see cref="Synonyms"/> dictionary.
    /// Case-insensitive, distinct.
    /// </summary>
    private static List<string> ExpandKeywords(string query)
    {
        // Splitting on '.' and ',' breaks dotted names apart, so "Param.Number" becomes two
        // separate keywords.
        var raw = query
            .ToLowerInvariant()
            .Split(new[] { ' ', '\t', ',', '.' }, StringSplitOptions.RemoveEmptyEntries)
            .ToList();
        // Raw keywords stay first in the list; synonyms are added after them and expanded only
        // once, never recursively.
        var expanded = new List<string>(raw);
        foreach (var keyword in raw)
        {
            if (Synonyms.TryGetValue(keyword, out var synonyms))
                expanded.AddRange(synonyms);
        }
        // Distinct removes repeats such as "circle" mapping to itself, so one word cannot score
        // twice for the same field.
        return expanded.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Score a single entry against the expanded keyword list plus the original query
    /// phrase. Rules (each keyword counted independently):
    ///   - Name exact match:     +10, else Name substring match: +5.
    ///   - NickName exact match: +4,  else NickName substring match: +2.
    ///   - Category/SubCategory exact match: +4, else Category/SubCategory substring match: +1.5.
    ///   - Description substring match: +1.
    ///   - Name equal to the entire query phrase (case-insensitive): +15, once.
    /// Returns 0 when nothing matched.
    /// </summary>
    private static double Score(
        GrasshopperComponentEntry entry,
        List<string> keywords,
        string phrase)
    {
        // Name and NickName are not null-guarded, unlike the other fields, so a null in either
        // throws on Contains.
        string name = entry.Name;
        string nickName = entry.NickName;
        string category = entry.Category ?? string.Empty;
        string subCategory = entry.SubCategory ?? string.Empty;
        string description = entry.Description ?? string.Empty;

        // Example: keyword "move" on an entry named "Move" with nickname "Move" and the phrase
        // "move" gives 15 + 10 + 4 = 29.
        double score = 0;

        // Whole-phrase bonus: checked per-entry, outside the keyword loop, so it
        // contributes +15 at most once per entry.
        if (string.Equals(name, phrase, StringComparison.OrdinalIgnoreCase))
            score += 15;

        // Expanded synonyms score at the same weight as typed words, so one common word can add
        // several matches.
        foreach (var keyword in keywords)
        {
            // Name: exact +10 (priority) vs substring +5.
            if (string.Equals(name, keyword, StringComparison.OrdinalIgnoreCase))
                score += 10;
            else if (name.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                score += 5;

            // NickName: exact +4 vs substring +2.
            if (string.Equals(nickName, keyword, StringComparison.OrdinalIgnoreCase))
                score += 4;
            else if (nickName.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                score += 2;

            // Category/SubCategory: exact +4 vs substring +1.5.
            if (string.Equals(category, keyword, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(subCategory, keyword, StringComparison.OrdinalIgnoreCase))
            {
                // A match on both Category and SubCategory still adds 4 once, because they share
                // one branch.
                score += 4;
            }
            else if (category.Contains(keyword, StringComparison.OrdinalIgnoreCase) ||
                     subCategory.Contains(keyword, StringComparison.OrdinalIgnoreCase))
            {
                // The 1.5 weight keeps the score a double, so results can carry fractional totals.
                score += 1.5;
            }

            // Description substring +1 (weak signal).
            if (description.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                score += 1;
        }

        return score;
    }

    /// <summary>
    /// Render a match list as a human-readable block the AI reads directly.
    /// When <paramref name="matches"/> is empty, returns a no-match message.
    /// </summary>
    public static string FormatMatches(List<GrasshopperComponentEntry> matches)
    {
        // The empty case returns its own message here, so a caller never receives a bare header
        // with no entries.
        if (matches.Count == 0)
        {
            return "No matching Grasshopper components found in the installed catalog. Try a different query.";
        }

        var sb = new StringBuilder();
        sb.AppendLine(
            $"Found {matches.Count} installed Grasshopper component(s). " +
            "Use the EXACT component names and port names below — do NOT invent components.");
        sb.AppendLine();

        for (int i = 0; i < matches.Count; i++)
        {
            var entry = matches[i];
            // The index starts at 1 for the reader; the bracketed kind tag is the lower-cased enum
            // name.
            sb.AppendLine($"--- [{i + 1}] {entry.Name} ({entry.NickName}) [{KindLabel(entry.Kind)}] ---");

            // Null or empty parts are dropped, so an entry with only a category prints no trailing
            // slash.
            var categoryPath = string.Join("/", new[] { entry.Category, entry.SubCategory }
                .Where(s => !string.IsNullOrEmpty(s)));
            if (categoryPath.Length > 0)
                sb.AppendLine($"Category: {categoryPath}");

            if (!string.IsNullOrEmpty(entry.Description))
                sb.AppendLine($"Description: {entry.Description}");

            sb.AppendLine($"Signature: {BuildSignature(entry)}");

            if (entry.Inputs.Count > 0)
            {
                sb.AppendLine("Inputs:");
                foreach (var param in entry.Inputs)
                    sb.AppendLine(ParamDetail(param, isInput: true));
            }

            if (entry.Outputs.Count > 0)
            {
                sb.AppendLine("Outputs:");
                foreach (var param in entry.Outputs)
                    sb.AppendLine(ParamDetail(param, isInput: false));
            }

            sb.AppendLine();
        }

        // TrimEnd removes the blank separator after the last entry, and exactly one newline is
        // added back.
        return sb.ToString().TrimEnd() + "\n";
    }

    /// <summary>
    /// Build a stable, machine-checkable signature string for a component entry:
    /// <c>In: A*, B(nick) -> Out: R</c>. Required inputs are marked with a trailing
    /// <c>*</c>; nicknames are parenthesized when non-empty. Pure string assembly,
    /// no Rhino dependencies.
    /// </summary>
    public static string BuildSignature(GrasshopperComponentEntry entry)
    {
        var inputTokens = string.Join(
            ", ",
            entry.Inputs.Select(p => SignatureToken(p, isInput: true)));
        var outputTokens = string.Join(
            ", ",
            entry.Outputs.Select(p => SignatureToken(p, isInput: false)));
        // A component with no inputs renders as "In:  -> Out: ...", with the empty list left in
        // place.
        return $"In: {inputTokens} -> Out: {outputTokens}";
    }

    /// <summary>
    /// Compact "Name(nick)" (or just "Name") token for a signature string.
    /// Required inputs are suffixed with <c>*</c>; outputs and optional
    /// inputs carry no marker.
    /// </summary>
    private static string SignatureToken(GrasshopperParameterEntry param, bool isInput)
    {
        string nickPart = string.IsNullOrEmpty(param.NickName) ? "" : $"({param.NickName})";
        // Only inputs can be marked required; outputs never get the star even when Optional is
        // false.
        string requiredMark = isInput && !param.Optional ? "*" : "";
        return $"{param.Name}{nickPart}{requiredMark}";
    }

    /// <summary>
    /// Per-port description line, indented under its parent signature.
    /// </summary>
    private static string ParamDetail(GrasshopperParameterEntry param, bool isInput)
    {
        string nickPart = string.IsNullOrEmpty(param.NickName) ? "" : $" [{param.NickName}]";
        string optionalMark = isInput
            ? (param.Optional ? " (optional)" : " (required)")
            : "";
        string descriptionPart = string.IsNullOrEmpty(param.Description) ? "" : $" - {param.Description}";
        // The two-space indent places each port line under its "Inputs:" or "Outputs:" header.
        return $"  {param.Name}{nickPart}: {param.Type}{optionalMark}{descriptionPart}";
    }

    /// <summary>
    /// Kind label for the bracket tag: the lower-cased enum <c>ToString()</c>.
    /// </summary>
    private static string KindLabel(GrasshopperObjectKind kind)
        => kind.ToString().ToLowerInvariant();
}
