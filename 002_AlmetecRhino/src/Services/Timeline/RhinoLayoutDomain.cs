/*
 * Captures every layout page of a Rhino document as a JSON blueprint and rebuilds those pages from
 * blueprints on restore. Capture walks page views sorted by page number then name, keys each page
 * by its main viewport id, and records each detail view's name, projection, lock state, scale,
 * page corners and viewport JSON. Details without one get a user-string id stamped on them.
 * Restore decodes every blueprint, closes previously managed pages the blueprints no longer name,
 * then finds or adds each page, deletes its managed details that are not targeted, and finds or
 * adds each captured detail. The list of managed page ids, kept in the document strings, is the
 * state shared between restores.
 */
using System.Text.Json;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Runtime;
using Almetec.Core.Constants;
using Almetec.Core.Services.Timeline;

namespace Almetec.Rhino.Services.Timeline;

internal sealed class RhinoLayoutDomain : ITimelineDomain
{
	/// <summary>
	/// Written into every payload and manifest entry, because capture always reports Partial
	/// fidelity.
	/// </summary>
	private const string LayoutRecreateLimitation = "Rhino layout restore reconciles page views by their stable main-viewport id and recreates detail viewports from captured blueprint projections; non-parallel detail views carry no page-to-model scale, and some exact page placement/display state is not fully represented by RhinoCommon viewport JSON.";
	/// <summary>
	/// ReadPayload compares this exactly with ordinal rules, so a blueprint in any other format
	/// makes Restore throw.
	/// </summary>
	private const string LayoutPayloadFormat = "application/vnd.almetec.timeline.rhino-layout+json;version=1";
	private const string SettingsSection = "AlmetecTimeline";
	/// <summary>
	/// Key under SettingsSection whose value is a JSON array of the page ids the last completed
	/// restore left in the document.
	/// </summary>
	private const string LayoutIdentityListKey = "almetec_timeline_layouts";
	/// <summary>
	/// Details lacking this user string are unmanaged: they are never pruned and are only matched
	/// once capture or restore stamps them.
	/// </summary>
	private const string IdentityUserStringKey = "almetec_timeline_id";
	private readonly RhinoDoc _doc;

	public IReadOnlyList<string> DependsOn { get; } = ["rhino-resource-table", "rhino-layer", "rhino.objects"];
	/// <summary>
	/// Holds the blueprint ids in restore order. These can differ from the stored managed list when
	/// a page had to be re-added under a new main viewport id.
	/// </summary>
	public IReadOnlyList<string> RestoredIdentityIds { get; private set; } = [];

	public RhinoLayoutDomain(RhinoDoc doc)
	{
		_doc = doc ?? throw new ArgumentNullException(nameof(doc));
	}

	public string DomainId => "rhino-layout";

	/// <summary>
	/// Emits exactly one blueprint and one manifest entry per page view, both carrying the same
	/// identity, fidelity and limitation.
	/// </summary>
	public TimelineDomainCapture Capture(TimelineCaptureContext context)
	{
		ArgumentNullException.ThrowIfNull(context);
		var blueprints = new List<TimelineBlueprint>();
		var manifest = new List<TimelineManifestEntry>();

		foreach (var payload in CreatePayloads())
		{
			var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, JsonDefaults.Options);
			blueprints.Add(new TimelineBlueprint(
				payload.IdentityId,
				DomainId,
				LayoutPayloadFormat,
				bytes,
				payload.Fidelity,
				null));
			manifest.Add(new TimelineManifestEntry(
				payload.IdentityId,
				DomainId,
				payload.Fidelity,
				payload.Limitation));
		}

