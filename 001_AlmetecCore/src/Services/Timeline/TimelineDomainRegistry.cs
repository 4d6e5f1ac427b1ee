/*
 * Holds a fixed set of timeline domains and checks at construction that each domain has a
 * non-blank, unique id and that every dependency id names a registered domain. From these it
 * builds a restore order in which each domain comes after all of its dependencies. The order comes
 * from a depth-first walk that tracks domains still in progress, so a dependency cycle is reported
 * as an exception naming the chain that closed it. All id lookups compare ordinally, so ids that
 * differ only in case are distinct.
 */
using System.Linq;

namespace Almetec.Core.Services.Timeline;

public sealed class TimelineDomainRegistry
{
    private readonly IReadOnlyList<ITimelineDomain> _domains;

    public TimelineDomainRegistry(IEnumerable<ITimelineDomain> domains)
    {
        ArgumentNullException.ThrowIfNull(domains);

        // Copying into an array fixes the domain list, so later changes to the caller's sequence
        // do not affect validation or ordering.
        _domains = domains.ToArray();
        // Id validation runs first so the dependency check can rely on non-null domains with
        // non-blank ids; cycles are not checked here but only when OrderedForRestore walks the
        // graph.
        ValidateDomainIds(_domains);
        ValidateDependencies(_domains);
    }

    public IReadOnlyList<ITimelineDomain> Domains => _domains;

    /// <summary>
    /// 依存Domainを必ず前に置いた復元順序を返します。
    /// </summary>
    public IReadOnlyList<ITimelineDomain> OrderedForRestore()
    {
        var ordered = new List<ITimelineDomain>();
        var visiting = new HashSet<string>(StringComparer.Ordinal);
        var visited = new HashSet<string>(StringComparer.Ordinal);
        // Starting a walk from every domain in registration order also reaches domains nothing
        // depends on, and visited domains return at once, so each domain is added once. Example: A
        // depends on B and the registration is [A, B], which gives [B, A].
        foreach (var domain in _domains)
            Visit(domain, _domains, visiting, visited, ordered, Array.Empty<string>());
        return ordered;
    }

    public bool Contains(string domainId)
    {
        ArgumentNullException.ThrowIfNull(domainId);
        return _domains.Any(domain => string.Equals(domain.DomainId, domainId, StringComparison.Ordinal));
    }

    private static void ValidateDomainIds(IReadOnlyList<ITimelineDomain> domains)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var domain in domains)
        {
            ArgumentNullException.ThrowIfNull(domain);
            if (string.IsNullOrWhiteSpace(domain.DomainId))
                throw new InvalidOperationException("Timeline domain id is required.");
            if (!seen.Add(domain.DomainId))
                throw new InvalidOperationException($"Duplicate Timeline domain id '{domain.DomainId}'.");
        }
    }

    private static void ValidateDependencies(IReadOnlyList<ITimelineDomain> domains)
    {
        foreach (var domain in domains)
        {
            if (domain.DependsOn is null)
                throw new InvalidOperationException($"Timeline domain '{domain.DomainId}' dependencies are required.");
            foreach (var dependency in domain.DependsOn)
            {
                if (string.IsNullOrWhiteSpace(dependency))
                    throw new InvalidOperationException($"Timeline domain '{domain.DomainId}' has an empty dependency id.");
                if (!ContainsDomain(domains, dependency))
                    throw new InvalidOperationException($"Timeline domain '{domain.DomainId}' depends on missing domain '{dependency}'.");
            }
        }
    }

    private static void Visit(
        ITimelineDomain domain,
        IReadOnlyList<ITimelineDomain> domains,
        HashSet<string> visiting,
        HashSet<string> visited,
        List<ITimelineDomain> ordered,
        IReadOnlyList<string> path)
    {
        // A finished domain is skipped, while a domain still in visiting means the walk reached it
        // again through its own dependencies, which is a cycle.
        if (visited.Contains(domain.DomainId)) return;
        if (visiting.Contains(domain.DomainId)) throw new InvalidOperationException(BuildCycleMessage(path, domain.DomainId));

        visiting.Add(domain.DomainId);
        // A new array per level keeps each branch's path separate, so the cycle message shows only
        // the chain that led back, such as A -> B -> A.
        var nextPath = path.Concat(new[] { domain.DomainId }).ToArray();
        foreach (var dependencyId in domain.DependsOn)
            Visit(FindDomain(domains, dependencyId), domains, visiting, visited, ordered, nextPath);
        // The domain moves from visiting to visited only after all its dependencies are placed,
        // which puts it after them in ordered.
        visiting.Remove(domain.DomainId);
        visited.Add(domain.DomainId);
        ordered.Add(domain);
    }

    private static ITimelineDomain FindDomain(IReadOnlyList<ITimelineDomain> domains, string domainId)
    {
        var dependency = domains.FirstOrDefault(item => string.Equals(item.DomainId, domainId, StringComparison.Ordinal));
        return dependency ?? throw new InvalidOperationException($"Timeline domain '{domainId}' is not registered.");
    }

    private static bool ContainsDomain(IReadOnlyList<ITimelineDomain> domains, string domainId)
        => domains.Any(domain => string.Equals(domain.DomainId, domainId, StringComparison.Ordinal));

    private static string BuildCycleMessage(IReadOnlyList<string> path, string repeatedDomainId)
    {
        var cyclePath = path.Concat(new[] { repeatedDomainId });
        return $"Timeline domain dependency cycle detected: {string.Join(" -> ", cyclePath)}.";
    }
}
