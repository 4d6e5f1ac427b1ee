/*
 * Runs capture and restore across every domain in a TimelineDomainRegistry, in the registry's
 * restore order. Capture asks each domain for its blueprints and manifest entries, validates them,
 * and concatenates them into one list and one TimelineManifest. Restore first rejects blueprints
 * of unregistered domains, then hands each domain only the blueprints tagged with its DomainId.
 */
using Almetec.Core.Timeline;

namespace Almetec.Core.Services.Timeline;

public static class TimelineDomainOrchestrator
{
    public static (IReadOnlyList<TimelineBlueprint> Blueprints, TimelineManifest Manifest) Capture(
        TimelineDomainRegistry registry,
        TimelineCaptureContext context)
    {
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(context);

        var blueprints = new List<TimelineBlueprint>();
        var manifest = new List<TimelineManifestEntry>();

        // Capture uses the same restore order, so blueprints are concatenated domain by domain in
        // the order Restore will later visit the domains.
        foreach (var domain in registry.OrderedForRestore())
        {
            var capture = domain.Capture(context);
            // A failure here throws out of Capture, so no partial list is ever returned.
            ValidateCapture(domain, capture);
            blueprints.AddRange(capture.Blueprints);
            manifest.AddRange(capture.Manifest);
        }

        return (blueprints, new TimelineManifest(manifest));
    }

    public static void Restore(
        TimelineDomainRegistry registry,
        IReadOnlyList<TimelineBlueprint> blueprints,
        TimelineRestoreContext context)
    {
        ArgumentNullException.ThrowIfNull(registry);
        ArgumentNullException.ThrowIfNull(blueprints);
        ArgumentNullException.ThrowIfNull(context);

        // Every blueprint is checked up front, so an unknown domain aborts the restore before any
        // domain has restored anything.
        ValidateBlueprintDomains(registry, blueprints);

        foreach (var domain in registry.OrderedForRestore())
        {
            // A domain with no matching blueprints still has Restore called, with an empty array.
            var domainBlueprints = blueprints
                .Where(blueprint => string.Equals(
                    blueprint.DomainId,
                    domain.DomainId,
                    StringComparison.Ordinal))
                .ToArray();

            domain.Restore(domainBlueprints, context);
        }
    }

    private static void ValidateCapture(
        ITimelineDomain domain,
        TimelineDomainCapture capture)
    {
        ArgumentNullException.ThrowIfNull(capture);

        // Each domain must report its own DomainId and tag every blueprint with it. Otherwise
        // Restore would route those blueprints to a different domain.
        if (!string.Equals(capture.DomainId, domain.DomainId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"Timeline domain '{domain.DomainId}' returned capture for '{capture.DomainId}'.");
        }

        if (capture.Blueprints is null)
        {
            throw new InvalidOperationException(
                $"Timeline domain '{domain.DomainId}' returned null blueprints.");
        }

        if (capture.Manifest is null)
        {
            throw new InvalidOperationException(
                $"Timeline domain '{domain.DomainId}' returned null manifest entries.");
        }

        foreach (var blueprint in capture.Blueprints)
        {
            ArgumentNullException.ThrowIfNull(blueprint);
            if (!string.Equals(
                blueprint.DomainId,
                domain.DomainId,
                StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"Timeline domain '{domain.DomainId}' emitted blueprint for '{blueprint.DomainId}'.");
            }
        }

        // Manifest entries are only null-checked. Their DomainId is not compared with the
        // capturing domain.
        foreach (var entry in capture.Manifest)
            ArgumentNullException.ThrowIfNull(entry);
    }

    private static void ValidateBlueprintDomains(
        TimelineDomainRegistry registry,
        IReadOnlyList<TimelineBlueprint> blueprints)
    {
        foreach (var blueprint in blueprints)
        {
            ArgumentNullException.ThrowIfNull(blueprint);
            if (!registry.Contains(blueprint.DomainId))
            {
                throw new InvalidOperationException(
                    $"Timeline blueprint '{blueprint.IdentityId}' belongs to unregistered domain '{blueprint.DomainId}'.");
            }
        }
    }
}