		return new TimelineDomainCapture(DomainId, blueprints, manifest);
	}

	public void Restore(IReadOnlyList<TimelineBlueprint> blueprints, TimelineRestoreContext context)
	{
		ArgumentNullException.ThrowIfNull(blueprints);
		ArgumentNullException.ThrowIfNull(context);
		// ToArray decodes every blueprint before anything is pruned, so a blueprint with a wrong
		// format aborts the restore with the document untouched. Sorting adds missing pages in
		// page-number order.
		var orderedPayloads = blueprints
			.Select(ReadPayload)
			.OrderBy(static payload => payload.PageNumber)
			.ThenBy(static payload => payload.PageName, StringComparer.Ordinal)
			.ToArray();
		var targetIdentityIds = orderedPayloads.Select(static payload => payload.IdentityId).ToHashSet(StringComparer.Ordinal);
		// Pruning runs before any page is restored, so closed orphans are gone before new pages
		// are added.
		PruneManagedOrphans(targetIdentityIds);
		var restoredPageIdentityIds = new HashSet<string>(StringComparer.Ordinal);
		foreach (var payload in orderedPayloads)
		{
			// RestoreLayout returns the page's current main viewport id, which for a newly added
			// page is not the payload id.
			restoredPageIdentityIds.Add(RestoreLayout(payload));
		}
		// The list holds the ids the restored pages have now, so a page re-added under a new main
		// viewport id is still pruned by the next restore. It is written only after every layout
		// restored; if a restore throws midway, the previous list stays and the next prune still
		// sees the old set.
		WriteManagedLayoutIdentities(restoredPageIdentityIds);
		RestoredIdentityIds = orderedPayloads.Select(static payload => payload.IdentityId).ToArray();
	}

	/// <summary>
	/// Only ids from the stored list are considered, so pages the user created are never closed.
	/// For example, stored [A, B] and targets {B, C} close only A. A listed page that no longer
	/// exists is skipped, and a failed Close throws and stops pruning.
	/// </summary>
	private void PruneManagedOrphans(IReadOnlySet<string> targetIdentityIds)
	{
		foreach (var identityId in ReadManagedLayoutIdentities())
		{
			if (targetIdentityIds.Contains(identityId))
			{
				continue;
			}

			var pageView = FindPageView(identityId);
			if (pageView is not null && !pageView.Close())
			{
				throw new InvalidOperationException($"Failed to delete orphaned Rhino Timeline layout '{pageView.PageName}'.");
			}
		}
	}

	private IReadOnlyList<string> ReadManagedLayoutIdentities()
	{
		var text = RhinoTimelineHelpers.NormalizeOptional(_doc.Strings.GetValue(SettingsSection, LayoutIdentityListKey));
		// No stored value, or a JSON null, yields an empty list, so the first restore prunes
		// nothing.
		return text is null ? [] : JsonSerializer.Deserialize<string[]>(text, JsonDefaults.Options) ?? [];
	}

	private void WriteManagedLayoutIdentities(IReadOnlySet<string> identityIds)
	{
		// Ordinal sorting makes the stored text identical for the same set, whatever the hash-set
		// order.
		var ordered = identityIds.OrderBy(static identityId => identityId, StringComparer.Ordinal).ToArray();
		_doc.Strings.SetString(
			SettingsSection,
			LayoutIdentityListKey,
			JsonSerializer.Serialize(ordered, JsonDefaults.Options));
	}

	private IReadOnlyList<RhinoLayoutBlueprintPayload> CreatePayloads()
	{
		return EnumeratePageViews().Select(CreatePayload).ToArray();
	}

	private RhinoLayoutBlueprintPayload CreatePayload(RhinoPageView pageView)
	{
		// A null detail array from Rhino is treated as a page with no details.
		var details = pageView.GetDetailViews() ?? [];
		return new RhinoLayoutBlueprintPayload(
			1,
			CreateIdentity(pageView),
			DomainId,
			pageView.PageName,
			pageView.PageNumber,
			pageView.PageWidth,
			pageView.PageHeight,
			details.Select(CaptureDetail).ToArray(),
			TimelineRestoreFidelity.Partial,
			LayoutRecreateLimitation);
	}

	/// <summary>
	/// The bounding box of the detail geometry gives the page-space corners that AddDetail later
	/// reuses. EnsureDetailIdentity can stamp and commit a new id, so capture may modify the
	/// document.
	/// </summary>
	private RhinoLayoutDetailView CaptureDetail(DetailViewObject detail)
	{
		var geometry = detail.DetailGeometry;
		var pageBounds = geometry.GetBoundingBox(true);
		var viewportInfo = new ViewportInfo(detail.Viewport);
		return new RhinoLayoutDetailView(
			EnsureDetailIdentity(detail),
			detail.Name ?? string.Empty,
			RhinoTimelineHelpers.GetViewProjection(viewportInfo),
			geometry.IsProjectionLocked,
			geometry.PageToModelRatio,
			new RhinoTimelinePoint2d(pageBounds.Min.X, pageBounds.Min.Y),
			new RhinoTimelinePoint2d(pageBounds.Max.X, pageBounds.Max.Y),
			viewportInfo.ToJSON(CreateSerializationOptions()));
	}

	private string RestoreLayout(RhinoLayoutBlueprintPayload payload)
	{
		// Pages are matched by main viewport id. When no page matches, a new page is added and its
		// main viewport id will differ from the payload id.
		var pageView = FindPageView(payload.IdentityId) ?? AddPageView(payload);
		ApplyPageMetadata(pageView, payload);
		// Stale details are removed before restoring, so a detail deleted from the payload does
		// not survive next to the recreated ones.
		PruneManagedDetailOrphans(pageView, payload.Details);
		foreach (var detail in payload.Details)
		{
			RestoreDetail(pageView, detail);
		}
		_doc.Views.Redraw();
		return CreateIdentity(pageView);
	}

	private RhinoPageView AddPageView(RhinoLayoutBlueprintPayload payload)
	{
		return _doc.Views.AddPageView(payload.PageName, payload.PageWidth, payload.PageHeight)
			?? throw new InvalidOperationException($"Failed to restore Rhino layout '{payload.PageName}'.");
	}

	private static void ApplyPageMetadata(RhinoPageView pageView, RhinoLayoutBlueprintPayload payload)
	{
		pageView.PageName = payload.PageName;
		pageView.PageNumber = payload.PageNumber;
		pageView.PageWidth = payload.PageWidth;
		pageView.PageHeight = payload.PageHeight;
	}

	/// <summary>
	/// Only stamped details are candidates. Those whose ids the planner reports as orphans against
	/// the payload's ids are unlocked and deleted, and an empty orphan set returns early.
	/// </summary>
	private void PruneManagedDetailOrphans(RhinoPageView pageView, IReadOnlyList<RhinoLayoutDetailView> targetDetails)
	{
		var managedDetails = EnumerateManagedDetails(pageView);
		var orphans = TimelineIdentityReconcilePlanner.CreatePlan(
			managedDetails.Select(static detail => detail.IdentityId).ToArray(),
			targetDetails.Select(static detail => detail.IdentityId).ToArray()).OrphanIdentityIds.ToHashSet(StringComparer.Ordinal);
		if (orphans.Count == 0)
		{
			return;
		}

		foreach (var managedDetail in managedDetails)
		{
			if (!orphans.Contains(managedDetail.IdentityId))
			{
				continue;
			}

			// A locked detail is unlocked before deletion; if either step fails, the method
			// throws.
			UnlockDetailIfNeeded(managedDetail.Detail);
			if (!_doc.Objects.Delete(managedDetail.Detail.Id, true))
			{
				throw new InvalidOperationException($"Failed to delete orphaned Rhino detail view '{managedDetail.Detail.Name}'.");
			}
		}
	}

	private static IReadOnlyList<RhinoManagedDetail> EnumerateManagedDetails(RhinoPageView pageView)
	{
		var details = new List<RhinoManagedDetail>();
		foreach (var detail in pageView.GetDetailViews() ?? [])
		{
			var identityId = GetDetailIdentity(detail);
			if (identityId is not null)
			{
				details.Add(new RhinoManagedDetail(detail, identityId));
			}
		}
		return details;
	}

	private sealed record RhinoManagedDetail(DetailViewObject Detail, string IdentityId);

	private void UnlockDetailIfNeeded(DetailViewObject detail)
	{
		if (detail.IsLocked && !_doc.Objects.Unlock(detail.Id, true))
		{
			throw new InvalidOperationException($"Failed to unlock Rhino detail view '{detail.Name}'.");
		}
	}

	private void RestoreDetail(RhinoPageView pageView, RhinoLayoutDetailView detail)
	{
		// A missing detail is recreated from the captured corners and projection, then its
		// captured viewport overrides the initial view.
		var detailObject = FindDetail(pageView, detail.IdentityId) ?? AddDetail(pageView, detail);
		var viewport = ReadViewportInfo(detail);
		detailObject.Viewport.SetViewProjection(viewport, true);
		// The viewport is committed before the geometry changes so that the scale set below
		// applies to the restored projection.
		detailObject.CommitViewportChanges();

		var geometry = detailObject.DetailGeometry;
		geometry.IsProjectionLocked = detail.IsProjectionLocked;
		// Only parallel views with a positive ratio get a scale. A ratio of 0.02 makes 1 model
		// unit span 0.02 page units; perspective views or a ratio of 0 keep whatever the restored
		// viewport gives.
		if (detail.Projection == RhinoTimelineViewProjection.Parallel && detail.PageToModelRatio > 0)
		{
			geometry.SetScale(1.0, _doc.ModelUnitSystem, detail.PageToModelRatio, _doc.PageUnitSystem);
		}

		// Stamping again makes a newly added detail managed, so later restores find it instead of
		// adding a duplicate.
		StampDetailIdentity(detailObject, detail.IdentityId);
		detailObject.CommitChanges();
	}

	private DetailViewObject AddDetail(RhinoPageView pageView, RhinoLayoutDetailView detail)
	{
		return pageView.AddDetailView(
			detail.Name,
			new Point2d(detail.PageCorner0.X, detail.PageCorner0.Y),
			new Point2d(detail.PageCorner1.X, detail.PageCorner1.Y),
			ToDefinedProjection(detail.Projection))
			?? throw new InvalidOperationException($"Failed to restore Rhino detail view '{detail.Name}' on layout '{pageView.PageName}'.");
	}

	private DetailViewObject? FindDetail(RhinoPageView pageView, string identityId)
	{
		return (pageView.GetDetailViews() ?? [])
			.FirstOrDefault(detail => string.Equals(GetDetailIdentity(detail), identityId, StringComparison.Ordinal));
	}

	private RhinoPageView? FindPageView(string identityId)
	{
		return EnumeratePageViews()
			.FirstOrDefault(pageView => string.Equals(CreateIdentity(pageView), identityId, StringComparison.Ordinal));
	}

	private IReadOnlyList<RhinoPageView> EnumeratePageViews()
	{
		return (_doc.Views.GetPageViews() ?? [])
			.OrderBy(static pageView => pageView.PageNumber)
			.ThenBy(static pageView => pageView.PageName, StringComparer.Ordinal)
			.ToArray();
	}

	/// <summary>
	/// Throws, naming the detail id, when the JSON does not produce a ViewportInfo.
	/// </summary>
	private static ViewportInfo ReadViewportInfo(RhinoLayoutDetailView detail)
		=> CommonObject.FromJSON(detail.ViewportJson) as ViewportInfo
			?? throw new InvalidOperationException($"Invalid Rhino detail view viewport payload: {detail.IdentityId}");

	private static RhinoLayoutBlueprintPayload ReadPayload(TimelineBlueprint blueprint)
	{
		if (!string.Equals(blueprint.Format, LayoutPayloadFormat, StringComparison.Ordinal))
		{
			throw new InvalidOperationException($"Unsupported Rhino layout blueprint format: {blueprint.Format}");
		}

		return JsonSerializer.Deserialize<RhinoLayoutBlueprintPayload>(blueprint.Payload, JsonDefaults.Options)
			?? throw new InvalidOperationException($"Invalid Rhino layout blueprint payload: {blueprint.IdentityId}");
	}

	/// <summary>
	/// Parallel and any other value map to Top; the captured viewport then replaces this initial
	/// view in RestoreDetail.
	/// </summary>
	private static DefinedViewportProjection ToDefinedProjection(RhinoTimelineViewProjection projection)
	{
		return projection switch
		{
			RhinoTimelineViewProjection.Perspective => DefinedViewportProjection.Perspective,
			RhinoTimelineViewProjection.TwoPointPerspective => DefinedViewportProjection.TwoPointPerspective,
			_ => DefinedViewportProjection.Top,
		};
	}

	/// <summary>
	/// An existing id is reused, so repeated captures of the same detail keep one identity.
	/// </summary>
	private static string EnsureDetailIdentity(DetailViewObject detail)
	{
		var existing = GetDetailIdentity(detail);
		if (existing is not null)
		{
			return existing;
		}

		var created = RhinoTimelineHelpers.NewIdentityId();
		StampDetailIdentity(detail, created);
		detail.CommitChanges();
		return created;
	}

	private static void StampDetailIdentity(DetailViewObject detail, string identityId)
	{
		detail.Attributes.SetUserString(IdentityUserStringKey, identityId);
	}

	private static string? GetDetailIdentity(DetailViewObject detail)
	{
		return RhinoTimelineHelpers.NormalizeOptional(detail.Attributes.GetUserString(IdentityUserStringKey));
	}

	/// <summary>
	/// The hyphenated "D" form is the page key used by FindPageView, the managed list and every
	/// blueprint id.
	/// </summary>
	private static string CreateIdentity(RhinoPageView pageView)
	{
		return pageView.MainViewport.Id.ToString("D");
	}

	private static SerializationOptions CreateSerializationOptions()
	{
		// User data is included in the viewport JSON that CaptureDetail stores.
		return new SerializationOptions { WriteUserData = true };
	}
}
