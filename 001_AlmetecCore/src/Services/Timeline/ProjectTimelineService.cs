/*
 * Turns the semantic attribute references in a TimelineAttributeState (layer full path, material
 * name, linetype name and group names) into indices picked from caller-supplied name/index lists.
 * It also declares related timeline records. CreatePlan resolves each reference on its own through
 * ResolveIndex or ResolveGroups. These compare names with exact, case-sensitive ordinal equality
 * and take the first matching candidate. Each decision carries a status, so callers can tell a
 * resolved index from a fallback used because the reference was blank or matched no name.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Almetec.Core.Enums;
using Almetec.Core.Models;

namespace Almetec.Core.Services.Timeline;

public sealed record TimelineCheckoutResult(
    string BranchUuid,
    string HeadUuid,
    TimelineCaptureResult SafetyCheckpoint,
    TimelineRestoreResult Restore);

public sealed record TimelineManualCommitRequest(
    string Message,
    string? Description = null);

public sealed record TimelineNamedIndex(string Name, int Index);

public sealed record TimelineAttributeIndexRemapDecision(
    string? SemanticReference,
    int Index,
    TimelineAttributeRemapStatus Status);

/// <summary>
/// Unlike the single-index decision, Index here is nullable: an unmatched group reference gets null
/// rather than a fallback index.
/// </summary>
public sealed record TimelineAttributeGroupRemapDecision(
    string? SemanticReference,
    int? Index,
    TimelineAttributeRemapStatus Status);

public sealed record TimelineAttributeRemapPlan(
    TimelineAttributeIndexRemapDecision Layer,
    TimelineAttributeIndexRemapDecision Material,
    TimelineAttributeIndexRemapDecision Linetype,
    IReadOnlyList<TimelineAttributeGroupRemapDecision> Groups);

public static class TimelineAttributeRemapPlanner {
    /// <summary>
    /// All list arguments must be non-null, but semanticAttributes.GroupNames may be null. Only the
    /// layer uses a caller-chosen fallback; material and linetype fall back to -1 when unresolved.
    /// </summary>
    public static TimelineAttributeRemapPlan CreatePlan(
        TimelineAttributeState semanticAttributes,
        int fallbackLayerIndex,
        IReadOnlyList<TimelineNamedIndex> layerFullPaths,
        IReadOnlyList<TimelineNamedIndex> materialNames,
        IReadOnlyList<TimelineNamedIndex> linetypeNames,
        IReadOnlyList<TimelineNamedIndex> groupReferences) {
        ArgumentNullException.ThrowIfNull(semanticAttributes);
        ArgumentNullException.ThrowIfNull(layerFullPaths);
        ArgumentNullException.ThrowIfNull(materialNames);
        ArgumentNullException.ThrowIfNull(linetypeNames);
        ArgumentNullException.ThrowIfNull(groupReferences);

        var layer = ResolveIndex(
            semanticAttributes.LayerFullPath,
            fallbackLayerIndex,
            layerFullPaths);
        var material = ResolveIndex(
            semanticAttributes.MaterialName,
            -1,
            materialNames);
        var linetype = ResolveIndex(
            semanticAttributes.LinetypeName,
            -1,
            linetypeNames);
        var groups = ResolveGroups(
            semanticAttributes.GroupNames,
            groupReferences);

        return new TimelineAttributeRemapPlan(
            layer,
            material,
            linetype,
            groups);
    }

    private static TimelineAttributeIndexRemapDecision ResolveIndex(
        string? semanticReference,
        int fallbackIndex,
        IReadOnlyList<TimelineNamedIndex> candidates) {
        // Null, empty or whitespace-only references count as absent. Other values are not trimmed,
        // so " Walls" will not match a candidate named "Walls".
        var normalizedReference = NormalizeReference(semanticReference);
        if (normalizedReference is null) {
            return new(null, fallbackIndex, TimelineAttributeRemapStatus.NoSemanticReference);
        }
        // Example: reference "Walls" against [("Roof", 2), ("Walls", 5)] returns index 5 as
        // Resolved. A reference of "walls" falls through to the fallback as
        // MissingSemanticReference, because the comparison is case-sensitive. Duplicate candidate
        // names resolve to the first one in list order.
        foreach (var candidate in candidates) {
            if (string.Equals(
                candidate.Name,
                normalizedReference,
                StringComparison.Ordinal)) {
                return new(
                    normalizedReference,
                    candidate.Index,
                    TimelineAttributeRemapStatus.Resolved);
            }
        }
        return new(
            normalizedReference,
            fallbackIndex,
            TimelineAttributeRemapStatus.MissingSemanticReference);
    }

    private static IReadOnlyList<TimelineAttributeGroupRemapDecision> ResolveGroups(
        IReadOnlyList<string>? groupReferences,
        IReadOnlyList<TimelineNamedIndex> candidates) {
        // A null group list yields an empty array instead of throwing.
        if (groupReferences is null) {
            return Array.Empty<TimelineAttributeGroupRemapDecision>();
        }

        var result = new List<TimelineAttributeGroupRemapDecision>();
        foreach (var reference in groupReferences) {
            var normalizedReference = NormalizeReference(reference);
            // Blank entries are skipped, so the result can be shorter than the input. Repeated
            // names each produce their own decision.
            if (normalizedReference is null) {
                continue;
            }
            var candidate = FindCandidate(normalizedReference, candidates);
            result.Add(candidate is null
                ? new(
                    normalizedReference,
                    null,
                    TimelineAttributeRemapStatus.MissingSemanticReference)
                : new(
                    normalizedReference,
                    candidate.Index,
                    TimelineAttributeRemapStatus.Resolved));
        }
        return result;
    }

    private static TimelineNamedIndex? FindCandidate(
        string semanticReference,
        IReadOnlyList<TimelineNamedIndex> candidates) {
        foreach (var candidate in candidates) {
            if (string.Equals(
                candidate.Name,
                semanticReference,
                StringComparison.Ordinal)) {
                return candidate;
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the value unchanged whenever it contains any non-whitespace character.
    /// </summary>
    private static string? NormalizeReference(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;
}

public sealed record TimelineAttributeUserString(
    string Key,
    string Value);
