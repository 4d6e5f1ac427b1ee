/*
 * Captures the document's non-default render environments and its render settings as versioned
 * JSON blueprints, and later writes them back into the document. Capture builds one payload per
 * environment, sorted by name, and then one render-settings payload. Each payload carries a
 * fidelity level and a combined limitation text, which are copied into a manifest entry. Restore
 * reads and sorts all blueprints first, then updates or adds the environments, and only then
 * applies render settings. That order lets the settings' environment slots resolve their
 * references, which are parsed as Guids, against environments that are already in the document.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using Rhino;
using Rhino.Display;
using Rhino.Render;
using Almetec.Core.Constants;
using Almetec.Core.Services.Timeline;

namespace Almetec.Rhino.Services.Timeline;

/// <summary>
/// Timeline domain for Rhino render environments and render settings. It holds no state between
/// calls apart from the document and the identities from the last restore.
/// </summary>
internal sealed class RhinoEnvironmentDomain : ITimelineDomain
{
    /// <summary>
    /// Recorded on every environment that is locked at capture. ReapplyEnvironment never touches
    /// IsLocked, and only AddEnvironment sets it.
    /// </summary>
    private const string LockedEnvironmentLimitation =
        "Rhino RenderEnvironment IsLocked can only be set before the content is added to the document; an existing " +
        "environment whose lock state changed cannot have it restored in-place.";
    /// <summary>
    /// Added by ResolveEnvironmentRefById when a slot's environment exists but
    /// GetRenderContentIdentity yields null for it.
    /// </summary>
    private const string MissingEnvironmentRefLimitation =
        "RenderSettings references a render environment that has no captured Timeline identity; the slot is left at " +
        "its document default.";
    /// <summary>
    /// Added by CaptureEnvironmentSlots when a slot's override is on but no reference could be
    /// produced, whatever the cause.
    /// </summary>
    private const string UnresolvedEnabledSlotLimitation =
        "An enabled RenderSettings environment slot (e.g. custom skylighting) has no resolvable captured " +
        "environment; the slot is left at its document default.";

    private readonly RhinoDoc _doc;

    public RhinoEnvironmentDomain(RhinoDoc doc)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
    }

    public IReadOnlyList<string> DependsOn { get; } = new[] { "rhino-resource-table" };

    public string DomainId => "rhino-environment";

    /// <summary>
    /// Replaced only at the end of a Restore that succeeds. If any payload throws, it keeps the
    /// list from the previous restore.
    /// </summary>
    public IReadOnlyList<string> RestoredIdentityIds { get; private set; } = Array.Empty<string>();

    public TimelineDomainCapture Capture(TimelineCaptureContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        var blueprints = new List<TimelineBlueprint>();
        var manifestEntries = new List<TimelineManifestEntry>();
        foreach (var payload in CreatePayloads())
        {
            // The format string below must stay identical to the one checked in ReadPayload, or
            // every blueprint written here is rejected on restore.
            var payloadBytes = JsonSerializer.SerializeToUtf8Bytes(payload, JsonDefaults.Options);
            blueprints.Add(new TimelineBlueprint(
                payload.IdentityId,
                DomainId,
                "application/vnd.almetec.timeline.rhino-environment+json;version=1",
                payloadBytes,
                payload.Fidelity,
                null));
            // The manifest repeats the payload's fidelity and limitation text, so they can be read
            // without deserializing the blueprint bytes.
            manifestEntries.Add(new TimelineManifestEntry(
                payload.IdentityId,
                DomainId,
                payload.Fidelity,
                payload.Limitation));
        }

        return new TimelineDomainCapture(DomainId, blueprints, manifestEntries);
    }

    public void Restore(IReadOnlyList<TimelineBlueprint> blueprints, TimelineRestoreContext context)
    {
        ArgumentNullException.ThrowIfNull(blueprints);
        ArgumentNullException.ThrowIfNull(context);

        // ToArray reads and validates every blueprint before anything is restored, so a wrong
        // format or bad JSON throws before the document changes. Environments sort first (order 0)
        // and render settings second (order 1). If settings ran first, slots pointing at
        // environments added in the same restore would resolve to Guid.Empty.
        var tablePayloads = blueprints.Select(ReadPayload).OrderBy(GetRestoreOrder).ThenBy(payload => payload.Name, StringComparer.Ordinal).ToArray();
        // Payloads are applied one by one without rollback. A failure partway leaves the earlier
        // payloads applied.
        foreach (var payload in tablePayloads)
        {
            RestorePayload(payload);
        }

        RestoredIdentityIds = tablePayloads.Select(payload => payload.IdentityId).ToArray();
    }

    private IReadOnlyList<RhinoEnvironmentBlueprintPayload> CreatePayloads()
    {
        // The render-settings payload is always appended last. A document with no non-default
        // environments still yields exactly one blueprint.
        return EnumerateRenderEnvironments()
            .Select(CreateEnvironmentPayload)
            .Append(CreateRenderSettingsPayload())
            .ToArray();
    }

    private RhinoEnvironmentBlueprintPayload CreateEnvironmentPayload(RenderEnvironment renderEnvironment)
    {
        var definition = new RhinoRenderEnvironmentDefinition(
            renderEnvironment.Xml,
            renderEnvironment.TypeName,
            renderEnvironment.TypeId.ToString("D"),
            renderEnvironment.Hidden,
            renderEnvironment.IsLocked);
        // A locked environment gets exactly one limitation, so its fidelity becomes Partial. An
        // unlocked one has none and stays Full.
        var limitations = renderEnvironment.IsLocked ? new[] { LockedEnvironmentLimitation } : Array.Empty<string>();
        return new RhinoEnvironmentBlueprintPayload(
            1,
            RequireEnvironmentIdentity(renderEnvironment),
            RhinoEnvironmentKind.Environment,
            renderEnvironment.Name,
            new RhinoEnvironmentDefinition(definition, null),
            GetFidelity(limitations),
            CombineLimitations(limitations));
    }

    private RhinoEnvironmentBlueprintPayload CreateRenderSettingsPayload()
    {
        // This fixed identity is never looked up in the document. RestorePayload dispatches on
        // Kind, so this payload always goes to RestoreRenderSettings.
        const string SettingsIdentityId = "rhino-render-settings";
        var settings = _doc.RenderSettings;
        var limitations = new List<string>();
        // The limitations list is filled only by slot capture. An unresolvable ground plane
        // material drops silently to a null reference and adds no limitation.
        var slots = CaptureEnvironmentSlots(settings, limitations);
        var definition = new RhinoRenderSettingsDefinition(
            CaptureGroundPlane(settings.GroundPlane),
            CaptureSkylight(settings.Skylight),
            CaptureBackground(settings),
            CaptureColor(settings.AmbientLight),
            slots);
        return new RhinoEnvironmentBlueprintPayload(
            1,
            SettingsIdentityId,
            RhinoEnvironmentKind.RenderSettings,
            "Document Render Settings",
            new RhinoEnvironmentDefinition(null, definition),
            GetFidelity(limitations),
            CombineLimitations(limitations));
    }

    private RhinoGroundPlaneState CaptureGroundPlane(GroundPlane groundPlane)
    {
        return new RhinoGroundPlaneState(
            groundPlane.Enabled,
            groundPlane.ShadowOnly,
            groundPlane.AutoAltitude,
            groundPlane.ShowUnderside,
            groundPlane.Altitude,
            ResolveRenderMaterialRef(groundPlane.MaterialInstanceId));
    }

    private static RhinoSkylightState CaptureSkylight(Skylight skylight)
    {
        return new RhinoSkylightState(skylight.Enabled, skylight.ShadowIntensity);
    }

    private IReadOnlyList<RhinoEnvironmentSlot> CaptureEnvironmentSlots(RenderSettings settings, List<string> limitations)
    {
        var slots = new List<RhinoEnvironmentSlot>();
        // Walks every value of the Rhino enum. ToEnvironmentUsage throws for any value besides
        // Background, Skylighting and Reflection, which would abort capture.
        foreach (RenderSettings.EnvironmentUsage usage in Enum.GetValues(typeof(RenderSettings.EnvironmentUsage)))
        {
            var enabled = settings.RenderEnvironmentOverride(usage);
            // Only the Standard purpose is read. SetRenderEnvironmentId on restore takes no
            // purpose argument.
            var environmentId = settings.RenderEnvironmentId(usage, RenderSettings.EnvironmentPurpose.Standard);
            var environmentRef = ResolveEnvironmentRefById(environmentId, limitations);
            // Example: skylighting is enabled and its environment exists but has no identity.
            // ResolveEnvironmentRefById adds the missing-ref limitation and returns null, and this
            // adds the unresolved-slot one, so the payload ends up Partial with both sentences. A
            // disabled slot with an empty id adds nothing.
            if (enabled && environmentRef is null)
            {
                limitations.Add(UnresolvedEnabledSlotLimitation);
            }

            slots.Add(new RhinoEnvironmentSlot(ToEnvironmentUsage(usage), enabled, environmentRef));
        }

        return slots;
    }

    private string? ResolveRenderMaterialRef(Guid materialInstanceId)
    {
        if (materialInstanceId == Guid.Empty)
        {
            return null;
        }

        var renderMaterial = _doc.RenderMaterials.Find(materialInstanceId);
        if (renderMaterial is not null)
        {
            return RhinoTimelineIdentityManager.GetRenderContentIdentity(renderMaterial);
        }

        return null;
    }

    /// <summary>
    /// An empty id or an id not found in the table returns null without a limitation. Only an
    /// environment that is found but has no identity is recorded.
    /// </summary>
    private string? ResolveEnvironmentRefById(Guid environmentId, List<string> limitations)
    {
        if (environmentId == Guid.Empty)
        {
            return null;
        }

        var renderEnvironment = _doc.RenderEnvironments.Find(environmentId);
        if (renderEnvironment is null)
        {
            return null;
        }

        var identity = RhinoTimelineIdentityManager.GetRenderContentIdentity(renderEnvironment);
        if (identity is not null)
        {
            return identity;
        }

        limitations.Add(MissingEnvironmentRefLimitation);
        return null;
    }

    private void RestorePayload(RhinoEnvironmentBlueprintPayload payload)
    {
        switch (payload.Kind)
        {
            case RhinoEnvironmentKind.Environment:
                RestoreEnvironment(payload);
                break;
            case RhinoEnvironmentKind.RenderSettings:
                RestoreRenderSettings(payload);
                break;
            default:
                // Also catches Kind values from newer or hand-edited payloads, which
                // GetRestoreOrder sorted last as order 2.
                throw new InvalidOperationException($"Unsupported Rhino environment kind: {payload.Kind}");
        }
    }

    private void RestoreEnvironment(RhinoEnvironmentBlueprintPayload payload)
    {
        // An Environment payload must carry the environment half of the definition. The other half
        // is expected to be null.
        var definition = payload.Definition.Environment ?? throw new InvalidOperationException("Environment payload has no definition: " + payload.IdentityId);
        // The identity is parsed as a Guid and looked up. An identity not in Guid form finds
        // nothing, so the environment is added as new.
        var existing = FindEnvironmentByIdentity(payload.IdentityId);
        if (existing is not null)
        {
            ReapplyEnvironment(existing, payload, definition);
            return;
        }

        AddEnvironment(payload, definition);
    }

    private void ReapplyEnvironment(RenderEnvironment existing, RhinoEnvironmentBlueprintPayload payload, RhinoRenderEnvironmentDefinition definition)
    {
        // Parsing happens before BeginChange, so invalid XML throws without opening a change block
        // on the existing environment.
        var replacement = ParseEnvironment(definition.Xml, payload.IdentityId);
        existing.BeginChange(RenderContent.ChangeContexts.Program);
        try
        {
            // A failed Replace throws inside the try, and finally still calls EndChange so the
            // change block is always closed.
            if (!existing.Replace(replacement))
            {
                throw new InvalidOperationException("Failed to restore Rhino render environment '" + payload.Name + "' in place.");
            }

            // Name and Hidden are set after Replace so the replacement XML cannot override them.
            // IsLocked is deliberately left as it is.
            existing.Name = payload.Name;
            existing.Hidden = definition.Hidden;
        }
        finally
        {
            existing.EndChange();
        }

        // Re-stamped after the change block, so the existing environment keeps the payload's
        // identity after Replace.
        RhinoTimelineIdentityManager.StampRenderEnvironmentIdentity(_doc, existing, payload.IdentityId);
    }

    private void AddEnvironment(RhinoEnvironmentBlueprintPayload payload, RhinoRenderEnvironmentDefinition definition)
    {
        var renderEnvironment = ParseEnvironment(definition.Xml, payload.IdentityId);
        renderEnvironment.Name = payload.Name;
        renderEnvironment.Hidden = definition.Hidden;
        // IsLocked is only settable here, before the content joins the document, as
        // LockedEnvironmentLimitation describes.
        renderEnvironment.IsLocked = definition.IsLocked;
        if (!_doc.RenderEnvironments.Add(renderEnvironment))
        {
            throw new InvalidOperationException("Failed to restore Rhino render environment '" + payload.Name + "'.");
        }

        // The identity is looked up again after Add so the stamp goes on the document's instance.
        // It falls back to the parsed object when the identity is not a Guid or is not found.
        var addedEnvironment = FindEnvironmentByIdentity(payload.IdentityId) ?? renderEnvironment;
        RhinoTimelineIdentityManager.StampRenderEnvironmentIdentity(_doc, addedEnvironment, payload.IdentityId);
    }

    private RenderEnvironment ParseEnvironment(string xml, string identityId)
    {
        // The XML is parsed against this document. A null result and a non-environment result each
        // throw with the payload's identity.
        var content = RenderContent.FromXml(xml, _doc) ??
                      throw new InvalidOperationException("Invalid Rhino RenderEnvironment XML payload: " + identityId);
        return content as RenderEnvironment ??
               throw new InvalidOperationException("Rhino environment payload is not a render environment: " + identityId);
    }

    private void RestoreRenderSettings(RhinoEnvironmentBlueprintPayload payload)
    {
        var definition = payload.Definition.RenderSettings ?? throw new InvalidOperationException("Render settings payload has no definition: " + payload.IdentityId);
        // Each step below changes this settings object. The assignment at the end writes it back
        // to the document, so the changes take effect there in one step.
        var settings = _doc.RenderSettings;
        ApplyGroundPlane(settings.GroundPlane, definition.GroundPlane);
        ApplySkylight(settings.Skylight, definition.Skylight);
        ApplyBackground(settings, definition.Background);
        settings.AmbientLight = ToColor(definition.AmbientLight);
        ApplyEnvironmentSlots(settings, definition.EnvironmentSlots);
        _doc.RenderSettings = settings;
    }

    private void ApplyGroundPlane(GroundPlane groundPlane, RhinoGroundPlaneState state)
    {
        groundPlane.Enabled = state.Enabled;
        groundPlane.ShadowOnly = state.ShadowOnly;
        groundPlane.AutoAltitude = state.AutoAltitude;
        groundPlane.ShowUnderside = state.ShowUnderside;
        groundPlane.Altitude = state.Altitude;
        // A null reference, a reference that is not a Guid, or a missing material all give
        // Guid.Empty, which clears any ground plane material.
        groundPlane.MaterialInstanceId = ResolveRenderMaterialId(state.MaterialRef);
    }

    private static void ApplySkylight(Skylight skylight, RhinoSkylightState state)
    {
        skylight.Enabled = state.Enabled;
        skylight.ShadowIntensity = state.ShadowIntensity;
    }

    private void ApplyBackground(RenderSettings settings, RhinoBackgroundState state)
    {
        settings.BackgroundStyle = ToBackgroundStyle(state.Style);
        settings.BackgroundColorTop = ToColor(state.ColorTop);
        settings.BackgroundColorBottom = ToColor(state.ColorBottom);
    }

    private void ApplyEnvironmentSlots(RenderSettings settings, IReadOnlyList<RhinoEnvironmentSlot> slots)
    {
        foreach (var slot in slots)
        {
            var usage = ToRenderSettingsUsage(slot.Usage);
            settings.SetRenderEnvironmentOverride(usage, slot.Override);
            // The override flag is always written. An unresolved reference still writes
            // Guid.Empty, which replaces whatever environment the slot held.
            settings.SetRenderEnvironmentId(usage, ResolveEnvironmentId(slot.EnvironmentRef));
        }
    }

    private Guid ResolveRenderMaterialId(string? materialRef)
    {
        if (materialRef is null)
        {
            return Guid.Empty;
        }

        var renderMaterial = FindRenderMaterialByIdentity(materialRef);
        return renderMaterial?.Id ?? Guid.Empty;
    }

    private Guid ResolveEnvironmentId(string? environmentRef)
    {
        if (environmentRef is null)
        {
            return Guid.Empty;
        }

        var renderEnvironment = FindEnvironmentByIdentity(environmentRef);
        return renderEnvironment?.Id ?? Guid.Empty;
    }

    /// <summary>
    /// Identities are matched by parsing them as the environment's Guid, so strings in any other
    /// form never match existing content.
    /// </summary>
    private RenderEnvironment? FindEnvironmentByIdentity(string identityId)
    {
        if (!Guid.TryParse(identityId, out var guid))
        {
            return null;
        }

        return _doc.RenderEnvironments.Find(guid);
    }

    private RenderMaterial? FindRenderMaterialByIdentity(string identityId)
    {
        if (!Guid.TryParse(identityId, out var guid))
        {
            return null;
        }

        return _doc.RenderMaterials.Find(guid);
    }

    private IReadOnlyList<RenderEnvironment> EnumerateRenderEnvironments()
    {
        // The default instance is excluded. Ordinal name order makes blueprint order stable across
        // captures of the same document.
        return _doc.RenderEnvironments
            .Where(renderEnvironment => !renderEnvironment.IsDefaultInstance)
            .OrderBy(renderEnvironment => renderEnvironment.Name, StringComparer.Ordinal)
            .ToArray();
    }

    private static RhinoBackgroundState CaptureBackground(RenderSettings settings)
    {
        return new RhinoBackgroundState(
            ToBackgroundStyle(settings.BackgroundStyle),
            CaptureColor(settings.BackgroundColorTop),
            CaptureColor(settings.BackgroundColorBottom));
    }

    /// <summary>
    /// This overload and the one below are mirror maps. A new style must be added to both, or
    /// capture or restore throws for it.
    /// </summary>
    private static RhinoBackgroundStyle ToBackgroundStyle(BackgroundStyle style)
    {
        return style switch
        {
            BackgroundStyle.SolidColor => RhinoBackgroundStyle.SolidColor,
            BackgroundStyle.Gradient => RhinoBackgroundStyle.Gradient,
            BackgroundStyle.Environment => RhinoBackgroundStyle.Environment,
            BackgroundStyle.WallpaperImage => RhinoBackgroundStyle.WallpaperImage,
            _ => throw new InvalidOperationException($"Unsupported Rhino background style: {style}"),
        };
    }

    private static BackgroundStyle ToBackgroundStyle(RhinoBackgroundStyle style)
    {
        return style switch
        {
            RhinoBackgroundStyle.SolidColor => BackgroundStyle.SolidColor,
            RhinoBackgroundStyle.Gradient => BackgroundStyle.Gradient,
            RhinoBackgroundStyle.Environment => BackgroundStyle.Environment,
            RhinoBackgroundStyle.WallpaperImage => BackgroundStyle.WallpaperImage,
            _ => throw new InvalidOperationException($"Unsupported Rhino background style: {style}"),
        };
    }

    private static RhinoEnvironmentBlueprintPayload ReadPayload(TimelineBlueprint blueprint)
    {
        // The format must match exactly, with ordinal comparison. Any other version or media type
        // is rejected, not migrated.
        if (!string.Equals(blueprint.Format, "application/vnd.almetec.timeline.rhino-environment+json;version=1", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Unsupported Rhino environment blueprint format: " + blueprint.Format);
        }

        return JsonSerializer.Deserialize<RhinoEnvironmentBlueprintPayload>(blueprint.Payload, JsonDefaults.Options) ??
               throw new InvalidOperationException("Invalid Rhino environment blueprint payload: " + blueprint.IdentityId);
    }

    /// <summary>
    /// Unknown kinds sort last so that known payloads are restored before RestorePayload throws on
    /// the unknown one.
    /// </summary>
    private static int GetRestoreOrder(RhinoEnvironmentBlueprintPayload payload)
    {
        return payload.Kind switch
        {
            RhinoEnvironmentKind.Environment => 0,
            RhinoEnvironmentKind.RenderSettings => 1,
            _ => 2,
        };
    }

    private static RhinoEnvironmentUsage ToEnvironmentUsage(RenderSettings.EnvironmentUsage usage)
    {
        return usage switch
        {
            RenderSettings.EnvironmentUsage.Background => RhinoEnvironmentUsage.Background,
            RenderSettings.EnvironmentUsage.Skylighting => RhinoEnvironmentUsage.Skylighting,
            RenderSettings.EnvironmentUsage.Reflection => RhinoEnvironmentUsage.Reflection,
            _ => throw new InvalidOperationException($"Unsupported Rhino render environment usage: {usage}"),
        };
    }

    private static RenderSettings.EnvironmentUsage ToRenderSettingsUsage(RhinoEnvironmentUsage usage)
    {
        return usage switch
        {
            RhinoEnvironmentUsage.Background => RenderSettings.EnvironmentUsage.Background,
            RhinoEnvironmentUsage.Skylighting => RenderSettings.EnvironmentUsage.Skylighting,
            RhinoEnvironmentUsage.Reflection => RenderSettings.EnvironmentUsage.Reflection,
            _ => throw new InvalidOperationException($"Unsupported Rhino render environment usage: {usage}"),
        };
    }

    /// <summary>
    /// Unlike slot references, environments themselves must have an identity, because it becomes
    /// their blueprint and manifest id.
    /// </summary>
    private static string RequireEnvironmentIdentity(RenderEnvironment renderEnvironment)
    {
        return RhinoTimelineIdentityManager.GetRenderContentIdentity(renderEnvironment) ??
               throw new InvalidOperationException("Rhino render environment is missing a persistent Timeline identity: " + renderEnvironment.Name);
    }

    private static RhinoTimelineColor CaptureColor(Color color)
    {
        // Channels are stored by name, so the order only matters on the way back. For example, R10
        // G20 B30 A255 is restored as FromArgb(255, 10, 20, 30), since FromArgb takes alpha first.
        return new RhinoTimelineColor(color.R, color.G, color.B, color.A);
    }

    private static Color ToColor(RhinoTimelineColor color)
    {
        return Color.FromArgb(color.Alpha, color.Red, color.Green, color.Blue);
    }

    private static TimelineRestoreFidelity GetFidelity(IReadOnlyList<string> limitations)
    {
        // Any limitation at all downgrades the payload from Full to Partial.
        return limitations.Count == 0 ? TimelineRestoreFidelity.Full : TimelineRestoreFidelity.Partial;
    }

    private static string? CombineLimitations(IReadOnlyList<string> limitations)
    {
        // Blank entries are dropped and exact duplicates merged before joining with a space. For
        // example, two enabled slots that both fail to resolve add the same sentence twice, but it
        // appears once. An empty list yields null, not an empty string.
        var combined = limitations.Where(limitation => !string.IsNullOrWhiteSpace(limitation)).Distinct(StringComparer.Ordinal).ToArray();
        return combined.Length == 0 ? null : string.Join(" ", combined);
    }
}
