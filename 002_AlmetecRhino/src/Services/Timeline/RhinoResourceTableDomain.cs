/*
 * Captures this document's render materials, materials, linetypes, hatch patterns and dimension
 * styles as JSON blueprints, each rated Full or Partial with limitation text, and restores them
 * into the same RhinoDoc. Capture walks the tables kind by kind, sorts each by name, and turns
 * every item into a payload holding Rhino's native JSON, a few readable fields and identity
 * references. Each payload is serialized and paired with a manifest entry. Restore validates and
 * orders the blueprints so referenced items exist first, then finds each live item by identity
 * (falling back to name) and either adds it or modifies it in place, stamping the identity. Cross
 * references, from material to render content and from dimension style to parent, are stored as
 * identity ids and resolved against the live document at restore time.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Render;
using Rhino.Runtime;
using Almetec.Core.Constants;
using Almetec.Core.Services.Timeline;

namespace Almetec.Rhino.Services.Timeline;

internal sealed partial class RhinoResourceTableDomain : ITimelineDomain
{
    /// <summary>
    /// ReadPayload rejects any blueprint whose Format differs from this string by ordinal
    /// comparison, so changing it makes previously captured blueprints unreadable.
    /// </summary>
    private const string BlueprintFormat = "application/vnd.almetec.timeline.rhino-resource-table+json;version=1";
    /// <summary>
    /// Written into every payload; nothing in this class reads it back.
    /// </summary>
    private const int PayloadVersion = 1;
    /// <summary>
    /// Attached to every render content payload and to every material that has linked render
    /// content; any entry in a limitation list makes GetFidelity return Partial.
    /// </summary>
    private const string RenderContentIdentityLimitation =
        "Rhino RenderContent exposes no UserDictionary; Timeline identity is persisted through RenderContent.Id and captured XML is stored in the resource blueprint.";
    /// <summary>
    /// Added only to render content payloads, after the identity limitation.
    /// </summary>
    private const string ExistingRenderContentReplaceLimitation =
        "Restore reapplies captured RenderContent XML with RenderContent.Replace; RhinoCommon may still omit provider-private state not represented in the XML.";
    /// <summary>
    /// Recorded for linetypes whose pattern is locked, making them Partial; RestoreLinetype then
    /// relinks an existing linetype instead of rebuilding one.
    /// </summary>
    private const string LockedLinetypeLimitation =
        "Locked Rhino linetype pattern cannot be recreated if missing; restore relinks the existing linetype by identity or name.";

    /// <summary>
    /// Every capture reads this document and every restore writes to it; it is set once and is
    /// never null.
    /// </summary>
    private readonly RhinoDoc _doc;

    public RhinoResourceTableDomain(RhinoDoc doc)
    {
        _doc = doc ?? throw new ArgumentNullException(nameof(doc));
    }

    /// <summary>
    /// Written into every blueprint, manifest entry and payload this class produces.
    /// </summary>
    public string DomainId => "rhino-resource-table";

    /// <summary>
    /// Declares no other timeline domains as dependencies.
    /// </summary>
    public IReadOnlyList<string> DependsOn { get; } = Array.Empty<string>();

    /// <summary>
    /// Replaced at the end of each Restore that completes; if a restore throws partway, it keeps
    /// the previous call's value.
    /// </summary>
    public IReadOnlyList<string> RestoredIdentityIds { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// Produces one blueprint and one manifest entry per payload, in matching order. The blueprint
    /// carries the serialized bytes and the manifest entry carries fidelity and limitation text. If
    /// any captured item lacks a timeline identity, RequireIdentity throws and the whole capture
    /// fails without returning anything.
    /// </summary>
    public TimelineDomainCapture Capture(TimelineCaptureContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        List<TimelineBlueprint> blueprints = new();
        List<TimelineManifestEntry> manifestEntries = new();
        foreach (RhinoResourceTableBlueprintPayload payload in CreatePayloads())
        {
            // Uses the same JsonDefaults.Options that ReadPayload uses, so both sides must keep to
            // one set of options.
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(payload, JsonDefaults.Options);
            blueprints.Add(new TimelineBlueprint(
                payload.IdentityId,
                DomainId,
                BlueprintFormat,
                bytes,
                payload.Fidelity,
                null));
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

        // Blueprints are restored in a fixed kind order so references already exist when a
        // dependent item is read: render contents before materials that point at them, and
        // dimension styles last. Within one kind the order is by name, ordinal, so repeated
        // restores are deterministic, except that a dimension style's parent comes before it.
        RhinoResourceTableBlueprintPayload[] payloads = OrderDimensionStyleParentsFirst(blueprints
            .Select(ReadPayload)
            .OrderBy(GetRestoreOrder)
            .ThenBy(payload => payload.Name, StringComparer.Ordinal)
            .ToArray());

        // Payloads are applied one at a time. An exception stops the loop, and items applied
        // before it stay changed in the document.
        foreach (RhinoResourceTableBlueprintPayload payload in payloads)
        {
            RestorePayload(payload);
        }

        // Identity ids in the order they were applied, including linetypes that were only
        // relinked.
        RestoredIdentityIds = payloads.Select(payload => payload.IdentityId).ToArray();
    }

    /// <summary>
    /// Works depth first and keeps the input order, except that a dimension style's parent, when
    /// found by identity in the same batch, is emitted just before the first child that needs it.
    /// Other kinds pass through in place. Example: [A (parent B), B, C] becomes [B, A, C]. A parent
    /// outside the batch is skipped here and is resolved against the document during restore.
    /// </summary>
    private static RhinoResourceTableBlueprintPayload[] OrderDimensionStyleParentsFirst(
        RhinoResourceTableBlueprintPayload[] payloads)
    {
        // If several dimension style payloads share an identity id, the first one in the input is
        // the one used as a parent.
        Dictionary<string, RhinoResourceTableBlueprintPayload> styles = payloads
            .Where(payload => payload.ResourceKind == RhinoTimelineResourceKind.DimensionStyle)
            .GroupBy(payload => payload.IdentityId, StringComparer.Ordinal)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.Ordinal);
        List<RhinoResourceTableBlueprintPayload> ordered = new();
        // Visited is tracked by object reference, so each array element is emitted exactly once.
        // This also stops cycles: for A→B→A, Visit(A) marks A, visits B, and B's parent A is
        // already marked, so the output is [B, A].
        HashSet<RhinoResourceTableBlueprintPayload> visited = new(ReferenceEqualityComparer.Instance);

        void Visit(RhinoResourceTableBlueprintPayload payload)
        {
            if (!visited.Add(payload))
            {
                return;
            }

            // Only dimension styles carry a parent reference; every other kind is emitted without
            // recursion.
            string? parentRef = payload.ResourceKind == RhinoTimelineResourceKind.DimensionStyle
                ? payload.Definition?.DimensionStyle?.ParentStyleRef
                : null;
            if (parentRef is not null && styles.TryGetValue(parentRef, out RhinoResourceTableBlueprintPayload? parent))
            {
                Visit(parent);
            }

            ordered.Add(payload);
        }

        foreach (RhinoResourceTableBlueprintPayload payload in payloads)
        {
            Visit(payload);
        }

        return ordered.ToArray();
    }

    /// <summary>
    /// Builds payloads in the same kind order that GetRestoreOrder uses, and each Enumerate method
    /// sorts by name with ordinal comparison. Capturing an unchanged document therefore yields the
    /// same sequence every time.
    /// </summary>
    private IReadOnlyList<RhinoResourceTableBlueprintPayload> CreatePayloads()
    {
        List<RhinoResourceTableBlueprintPayload> payloads = new();
        payloads.AddRange(EnumerateRenderMaterials().Select(CreateRenderContentPayload));
        payloads.AddRange(EnumerateMaterials().Select(CreateMaterialPayload));
        payloads.AddRange(EnumerateLinetypes().Select(CreateLinetypePayload));
        payloads.AddRange(EnumerateHatchPatterns().Select(CreateHatchPatternPayload));
        payloads.AddRange(EnumerateDimensionStyles().Select(CreateDimensionStylePayload));
        return payloads.ToArray();
    }

    private RhinoResourceTableBlueprintPayload CreateRenderContentPayload(RenderMaterial renderMaterial)
    {
        // The full XML is what restore rebuilds from. Restore then reapplies only Name, Hidden,
        // IsLocked, Notes and Tags from the definition.
        RhinoRenderContentDefinition definition = new(
            renderMaterial.Xml,
            renderMaterial.TypeName,
            renderMaterial.TypeId.ToString("D"),
            renderMaterial.Hidden,
            renderMaterial.IsLocked,
            RhinoTimelineHelpers.NormalizeOptional(renderMaterial.Notes),
            RhinoTimelineHelpers.NormalizeOptional(renderMaterial.Tags));

        // Render content payloads are always Partial and carry both limitation notes, joined by a
        // space.
        return new RhinoResourceTableBlueprintPayload(
            PayloadVersion,
            RequireIdentity(renderMaterial),
            DomainId,
            RhinoTimelineResourceKind.RenderContent,
            renderMaterial.Name,
            new RhinoResourceTableDefinition(definition, null, null, null, null),
            TimelineRestoreFidelity.Partial,
            RenderContentIdentityLimitation + " " + ExistingRenderContentReplaceLimitation);
    }

    /// <summary>
    /// Material payloads are Full unless linked render content is found, and then they carry one
    /// limitation.
    /// </summary>
    private RhinoResourceTableBlueprintPayload CreateMaterialPayload(Material material)
    {
        List<string> limitations = new();
        // The linked render content may have no identity. In that case RenderContentRef is stored
        // as null and restore does not relink it, but the material is still marked Partial.
        RenderMaterial? renderMaterial = ResolveMaterialRenderContent(material);
        string? renderMaterialIdentity = renderMaterial is null
            ? null
            : RhinoTimelineIdentityManager.GetRenderContentIdentity(renderMaterial);
        // Any linked render content marks the material Partial, since that link is kept through
        // render content Id only.
        if (renderMaterial is not null)
        {
            limitations.Add(RenderContentIdentityLimitation);
        }

        // The native JSON holds the whole material; the color, shine, transparency and
        // reflectivity are readable copies. Restore reads only NativeJson and RenderContentRef.
        RhinoMaterialDefinition definition = new(
            ToNativeJson(material),
            CaptureColor(material.DiffuseColor),
            material.Shine,
            material.Transparency,
            material.Reflectivity,
            renderMaterialIdentity,
            renderMaterial?.Name);

        return new RhinoResourceTableBlueprintPayload(
            PayloadVersion,
            RequireIdentity(material),
            DomainId,
            RhinoTimelineResourceKind.Material,
            material.Name,
            new RhinoResourceTableDefinition(null, definition, null, null, null),
            GetFidelity(limitations),
            CombineLimitations(limitations));
    }

    /// <summary>
    /// A locked pattern is both recorded as a limitation and stored as IsPatternLocked, which is
    /// the flag RestoreLinetype branches on.
    /// </summary>
    private RhinoResourceTableBlueprintPayload CreateLinetypePayload(Linetype linetype)
    {
        List<string> limitations = new();
        if (linetype.IsPatternLocked)
        {
            limitations.Add(LockedLinetypeLimitation);
        }

        RhinoLinetypeDefinition definition = new(
            ToNativeJson(linetype),
            linetype.PatternLength,
            linetype.SegmentCount,
            linetype.LineCapStyle.ToString(),
            linetype.LineJoinStyle.ToString(),
            linetype.Width,
            linetype.WidthUnits.ToString(),
            linetype.AlwaysModelDistances,
            linetype.IsPatternLocked);

        return new RhinoResourceTableBlueprintPayload(
            PayloadVersion,
            RequireIdentity(linetype),
            DomainId,
            RhinoTimelineResourceKind.Linetype,
            linetype.Name,
            new RhinoResourceTableDefinition(null, null, definition, null, null),
            GetFidelity(limitations),
            CombineLimitations(limitations));
    }

    private RhinoResourceTableBlueprintPayload CreateHatchPatternPayload(HatchPattern hatchPattern)
    {
        // Hatch patterns record no limitations, so their payloads are always Full with no
        // limitation text.
        RhinoHatchPatternDefinition definition = new(
            ToNativeJson(hatchPattern),
            hatchPattern.Description,
            hatchPattern.FillType.ToString(),
            hatchPattern.HatchLineCount);

        return new RhinoResourceTableBlueprintPayload(
            PayloadVersion,
            RequireIdentity(hatchPattern),
            DomainId,
            RhinoTimelineResourceKind.HatchPattern,
            hatchPattern.Name,
            new RhinoResourceTableDefinition(null, null, null, definition, null),
            TimelineRestoreFidelity.Full,
            null);
    }

    private RhinoResourceTableBlueprintPayload CreateDimensionStylePayload(DimensionStyle dimensionStyle)
    {
        // An empty ParentId means no parent. If the parent id is set but FindId returns null, both
        // parent fields are stored as null and no limitation is recorded, so the payload stays
        // Full.
        DimensionStyle? parent = dimensionStyle.ParentId == Guid.Empty
            ? null
            : _doc.DimStyles.FindId(dimensionStyle.ParentId);
        string? parentIdentity = parent is null
            ? null
            : RhinoTimelineIdentityManager.GetDimensionStyleIdentity(parent);
        List<string> limitations = new();
        // A parent that exists but has no identity cannot be relinked later, so the payload is
        // marked Partial.
        if (parent is not null && parentIdentity is null)
        {
            limitations.Add($"Dimension style '{dimensionStyle.Name}' parent '{parent.Name}' is missing a Timeline identity.");
        }

        // Stores the parent by identity and by name, and the font face name as a readable field.
        RhinoDimensionStyleDefinition definition = new(
            ToNativeJson(dimensionStyle),
            parentIdentity,
            parent?.Name,
            RhinoTimelineHelpers.NormalizeOptional(dimensionStyle.Font?.FaceName));

        return new RhinoResourceTableBlueprintPayload(
            PayloadVersion,
            RequireIdentity(dimensionStyle),
            DomainId,
            RhinoTimelineResourceKind.DimensionStyle,
            dimensionStyle.Name,
            new RhinoResourceTableDefinition(null, null, null, null, definition),
            GetFidelity(limitations),
            CombineLimitations(limitations));
    }

    /// <summary>
    /// Dispatches on kind. An unknown kind throws, which aborts the rest of Restore.
    /// </summary>
    private void RestorePayload(RhinoResourceTableBlueprintPayload payload)
    {
        switch (payload.ResourceKind)
        {
            case RhinoTimelineResourceKind.RenderContent:
                RestoreRenderContent(payload);
                break;
            case RhinoTimelineResourceKind.Material:
                RestoreMaterial(payload);
                break;
            case RhinoTimelineResourceKind.Linetype:
                RestoreLinetype(payload);
                break;
            case RhinoTimelineResourceKind.HatchPattern:
                RestoreHatchPattern(payload);
                break;
            case RhinoTimelineResourceKind.DimensionStyle:
                RestoreDimensionStyle(payload);
                break;
            default:
                throw new InvalidOperationException($"Unsupported Rhino resource kind: {payload.ResourceKind}");
        }
    }

    /// <summary>
    /// An existing render material, found by identity or by an unclaimed name, is replaced in
    /// place; otherwise a new one is parsed and added.
    /// </summary>
    private void RestoreRenderContent(RhinoResourceTableBlueprintPayload payload)
    {
        RhinoRenderContentDefinition definition = payload.Definition.RenderContent
            ?? throw new InvalidOperationException($"RenderContent payload has no definition: {payload.IdentityId}");
        RenderMaterial? existing = FindRenderMaterial(payload);
        if (existing is null)
        {
            AddRenderContent(payload, definition);
            return;
        }

        ReapplyRenderContent(existing, payload, definition);
    }

    private void AddRenderContent(
        RhinoResourceTableBlueprintPayload payload,
        RhinoRenderContentDefinition definition)
    {
        RenderMaterial renderMaterial = ParseRenderMaterial(definition.Xml, payload.IdentityId);
        // Metadata is applied before Add, so the instance added to the table already has the
        // captured name, visibility, lock state, notes and tags.
        ApplyRenderContentMetadataDirect(renderMaterial, payload, definition);

        if (!_doc.RenderMaterials.Add(renderMaterial))
        {
            throw new InvalidOperationException($"Failed to restore Rhino RenderContent '{payload.Name}'.");
        }

        // After Add, the identity is looked up as a render content Id in the table; if that fails,
        // the parsed instance itself is stamped.
        RenderMaterial restored = FindRenderMaterialByIdentity(payload.IdentityId) ?? renderMaterial;
        RhinoTimelineIdentityManager.StampRenderMaterialIdentity(_doc, restored, payload.IdentityId);
    }

    private void ReapplyRenderContent(
        RenderMaterial renderMaterial,
        RhinoResourceTableBlueprintPayload payload,
        RhinoRenderContentDefinition definition)
    {
        // The XML is parsed before either change bracket opens, so invalid XML throws without
        // leaving the table or the material in a change state.
        RenderMaterial replacement = ParseRenderMaterial(definition.Xml, payload.IdentityId);
        // The nested BeginChange/EndChange pairs sit in finally blocks, so both brackets close
        // even when Replace fails and throws.
        _doc.RenderMaterials.BeginChange(RenderContent.ChangeContexts.Program);
        try
        {
            renderMaterial.BeginChange(RenderContent.ChangeContexts.Program);
            try
            {
                if (!renderMaterial.Replace(replacement))
                {
                    throw new InvalidOperationException($"Failed to restore Rhino RenderContent '{payload.Name}' in place.");
                }

                ApplyRenderContentMetadataDirect(renderMaterial, payload, definition);
            }
            finally
            {
                renderMaterial.EndChange();
            }
        }
        finally
        {
            _doc.RenderMaterials.EndChange();
        }

        // The identity is stamped only after both change brackets have closed.
        RhinoTimelineIdentityManager.StampRenderMaterialIdentity(_doc, renderMaterial, payload.IdentityId);
    }

    private RenderMaterial ParseRenderMaterial(string? xml, string identityId)
    {
        // Throws when the XML cannot be parsed, and throws a separate error when it parses to
        // render content that is not a material.
        RenderContent content = RenderContent.FromXml(xml, _doc)
            ?? throw new InvalidOperationException($"Invalid Rhino RenderContent XML payload: {identityId}");
        return content as RenderMaterial
            ?? throw new InvalidOperationException($"Rhino RenderContent payload is not a render material: {identityId}");
    }

    private static void ApplyRenderContentMetadataDirect(
        RenderMaterial renderMaterial,
        RhinoResourceTableBlueprintPayload payload,
        RhinoRenderContentDefinition definition)
    {
        renderMaterial.Name = payload.Name;
        renderMaterial.Hidden = definition.Hidden;
        renderMaterial.IsLocked = definition.IsLocked;
        // Null notes and tags are written as empty strings.
        renderMaterial.Notes = definition.Notes ?? string.Empty;
        renderMaterial.Tags = definition.Tags ?? string.Empty;
    }

    /// <summary>
    /// Builds a new Material from the native JSON and applies the payload name, the render link and
    /// the identity. Only then does it look for an existing entry, so an added or modified entry
    /// always carries the stamped identity.
    /// </summary>
    private void RestoreMaterial(RhinoResourceTableBlueprintPayload payload)
    {
        RhinoMaterialDefinition definition = payload.Definition.Material
            ?? throw new InvalidOperationException($"Material payload has no definition: {payload.IdentityId}");
        Material material = ReadNative<Material>(definition.NativeJson, payload.IdentityId, "material");
        material.Name = payload.Name;

        if (definition.RenderContentRef is not null)
        {
            // The render content link is resolved against the live document, which works only
            // because render contents were restored first. An unresolved link becomes Guid.Empty
            // for a Partial payload and throws for a Full one.
            material.RenderMaterialInstanceId = ResolveRenderContentId(payload, definition.RenderContentRef);
        }

        RhinoTimelineIdentityManager.StampModelComponentIdentity(material, payload.IdentityId);
        // A name match that carries a different identity throws here, before anything is written
        // for this payload.
        Material? existing = FindMaterial(payload);
        if (existing is null)
        {
            if (_doc.Materials.Add(material) < 0)
            {
                throw new InvalidOperationException($"Failed to restore Rhino material '{payload.Name}'.");
            }

            return;
        }

        // Modify overwrites the table slot of the entry that was found, keeping its MaterialIndex.
        if (!_doc.Materials.Modify(material, existing.MaterialIndex, quiet: true))
        {
            throw new InvalidOperationException($"Failed to update Rhino material '{payload.Name}'.");
        }
    }

    /// <summary>
    /// Handles three cases: locked and present only gets its identity restamped; locked and missing
    /// throws; unlocked is rebuilt from JSON and then added or modified.
    /// </summary>
    private void RestoreLinetype(RhinoResourceTableBlueprintPayload payload)
    {
        RhinoLinetypeDefinition definition = payload.Definition.Linetype
            ?? throw new InvalidOperationException($"Linetype payload has no definition: {payload.IdentityId}");
        Linetype? existing = FindLinetype(payload);
        if (existing is not null && definition.IsPatternLocked)
        {
            StampIfNeeded(existing, payload.IdentityId);
            return;
        }

        if (existing is null && definition.IsPatternLocked)
        {
            throw new InvalidOperationException(
                $"Locked Rhino linetype is missing and cannot be recreated: {payload.IdentityId}");
        }

        // For unlocked linetypes the steps match RestoreMaterial: rebuild, rename, stamp, then Add
        // or Modify at the existing LinetypeIndex.
        Linetype linetype = ReadNative<Linetype>(definition.NativeJson, payload.IdentityId, "linetype");
        linetype.Name = payload.Name;
        RhinoTimelineIdentityManager.StampModelComponentIdentity(linetype, payload.IdentityId);
        if (existing is null)
        {
            if (_doc.Linetypes.Add(linetype) < 0)
            {
                throw new InvalidOperationException($"Failed to restore Rhino linetype '{payload.Name}'.");
            }

            return;
        }

        if (!_doc.Linetypes.Modify(linetype, existing.LinetypeIndex, quiet: true))
        {
            throw new InvalidOperationException($"Failed to update Rhino linetype '{payload.Name}'.");
        }
    }

    private void RestoreHatchPattern(RhinoResourceTableBlueprintPayload payload)
    {
        RhinoHatchPatternDefinition definition = payload.Definition.HatchPattern
            ?? throw new InvalidOperationException($"Hatch pattern payload has no definition: {payload.IdentityId}");
        // The pattern is rebuilt and stamped before the lookup; an existing pattern is overwritten
        // at its Index.
        HatchPattern hatchPattern = ReadNative<HatchPattern>(definition.NativeJson, payload.IdentityId, "hatch pattern");
        hatchPattern.Name = payload.Name;
        RhinoTimelineIdentityManager.StampModelComponentIdentity(hatchPattern, payload.IdentityId);

        HatchPattern? existing = FindHatchPattern(payload);
        if (existing is null)
        {
            if (_doc.HatchPatterns.Add(hatchPattern) < 0)
            {
                throw new InvalidOperationException($"Failed to restore Rhino hatch pattern '{payload.Name}'.");
            }

            return;
        }

        if (!_doc.HatchPatterns.Modify(hatchPattern, existing.Index, quiet: true))
        {
            throw new InvalidOperationException($"Failed to update Rhino hatch pattern '{payload.Name}'.");
        }
    }

    /// <summary>
    /// The parent is resolved before Add or Modify. Because OrderDimensionStyleParentsFirst ran
    /// earlier, a parent from the same batch is already in the document.
    /// </summary>
    private void RestoreDimensionStyle(RhinoResourceTableBlueprintPayload payload)
    {
        RhinoDimensionStyleDefinition definition = payload.Definition.DimensionStyle
            ?? throw new InvalidOperationException($"Dimension style payload has no definition: {payload.IdentityId}");
        DimensionStyle dimensionStyle = ReadNative<DimensionStyle>(
            definition.NativeJson,
            payload.IdentityId,
            "dimension style");
        dimensionStyle.Name = payload.Name;
        dimensionStyle.ParentId = ResolveDimensionStyleParentId(payload, definition.ParentStyleRef);
        RhinoTimelineIdentityManager.StampModelComponentIdentity(dimensionStyle, payload.IdentityId);

        DimensionStyle? existing = FindDimensionStyle(payload);
        if (existing is null)
        {
            if (_doc.DimStyles.Add(dimensionStyle, false) < 0)
            {
                throw new InvalidOperationException($"Failed to restore Rhino dimension style '{payload.Name}'.");
            }

            return;
        }

        // The existing style is updated by its Id rather than by index.
        if (!_doc.DimStyles.Modify(dimensionStyle, existing.Id, quiet: true))
        {
            throw new InvalidOperationException($"Failed to update Rhino dimension style '{payload.Name}'.");
        }
    }

    /// <summary>
    /// The identity id must parse as a GUID, otherwise this throws whatever the fidelity.
    /// CreateMaterialPayload only sets RenderContentRef when linked render content exists, and that
    /// always makes the payload Partial. So captured materials get Guid.Empty here instead of an
    /// exception.
    /// </summary>
    private Guid ResolveRenderContentId(RhinoResourceTableBlueprintPayload payload, string identityId)
    {
        RenderMaterial? renderMaterial = FindRenderMaterialByIdentity(identityId);
        if (renderMaterial is not null)
        {
            return renderMaterial.Id;
        }

        if (payload.Fidelity != TimelineRestoreFidelity.Full)
        {
            return Guid.Empty;
        }

        throw new InvalidOperationException(
            $"Full-fidelity Rhino material restore cannot find render content identity {identityId} for '{payload.Name}'.");
    }

    /// <summary>
    /// A null reference means the style has no parent. A captured payload with a non-null parent
    /// reference had a parent with an identity, so it recorded no limitation and is Full; if that
    /// parent is missing at restore, this throws.
    /// </summary>
    private Guid ResolveDimensionStyleParentId(RhinoResourceTableBlueprintPayload payload, string? parentRef)
    {
        if (parentRef is null)
        {
            return Guid.Empty;
        }

        DimensionStyle? parent = FindDimensionStyleByIdentity(parentRef);
        if (parent is not null)
        {
            return parent.Id;
        }

        if (payload.Fidelity != TimelineRestoreFidelity.Full)
        {
            return Guid.Empty;
        }

        throw new InvalidOperationException(
            $"Full-fidelity Rhino dimension style restore cannot find parent style identity {parentRef} for '{payload.Name}'.");
    }

    /// <summary>
    /// These wrappers differ only in the table scanned, the identity reader and the kind label used
    /// in error messages.
    /// </summary>
    private Material? FindMaterial(RhinoResourceTableBlueprintPayload payload)
    {
        return FindByIdentityOrName(
            payload,
            EnumerateMaterials(),
            RhinoTimelineIdentityManager.GetMaterialIdentity,
            "Material");
    }

    private Linetype? FindLinetype(RhinoResourceTableBlueprintPayload payload)
    {
        return FindByIdentityOrName(
            payload,
            EnumerateLinetypes(),
            RhinoTimelineIdentityManager.GetLinetypeIdentity,
            "Linetype");
    }

    private HatchPattern? FindHatchPattern(RhinoResourceTableBlueprintPayload payload)
    {
        return FindByIdentityOrName(
            payload,
            EnumerateHatchPatterns(),
            RhinoTimelineIdentityManager.GetHatchPatternIdentity,
            "HatchPattern");
    }

    private DimensionStyle? FindDimensionStyle(RhinoResourceTableBlueprintPayload payload)
    {
        return FindByIdentityOrName(
            payload,
            EnumerateDimensionStyles(),
            RhinoTimelineIdentityManager.GetDimensionStyleIdentity,
            "DimensionStyle");
    }

    /// <summary>
    /// Matches by identity only, with no name fallback; with duplicates, the first in name order
    /// wins.
    /// </summary>
    private DimensionStyle? FindDimensionStyleByIdentity(string identityId)
    {
        return EnumerateDimensionStyles()
            .FirstOrDefault(style =>
                string.Equals(
                    RhinoTimelineIdentityManager.GetDimensionStyleIdentity(style),
                    identityId,
                    StringComparison.Ordinal));
    }

    /// <summary>
    /// Checks identity first, then name. A name match with no identity, or with the same identity,
    /// is adopted and later stamped. A name match with a different identity throws rather than
    /// overwriting an unrelated render material.
    /// </summary>
    private RenderMaterial? FindRenderMaterial(RhinoResourceTableBlueprintPayload payload)
    {
        RenderMaterial? byIdentity = FindRenderMaterialByIdentity(payload.IdentityId);
        if (byIdentity is not null)
        {
            return byIdentity;
        }

        RenderMaterial? byName = FindRenderMaterialByName(payload.Name);
        if (byName is null)
        {
            return null;
        }

        string? actualIdentity = RhinoTimelineIdentityManager.GetRenderContentIdentity(byName);
        if (actualIdentity is null || string.Equals(actualIdentity, payload.IdentityId, StringComparison.Ordinal))
        {
            return byName;
        }

        throw new InvalidOperationException(
            $"Rhino RenderMaterial fallback for '{payload.Name}' found a different Timeline identity: {actualIdentity}.");
    }

    private RenderMaterial? FindRenderMaterialByIdentity(string identityId)
    {
        // Render content identity is the content Id itself, so the lookup is a direct table Find
        // by GUID.
        Guid id = ParseRenderContentIdentity(identityId);
        return _doc.RenderMaterials.Find(id);
    }

    private RenderMaterial? FindRenderMaterialByName(string name)
    {
        // Returns the first match in ordinal name order among non-default instances.
        return EnumerateRenderMaterials()
            .FirstOrDefault(renderMaterial => string.Equals(renderMaterial.Name, name, StringComparison.Ordinal));
    }

    /// <summary>
    /// Both searches scan the list linearly. Example: the payload is "Steel" with identity X. A doc
    /// item with identity X wins whatever its name. If none has X, an item named "Steel" with no
    /// identity or with X is returned. An item named "Steel" with identity Y throws.
    /// </summary>
    private T? FindByIdentityOrName<T>(
        RhinoResourceTableBlueprintPayload payload,
        IReadOnlyList<T> items,
        Func<T, string?> getIdentity,
        string itemKind)
        where T : ModelComponent
    {
        T? byIdentity = items.FirstOrDefault(item => string.Equals(
            getIdentity(item),
            payload.IdentityId,
            StringComparison.Ordinal));
        if (byIdentity is not null)
        {
            return byIdentity;
        }

        T? byName = items.FirstOrDefault(item => string.Equals(
            item.Name,
            payload.Name,
            StringComparison.Ordinal));
        if (byName is null)
        {
            return null;
        }

        string? actualIdentity = getIdentity(byName);
        if (actualIdentity is null || string.Equals(actualIdentity, payload.IdentityId, StringComparison.Ordinal))
        {
            return byName;
        }

        throw new InvalidOperationException(
            $"Rhino {itemKind} fallback for '{payload.Name}' found a different Timeline identity: {actualIdentity}.");
    }

    /// <summary>
    /// Writes only when the stored identity differs. The document-aware stamp is used because this
    /// linetype is already live in the table.
    /// </summary>
    private void StampIfNeeded(Linetype linetype, string identityId)
    {
        if (!string.Equals(
            RhinoTimelineIdentityManager.GetLinetypeIdentity(linetype),
            identityId,
            StringComparison.Ordinal))
        {
            RhinoTimelineIdentityManager.StampLinetypeIdentity(_doc, linetype, identityId);
        }
    }

    private RenderMaterial? ResolveMaterialRenderContent(Material material)
    {
        // An empty instance id means the material has no render content link. Otherwise the table
        // is searched first and the material's own RenderMaterial is the fallback.
        if (material.RenderMaterialInstanceId == Guid.Empty)
        {
            return null;
        }

        return _doc.RenderMaterials.Find(material.RenderMaterialInstanceId)
            ?? material.RenderMaterial;
    }

    private IReadOnlyList<RenderMaterial> EnumerateRenderMaterials()
    {
        // Default instances are left out of capture and out of name matching.
        return _doc.RenderMaterials
            .Where(renderMaterial => !renderMaterial.IsDefaultInstance)
            .OrderBy(renderMaterial => renderMaterial.Name, StringComparer.Ordinal)
            .ToArray();
    }

    private IReadOnlyList<Material> EnumerateMaterials()
    {
        // Deleted, reference and default materials are excluded; the other tables exclude deleted
        // and reference items.
        return _doc.Materials
            .Where(material => !material.IsDeleted && !material.IsReference && !material.IsDefaultMaterial)
            .OrderBy(material => material.Name, StringComparer.Ordinal)
            .ToArray();
    }

    private IReadOnlyList<Linetype> EnumerateLinetypes()
    {
        return _doc.Linetypes
            .Where(linetype => !linetype.IsDeleted && !linetype.IsReference)
            .OrderBy(linetype => linetype.Name, StringComparer.Ordinal)
            .ToArray();
    }

    private IReadOnlyList<HatchPattern> EnumerateHatchPatterns()
    {
        return _doc.HatchPatterns
            .Where(hatchPattern => !hatchPattern.IsDeleted && !hatchPattern.IsReference)
            .OrderBy(hatchPattern => hatchPattern.Name, StringComparer.Ordinal)
            .ToArray();
    }

    private IReadOnlyList<DimensionStyle> EnumerateDimensionStyles()
    {
        return _doc.DimStyles
            .Where(dimensionStyle => !dimensionStyle.IsDeleted && !dimensionStyle.IsReference)
            .OrderBy(dimensionStyle => dimensionStyle.Name, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// The format check runs before deserializing. A payload that deserializes to null throws,
    /// naming the blueprint's identity id.
    /// </summary>
    private static RhinoResourceTableBlueprintPayload ReadPayload(TimelineBlueprint blueprint)
    {
        if (!string.Equals(blueprint.Format, BlueprintFormat, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"Unsupported Rhino resource table blueprint format: {blueprint.Format}");
        }

        return JsonSerializer.Deserialize<RhinoResourceTableBlueprintPayload>(
            blueprint.Payload,
            JsonDefaults.Options)
            ?? throw new InvalidOperationException(
                $"Invalid Rhino resource table blueprint payload: {blueprint.IdentityId}");
    }

    private static string ToNativeJson(CommonObject item)
    {
        // User data is written into the native JSON, so ReadNative restores it along with the
        // object.
        return item.ToJSON(CreateSerializationOptions());
    }

    private static T ReadNative<T>(string nativeJson, string identityId, string label)
        where T : CommonObject
    {
        // A null result or an object of another type throws, with the label and identity in the
        // message.
        return CommonObject.FromJSON(nativeJson) as T
            ?? throw new InvalidOperationException($"Rhino {label} payload could not be read: {identityId}");
    }

    private static SerializationOptions CreateSerializationOptions()
    {
        return new SerializationOptions
        {
            WriteUserData = true
        };
    }

    /// <summary>
    /// Unknown kinds sort last, but RestorePayload then throws on them.
    /// </summary>
    private static int GetRestoreOrder(RhinoResourceTableBlueprintPayload payload)
    {
        return payload.ResourceKind switch
        {
            RhinoTimelineResourceKind.RenderContent => 0,
            RhinoTimelineResourceKind.Material => 1,
            RhinoTimelineResourceKind.Linetype => 2,
            RhinoTimelineResourceKind.HatchPattern => 3,
            RhinoTimelineResourceKind.DimensionStyle => 4,
            _ => 5
        };
    }

    /// <summary>
    /// Each overload fails capture for an item that lacks an identity, naming the item in the
    /// message.
    /// </summary>
    private static string RequireIdentity(RenderContent content)
    {
        return RhinoTimelineIdentityManager.GetRenderContentIdentity(content)
            ?? throw new InvalidOperationException(
                $"Rhino RenderContent is missing a persistent Timeline identity: {content.Name}");
    }

    /// <summary>
    /// A non-GUID identity throws instead of falling back to a name search.
    /// </summary>
    private static Guid ParseRenderContentIdentity(string identityId)
    {
        if (Guid.TryParse(identityId, out Guid id))
        {
            return id;
        }

        throw new InvalidOperationException($"Rhino RenderContent Timeline identity must be a GUID: {identityId}");
    }

    private static string RequireIdentity(Material material)
    {
        return RhinoTimelineIdentityManager.GetMaterialIdentity(material)
            ?? throw new InvalidOperationException(
                $"Rhino material is missing Timeline identity: {material.Name}");
    }

    private static string RequireIdentity(Linetype linetype)
    {
        return RhinoTimelineIdentityManager.GetLinetypeIdentity(linetype)
            ?? throw new InvalidOperationException(
                $"Rhino linetype is missing Timeline identity: {linetype.Name}");
    }

    private static string RequireIdentity(HatchPattern hatchPattern)
    {
        return RhinoTimelineIdentityManager.GetHatchPatternIdentity(hatchPattern)
            ?? throw new InvalidOperationException(
                $"Rhino hatch pattern is missing Timeline identity: {hatchPattern.Name}");
    }

    private static string RequireIdentity(DimensionStyle dimensionStyle)
    {
        return RhinoTimelineIdentityManager.GetDimensionStyleIdentity(dimensionStyle)
            ?? throw new InvalidOperationException(
                $"Rhino dimension style is missing Timeline identity: {dimensionStyle.Name}");
    }

    private static RhinoTimelineColor CaptureColor(System.Drawing.Color color)
    {
        // Alpha is kept along with the RGB channels.
        return new RhinoTimelineColor(color.R, color.G, color.B, color.A);
    }

    /// <summary>
    /// Full only when no limitation was recorded; one or more gives Partial.
    /// </summary>
    private static TimelineRestoreFidelity GetFidelity(IReadOnlyList<string> limitations)
    {
        return limitations.Count == 0
            ? TimelineRestoreFidelity.Full
            : TimelineRestoreFidelity.Partial;
    }

    /// <summary>
    /// Drops blank entries, removes exact duplicates and joins the rest with a space; an empty
    /// result gives null. Example: two identical notes become one.
    /// </summary>
    private static string? CombineLimitations(IReadOnlyList<string> limitations)
    {
        string[] distinct = limitations
            .Where(limitation => !string.IsNullOrWhiteSpace(limitation))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return distinct.Length == 0 ? null : string.Join(" ", distinct);
    }
}
