/*
 * Plans how captured Rhino block definitions are restored. OrderByNestedDefinitionReferences
 * indexes payloads by identity and treats the parent identities of each payload's objects as its
 * dependencies. A depth-first visit then places each nested definition in the set before the
 * definitions that contain it. Duplicate identities, self references and cycles throw
 * InvalidOperationException. CreateReferenceRelinkDecision works on its own and picks the outcome
 * for one object reference.
 */
using System.Text.Json;
using IOFile = System.IO.File;

namespace Almetec.Core.Services.Timeline;

public static class RhinoInstanceDefinitionRestorePlanner
{
    public static IReadOnlyList<RhinoInstanceDefinitionBlueprintPayload> OrderByNestedDefinitionReferences(
        IReadOnlyList<RhinoInstanceDefinitionBlueprintPayload> payloads)
    {
        ArgumentNullException.ThrowIfNull(payloads);

        // Duplicate identities throw before any ordering, so each identity maps to one payload.
        var payloadsByIdentity = new Dictionary<string, RhinoInstanceDefinitionBlueprintPayload>(
            StringComparer.Ordinal);
        foreach (var payload in payloads)
        {
            if (!payloadsByIdentity.TryAdd(payload.IdentityId, payload))
            {
                throw new InvalidOperationException(
                    "Duplicate Rhino block definition payload identity: " + payload.IdentityId);
            }
        }

        var dependenciesByIdentity = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        foreach (var payload in payloads)
        {
            // Parents not in this payload set are dropped and impose no ordering; sorting fixes
            // the order in which dependencies are visited.
            dependenciesByIdentity[payload.IdentityId] = GetNestedDefinitionDependencies(payload)
                .Where(payloadsByIdentity.ContainsKey)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(value => value, StringComparer.Ordinal)
                .ToArray();
        }

        var ordered = new List<RhinoInstanceDefinitionBlueprintPayload>();
        var visiting = new HashSet<string>(StringComparer.Ordinal);
        var visited = new HashSet<string>(StringComparer.Ordinal);

        void VisitPayload(RhinoInstanceDefinitionBlueprintPayload payload)
        {
            if (visited.Contains(payload.IdentityId))
            {
                return;
            }

            // An identity already on the current path means a loop, e.g. A nests B and B nests A,
            // which throws here.
            if (!visiting.Add(payload.IdentityId))
            {
                throw new InvalidOperationException(
                    "Rhino block definition dependency cycle detected at " + payload.IdentityId + ".");
            }

            foreach (var dependencyIdentityId in dependenciesByIdentity[payload.IdentityId])
            {
                VisitPayload(payloadsByIdentity[dependencyIdentityId]);
            }

            visiting.Remove(payload.IdentityId);
            visited.Add(payload.IdentityId);
            // Appending only after all dependencies puts nested definitions first: if A nests B,
            // the result is B then A.
            ordered.Add(payload);
        }

        // Roots are visited in ordinal Name order, so unrelated definitions come out sorted by
        // name rather than in input order.
        foreach (var payload in payloads.OrderBy(payload => payload.Name, StringComparer.Ordinal))
        {
            VisitPayload(payload);
        }

        return ordered;
    }

    public static RhinoInstanceDefinitionReferenceRelinkDecision CreateReferenceRelinkDecision(
        string parentIdentityId,
        Guid capturedDefinitionId,
        Guid? identityMatchDefinitionId,
        string capturedDefinitionIdentityId)
    {
        // An object with no parent identity is not a nested reference and keeps its captured
        // definition.
        if (string.IsNullOrWhiteSpace(parentIdentityId))
        {
            return new RhinoInstanceDefinitionReferenceRelinkDecision(
                RhinoInstanceDefinitionReferenceRelinkKind.KeepOriginal);
        }

        // An identity match wins, and it relinks only when it differs from the captured id:
        // captured X with match Y gives Relink to Y.
        if (identityMatchDefinitionId.HasValue)
        {
            var target = identityMatchDefinitionId.Value;
            return target == capturedDefinitionId
                ? new RhinoInstanceDefinitionReferenceRelinkDecision(
                    RhinoInstanceDefinitionReferenceRelinkKind.KeepOriginal)
                : new RhinoInstanceDefinitionReferenceRelinkDecision(
                    RhinoInstanceDefinitionReferenceRelinkKind.Relink,
                    target);
        }

        // With no match, the reference is kept only when the captured definition's identity equals
        // the parent identity; otherwise it is skipped as unresolved.
        return string.Equals(capturedDefinitionIdentityId, parentIdentityId, StringComparison.Ordinal)
            ? new RhinoInstanceDefinitionReferenceRelinkDecision(
                RhinoInstanceDefinitionReferenceRelinkKind.KeepOriginal)
            : new RhinoInstanceDefinitionReferenceRelinkDecision(
                RhinoInstanceDefinitionReferenceRelinkKind.SkipUnresolved);
    }

    private static IReadOnlyList<string> GetNestedDefinitionDependencies(
        RhinoInstanceDefinitionBlueprintPayload payload)
    {
        var parents = new List<string>();
        foreach (var object_ in payload.Objects)
        {
            if (string.IsNullOrWhiteSpace(object_.ParentIdentityId))
            {
                continue;
            }

            // A definition naming itself as parent is rejected here, and the message gives its
            // name.
            if (string.Equals(
                object_.ParentIdentityId,
                payload.IdentityId,
                StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "Rhino block definition '" + payload.Name + "' cannot reference itself as a nested block.");
            }

            parents.Add(object_.ParentIdentityId);
        }

        return parents;
    }
}
