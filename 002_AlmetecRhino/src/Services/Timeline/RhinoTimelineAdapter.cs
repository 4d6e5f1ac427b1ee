/*
 * Connects the Timeline core's adapter interface to the active Rhino document. Each public
 * operation checks its request, then runs its body through RunOnUiThreadAsync, and most of them
 * open a store lease for the document. Capture builds blueprints through eight domain objects in a
 * fixed registry order, reuses unchanged records from the resolved head commit, and writes a
 * commit together with a .3dm container. Restore turns a commit's records back into blueprints and
 * replays them through the same registry inside one undo record. Checkout and manual commits are
 * built from capture and restore. An AddRhinoObject handler, subscribed in the constructor and
 * removed by Dispose, stamps or reassigns object identities unless a shared counter has suspended
 * it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using global::Rhino;
using global::Rhino.DocObjects;
using global::Rhino.Geometry;
using Almetec.Core.Constants;
using Almetec.Core.Enums;
using Almetec.Core.Services.Timeline;
using Almetec.Core.Timeline;

namespace Almetec.Rhino.Services.Timeline;

/// <summary>
/// Rhino adapter for the platform-neutral Almetec Timeline core. It owns Rhino document reads,
/// UI-thread scheduling, and restore application.
/// </summary>
public sealed class RhinoTimelineAdapter : ITimelineAdapter, IDisposable
{
    /// <summary>
    /// Format of object records. ToBlueprint maps it to the "rhino.objects" domain with Full
    /// fidelity, and LoadPreviousObjectRecords accepts it as a supported format.
    /// </summary>
    public const string ObjectFormat = "application/vnd.almetec.timeline.rhino-object+json;version=1";
    /// <summary>
    /// Restore accepts only commits whose stored container carries exactly this format, compared
    /// ordinally in EnsureContainerForRestore.
    /// </summary>
    public const string ContainerFormat = "model/vnd.rhino.3dm";

    /// <summary>
    /// IsSupportedRhinoBlueprintFormat and ToBlueprint compare against these exact strings,
    /// including the version suffix. A record whose format differs in any character is dropped when
    /// previous records are loaded, and it makes ToBlueprint throw on restore.
    /// </summary>
    private const string LayerFormat = "application/vnd.almetec.timeline.rhino-layer+json;version=1";
    private const string InstanceDefinitionFormat = "application/vnd.almetec.timeline.rhino-instance-definition+json;version=1";
    private const string ResourceTableFormat = "application/vnd.almetec.timeline.rhino-resource-table+json;version=1";
    private const string DisplayFormat = "application/vnd.almetec.timeline.rhino-display+json;version=1";
    private const string EnvironmentFormat = "application/vnd.almetec.timeline.rhino-environment+json;version=1";
    private const string NamedViewFormat = "application/vnd.almetec.timeline.rhino-named-view+json;version=1";
    private const string LayoutFormat = "application/vnd.almetec.timeline.rhino-layout+json;version=1";

    /// <summary>
    /// Number of open suspension scopes; OnAddRhinoObject returns at once while this is above zero.
    /// It is changed only with Interlocked and read with Volatile, so overlapping or nested scopes
    /// add up and each one removes only its own count.
    /// </summary>
    private int _suspendAddDuplicateGuard;
    /// <summary>
    /// Set on the first Dispose call so the event handler is unsubscribed only once.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Also copied into every diff result built by the CreateDiffResult overloads.
    /// </summary>
    public TimelineAdapterFidelity Fidelity => TimelineAdapterFidelity.FullObjectReplay;

    public TimelineAdapterRestoreContract RestoreContract { get; } = new TimelineAdapterRestoreContract(
        TimelineRestoreFidelity.Full,
        TimelineRestoreScope.FullDocument,
        "Rhino Timeline restore replays captured document state, block InstanceDefinitions, and object payloads with " +
        "almetec_timeline_id identity preservation. Block definitions restore before block instances so instance " +
        "references can relink to their captured definitions.");

    /// <summary>
    /// The static RhinoDoc event holds a reference to this adapter until Dispose removes the
    /// handler, so an adapter that is never disposed keeps handling add events.
    /// </summary>
    public RhinoTimelineAdapter()
    {
        RhinoDoc.AddRhinoObject += OnAddRhinoObject;
    }

    /// <summary>
    /// Opens the store lease only to return the document identity it resolves; the lease is
    /// disposed before the task completes.
    /// </summary>
    public Task<TimelineDocumentIdentity> GetDocumentIdentityAsync(CancellationToken ct)
        => RunOnUiThreadAsync(() =>
        {
            var doc = GetActiveDocument();
            using var lease = RhinoTimelineHeadResolver.OpenStoreForDocument(doc);
            return lease.Document;
        }, ct);

    public Task<TimelineIdentityReport> EnsureIdentityAsync(TimelineIdentityRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        return RunOnUiThreadAsync(() =>
        {
            var doc = GetActiveDocument();
            using var lease = RhinoTimelineHeadResolver.OpenStoreForDocument(doc);
            var identity = lease.Document;
            // Collects the ids that EnsureAllIdentities assigns and the duplicates it reassigns;
            // both lists go into the returned report.
            var mutationReport = new RhinoTimelineIdentityManager.RhinoIdentityMutationReport();
            RhinoTimelineIdentityManager.EnsureAllIdentities(doc, request.PreserveExistingIds, mutationReport);
            return new TimelineIdentityReport(identity, mutationReport.AssignedIdentityIds, mutationReport.ReassignedDuplicateIdentityIds);
        }, ct);
    }

    public Task<TimelineCaptureResult> CaptureAsync(TimelineCaptureRequest request, CancellationToken ct)
    {
        // The null check runs on the calling thread before any scheduling, so a null request
        // throws synchronously instead of producing a faulted task. The other request wrappers
        // follow the same pattern.
        ArgumentNullException.ThrowIfNull(request);
        return RunOnUiThreadAsync(() => CaptureOnUiThread(request), ct);
    }

    public Task<TimelineRestoreResult> RestoreAsync(TimelineRestoreRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        return RunOnUiThreadAsync(() => RestoreOnUiThread(request), ct);
    }

    public Task<TimelineCreateBranchResult> CreateBranchAsync(
        TimelineCreateBranchRequest request,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        return RunOnUiThreadAsync(() => CreateBranchOnUiThread(request), ct);
    }

    public Task<TimelineCheckoutResult> CheckoutBranchAsync(
        TimelineCheckoutRequest request,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        return RunOnUiThreadAsync(() => CheckoutBranchOnUiThread(request), ct);
    }

    public Task<TimelineCaptureResult> CreateManualCommitAsync(
        TimelineManualCommitRequest request,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        return RunOnUiThreadAsync(() => CreateManualCommitOnUiThread(request), ct);
    }

    public Task<TimelineDiffResult> DiffAsync(TimelineDiffRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        return RunOnUiThreadAsync(() =>
        {
            var doc = GetActiveDocument();
            using var lease = RhinoTimelineHeadResolver.OpenStoreForDocument(doc);
            // This overload passes the repository uuid to the differ, unlike the refresh snapshot
            // path, which passes a preloaded commit list.
            return CreateDiffResult(lease.Store, lease.Document.RepositoryUuid, request);
        }, ct);
    }

    public Task<TimelineLogResult> LogAsync(TimelineLogRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        return RunOnUiThreadAsync(() =>
        {
            var doc = GetActiveDocument();
            using var lease = RhinoTimelineHeadResolver.OpenStoreForDocument(doc);
            var store = lease.Store;
            var identity = lease.Document;
            // Stores can hold multiple branches for a repository; the host selects the visible graph here.
            var branchUuid = RhinoTimelineIdentityManager.GetDocumentBranchUuid(doc)
                ?? store.GetMainBranch(identity.RepositoryUuid).Uuid;
            // IncludeCheckpoints filters the store query, while Limit is applied afterwards by the
            // mapper.
            var commits = store.Log(branchUuid, request.IncludeCheckpoints);
            return TimelineLogMapper.ToResult(branchUuid, commits, request.Limit);
        }, ct);
    }

    public Task<TimelineRefreshSnapshotResult> GetRefreshSnapshotAsync(
        TimelineRefreshSnapshotRequest request,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Builds the whole refresh snapshot in one UI-thread pass under one lease: branch list,
        // graph log, maintenance status, and the diffs chosen by the planner from the cached
        // commit uuids.
        return RunOnUiThreadAsync(() =>
        {
            var doc = GetActiveDocument();
            using var lease = RhinoTimelineHeadResolver.OpenStoreForDocument(doc);
            var store = lease.Store;
            var identity = lease.Document;
            var branches = new TimelineListBranchesResult(store.ListBranches(identity.RepositoryUuid));
            // Same branch choice as LogAsync: the document's stamped branch, or else the
            // repository's main branch.
            var branchUuid = RhinoTimelineIdentityManager.GetDocumentBranchUuid(doc)
                ?? store.GetMainBranch(identity.RepositoryUuid).Uuid;
            // Loaded once, then shared by the graph log and by every diff the planner requests
            // through the list-based CreateDiffResult overload.
            var commits = store.ListCommits(identity.RepositoryUuid);
            var log = TimelineLogMapper.ToGraphResult(
                branchUuid,
                commits,
                request.LogRequest.IncludeCheckpoints,
                request.LogRequest.Limit);
            var maintenance = TimelineMaintenancePolicy.ToStatus(
                identity,
                store.GetRepositoryStats(identity.RepositoryUuid),
                TimelineFileStoreMaintenance.GetRepositoryStoreBytes(identity.RepositoryUuid));
            var diffs = TimelineRefreshSnapshotPlanner.CreateDiffs(
                log,
                request.CachedCommitUuids,
                diffRequest => CreateDiffResult(store, commits, diffRequest));
            return new TimelineRefreshSnapshotResult(maintenance, branches, log, diffs);
        }, ct);
    }

    public Task<TimelineProjectClearResult> ClearProjectAsync(
        TimelineProjectClearRequest request,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        return RunOnUiThreadAsync(() =>
        {
            var doc = GetActiveDocument();
            var documentName = RhinoTimelineHelpers.GetDocumentName(doc);
            var repositoryUuid = RhinoTimelineIdentityManager.GetDocumentRepositoryUuid(doc);
            // With no repository stamped there is nothing to delete. The call returns a zero-count
            // report, a cleared status and an identity whose repository uuid is empty, and the
            // request's RepositoryUuid is never checked on this path.
            if (string.IsNullOrWhiteSpace(repositoryUuid))
            {
                var identity = new TimelineDocumentIdentity(Platform.Rhino, string.Empty, documentName);
                return new TimelineProjectClearResult(
                    identity,
                    new TimelineRepositoryClearReport(0, 0, 0, 0, 0),
                    TimelineFileStoreMaintenance.CreateClearedStatus(identity));
            }

            var docIdentity = new TimelineDocumentIdentity(Platform.Rhino, repositoryUuid, documentName);
            // The target check runs before the store is opened or anything is deleted, so a
            // rejected request leaves both the store and the document unchanged.
            TimelineMaintenancePolicy.EnsureClearTargetAllowed(request.RepositoryUuid, docIdentity);

            TimelineRepositoryClearReport report;
            // The using block disposes the store before DeleteRepositoryStore runs, so the
            // report's counts come from the store as it was just before deletion.
            using (var store = TimelineStore.OpenForRepository(repositoryUuid))
            {
                store.OpenOrCreateRepository(repositoryUuid, documentName);
                var stats = store.GetRepositoryStats(docIdentity.RepositoryUuid);
                var branchCount = store.ListBranches(docIdentity.RepositoryUuid).Count;
                report = TimelineFileStoreMaintenance.CreateClearReport(stats, branchCount);
            }

            // Files are deleted before the document's stamps are cleared; if deletion throws, the
            // document keeps its repository, branch and head stamps.
            TimelineFileStoreMaintenance.DeleteRepositoryStore(docIdentity.RepositoryUuid);
            RhinoTimelineIdentityManager.ClearDocumentTimelineState(doc);
            var maintenanceStatus = TimelineFileStoreMaintenance.CreateClearedStatus(docIdentity);
            return new TimelineProjectClearResult(docIdentity, report, maintenanceStatus);
        }, ct);
    }

    public Task<TimelineExportResult> ExportAsync(TimelineExportRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        return RunOnUiThreadAsync(() =>
        {
            var doc = GetActiveDocument();
            var documentName = RhinoTimelineHelpers.GetDocumentName(doc);
            var repositoryUuid = RhinoTimelineIdentityManager.GetDocumentRepositoryUuid(doc);
            // An unstamped document cannot be exported; the exception faults the returned task.
            if (string.IsNullOrWhiteSpace(repositoryUuid))
                throw new InvalidOperationException("This Rhino document has no Timeline repository to export.");

            TimelineStore.ExportRepository(repositoryUuid, request.BundlePath);
            var identity = new TimelineDocumentIdentity(Platform.Rhino, repositoryUuid, documentName);
            return new TimelineExportResult(identity, request.BundlePath);
        }, ct);
    }

    public Task<TimelineImportResult> ImportAsync(TimelineImportRequest request, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(request);
        return RunOnUiThreadAsync(() =>
        {
            var doc = GetActiveDocument();
            var documentName = RhinoTimelineHelpers.GetDocumentName(doc);
            // Every import gets a freshly minted repository uuid, so importing the same bundle
            // twice creates two separate repositories.
            var newRepositoryUuid = Guid.NewGuid().ToString("D");
            // Imported bundles may have been created from another document/clone; mint local IDs before swapping state.
            var importStampPlan = TimelineRepositoryIdentityResolver.CreateImportStampPlan(
                RhinoTimelineIdentityManager.GetDocumentRepositoryUuid(doc),
                newRepositoryUuid);
            // Snapshot of the current repository, branch and head stamps, used to put the document
            // back if re-stamping fails.
            var previousState = CaptureDocumentTimelineState(doc);
            // The bundle is written under the new uuid before the document is touched. The rest
            // runs inside RunWithRepositoryStoreDeleteOnFailure with that uuid.
            TimelineStore.ImportBundle(request.BundlePath, importStampPlan.NewRepositoryUuid);

            return TimelineFileStoreMaintenance.RunWithRepositoryStoreDeleteOnFailure(
                importStampPlan.NewRepositoryUuid,
                () =>
                {
                    using var store = TimelineStore.OpenForRepository(importStampPlan.NewRepositoryUuid);
                    var branch = store.GetMainBranch(importStampPlan.NewRepositoryUuid);
                    // If stamping throws, the earlier stamps are restored and the exception is
                    // rethrown out of the callback, so it also reaches the surrounding maintenance
                    // wrapper.
                    try
                    {
                        RhinoTimelineIdentityManager.SetDocumentRepositoryUuid(doc, importStampPlan.NewRepositoryUuid);
                        // Points the document at the imported main branch; a null head on that
                        // branch clears the document's head stamp.
                        SetDocumentBranchHead(doc, branch.Uuid, branch.HeadUuid);
                    }
                    catch
                    {
                        RestoreDocumentTimelineState(doc, previousState);
                        throw;
                    }

                    var identity = new TimelineDocumentIdentity(
                        Platform.Rhino,
                        importStampPlan.NewRepositoryUuid,
                        documentName);
                    // Returns the repository uuid the document had before the import, as recorded
                    // in the stamp plan.
                    return new TimelineImportResult(identity, request.BundlePath, importStampPlan.PreviousRepositoryUuid);
                });
        }, ct);
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        RhinoDoc.AddRhinoObject -= OnAddRhinoObject;
    }

    /// <summary>
    /// Each scope increments the counter once and decrements it on its first Dispose. Restore holds
    /// one scope for its entire duration.
    /// </summary>
    internal IDisposable SuspendAddDuplicateGuardForRestore()
        => new AddDuplicateGuardScope(this);

    /// <summary>
    /// Capture pipeline: resolve the branch and expected head, load that head's object states and
    /// records, fix identities, capture every domain, decide reuse for each blueprint, then write
    /// one commit and move the document's head stamp to it.
    /// </summary>
    private TimelineCaptureResult CaptureOnUiThread(TimelineCaptureRequest request)
    {
        var doc = GetActiveDocument();
        using var lease = RhinoTimelineHeadResolver.OpenStoreForDocument(doc);
        var store = lease.Store;
        var identity = lease.Document;
        var mainBranch = store.GetMainBranch(identity.RepositoryUuid);
        var resolvedHead = RhinoTimelineHeadResolver.ResolveTimelineHead(
            doc,
            request,
            store,
            identity.RepositoryUuid,
            mainBranch);
        // Two views of the previous commit: object states for geometry and attribute comparison,
        // and raw records, one per identity, for byte comparison of the other domains. When there
        // is no expected head, LoadPreviousObjectRecords returns an empty list, so every
        // non-object blueprint is written as new.
        var previousObjects = RhinoTimelineObjectStateReader.LoadPreviousObjectStates(
            store,
            resolvedHead.ExpectedHeadUuid);
        var previousObjectRecords = LoadPreviousObjectRecords(store, resolvedHead.ExpectedHeadUuid);

        var identityMutationReport = new RhinoTimelineIdentityManager.RhinoIdentityMutationReport();
        // These identity fixes run before the domains capture, so the capture reads objects after
        // ids have been assigned and duplicates resolved against the previous commit.
        RhinoTimelineIdentityManager.EnsureCaptureIdentities(doc, identityMutationReport);
        RhinoTimelineIdentityManager.ResolveDuplicateIdentitiesForCommit(doc, previousObjects, identityMutationReport);
        var resourceDomain = new RhinoResourceTableDomain(doc);
        var displayDomain = new RhinoDisplayDomain(doc);
        var environmentDomain = new RhinoEnvironmentDomain(doc);
        var layerDomain = new RhinoLayerDomain(doc);
        var instanceDefinitionDomain = new RhinoInstanceDefinitionDomain(doc);
        var objectsDomain = new RhinoObjectsDomain(doc);
        var namedViewDomain = new RhinoNamedViewDomain(doc);
        var layoutDomain = new RhinoLayoutDomain(doc);
        var captured = TimelineDomainOrchestrator.Capture(
            CreateDomainRegistry(
                resourceDomain,
                displayDomain,
                environmentDomain,
                layerDomain,
                instanceDefinitionDomain,
                objectsDomain,
                namedViewDomain,
                layoutDomain),
            new TimelineCaptureContext(request.Reason, null));
        // ToDictionary throws ArgumentException if a list holds two entries with the same
        // IdentityId. The indexer on captured states below also throws if an object blueprint has
        // no captured state.
        var objectState = objectsDomain.CapturedObjectStates.ToDictionary(item => item.IdentityId, StringComparer.Ordinal);
        var previousObjectsByIdentity = previousObjects.ToDictionary(item => item.IdentityId, StringComparer.Ordinal);
        var previousRecordsByIdentity = previousObjectRecords.ToDictionary(item => item.IdentityId, StringComparer.Ordinal);
        // Commits store new payloads only; unchanged identities are represented by reused object UUIDs.
        var newObjects = new List<TimelineNewObject>();
        var capturedObjects = new List<TimelineCapturedObject>();
        var reusedObjectUuids = new List<string>();
        foreach (var blueprint in captured.Item1)
        {
            // For the object domain, TimelineDedupPolicy decides reuse from three signals: ordinal
            // equality of the normalized geometry JSON, GeometryBase.GeometryEquals on the live
            // geometry, and both attribute sets. An identity with no previous object always falls
            // through and is written as new.
            if (string.Equals(blueprint.DomainId, "rhino.objects", StringComparison.Ordinal))
            {
                // Reuse an object record when its normalized geometry, live geometry and attributes match.
                var captureState = objectState[blueprint.IdentityId];
                if (previousObjectsByIdentity.TryGetValue(blueprint.IdentityId, out var previousObject))
                {
                    var reuseDecision = TimelineDedupPolicy.ShouldReusePreviousObject(
                        string.Equals(captureState.GeometryJson, previousObject.GeometryJson, StringComparison.Ordinal),
                        GeometryBase.GeometryEquals(captureState.Geometry, previousObject.Geometry),
                        captureState.Attributes,
                        previousObject.Attributes);
                    if (reuseDecision)
                    {
                        reusedObjectUuids.Add(previousObject.ObjectUuid);
                        continue;
                    }
                }
            }
            else if (previousRecordsByIdentity.TryGetValue(blueprint.IdentityId, out var previousRecord)
                && string.Equals(previousRecord.Format, blueprint.Format, StringComparison.Ordinal)
                && previousRecord.Payload.AsSpan().SequenceEqual(blueprint.Payload))
            {
                reusedObjectUuids.Add(previousRecord.ObjectUuid);
                continue;
            }

            // New payloads go both into the commit and into the returned capture payload; reused
            // entries appear only as uuids.
            newObjects.Add(new TimelineNewObject(blueprint.IdentityId, blueprint.Format, blueprint.Payload));
            capturedObjects.Add(new TimelineCapturedObject(blueprint.IdentityId, blueprint.Format, blueprint.Payload));
        }

        // The full .3dm container is captured and stored on every commit, whether or not any
        // object was reused.
        var containerBytes = RhinoTimelineContainerWriter.CaptureContainer(doc);
        var container = new TimelineContainer(ContainerFormat, containerBytes);
        // The commit records structured state and the .3dm container together.
        var outcome = store.CreateCommit(
            new TimelineCommitRequest
            {
                BranchUuid = resolvedHead.BranchUuid,
                ExpectedHead = resolvedHead.ExpectedHeadUuid,
                Tier = RhinoTimelineHelpers.ToTimelineTier(request.Reason),
                Message = request.Message,
                Description = request.Description,
                TurnId = request.TurnId,
                StepId = request.StepId,
                ConversationId = request.ConversationId,
                NewObjects = newObjects,
                ReusedObjectUuids = reusedObjectUuids,
                Container = container
            });

        // The stamp uses the branch reported by the outcome rather than the requested one, so the
        // document follows whichever branch actually received the commit.
        RhinoTimelineIdentityManager.SetDocumentHead(doc, outcome.BranchUuid, outcome.CommitUuid);
        var payload = new TimelineCapturePayload(
            capturedObjects,
            reusedObjectUuids,
            new TimelineCapturedContainer(ContainerFormat, containerBytes));
        return new TimelineCaptureResult(
            outcome.CommitUuid,
            outcome.BranchUuid,
            payload,
            outcome.Forked,
            outcome.NewBranchUuid);
    }

    private TimelineCreateBranchResult CreateBranchOnUiThread(TimelineCreateBranchRequest request)
    {
        // A blank name is rejected before the document or store is touched.
        if (string.IsNullOrWhiteSpace(request.BranchName))
            throw new ArgumentException("Timeline branch name is required.", nameof(request));

        var doc = GetActiveDocument();
        using var lease = RhinoTimelineHeadResolver.OpenStoreForDocument(doc);
        var store = lease.Store;
        var identity = lease.Document;
        var branches = store.ListBranches(identity.RepositoryUuid);
        var commits = store.ListCommits(identity.RepositoryUuid);
        var main = store.GetMainBranch(identity.RepositoryUuid);
        var currentBranch = RhinoTimelineIdentityManager.GetDocumentBranchUuid(doc) ?? main.Uuid;
        // A stamped branch that no longer exists in the repository falls back to main.
        if (!TimelineBranchSelection.BranchExists(currentBranch, branches))
            currentBranch = main.Uuid;

        // An explicit FromCommitUuid, after normalization, takes priority. Otherwise the start
        // point is the current head, resolved from the document's head stamp, the chosen branch,
        // and the repository's branches and commits.
        var fromCommitUuid = RhinoTimelineHelpers.NormalizeOptional(request.FromCommitUuid)
            ?? TimelineBranchSelection.ResolveCurrentHead(
                RhinoTimelineIdentityManager.GetDocumentHeadUuid(doc),
                currentBranch,
                branches,
                commits);
        var branch = store.CreateBranch(identity.RepositoryUuid, request.BranchName, fromCommitUuid);
        return new TimelineCreateBranchResult(branch);
    }

    private TimelineCheckoutResult CheckoutBranchOnUiThread(TimelineCheckoutRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.BranchUuid))
            throw new ArgumentException("Checkout branch UUID is required.", nameof(request));

        var doc = GetActiveDocument();
        // The inner block disposes the lease at its closing brace, before the orchestrator runs
        // capture and restore, which each open their own lease.
        TimelineCheckoutTarget target;
        {
            // Resolve the target while the store is open, then release it before capturing/restoring.
            using var lease = RhinoTimelineHeadResolver.OpenStoreForDocument(doc);
            var store = lease.Store;
            var identity = lease.Document;
            var branches = store.ListBranches(identity.RepositoryUuid);
            var targetBranch = TimelineBranchSelection.FindBranch(branches, request.BranchUuid);
            // The checkout target is resolved from the target branch's log with checkpoints
            // included.
            target = TimelineBranchSelection.ResolveCheckoutTarget(
                request,
                branches,
                store.Log(targetBranch.Uuid, includeCheckpoints: true));
        }

        // The restore callback passes false so restore does not capture a second checkpoint. It
        // also passes the target branch as an override, so the head stamp names the target branch
        // even when the commit was recorded on another branch.
        return TimelineCheckoutOrchestrator.Checkout(
            target,
            () => CaptureOnUiThread(CreateBeforeCheckoutCaptureRequest(doc, request.BranchUuid)),
            headUuid => RestoreOnUiThread(new TimelineRestoreRequest(headUuid, false), target.Branch.Uuid),
            (branchUuid, headUuid) => SetDocumentBranchHead(doc, branchUuid, headUuid));
    }

    private TimelineCaptureResult CreateManualCommitOnUiThread(TimelineManualCommitRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.Message))
            throw new ArgumentException("Manual Timeline commit message is required.", nameof(request));

        var doc = GetActiveDocument();
        // The planner receives the document's branch stamp (an empty string when none is set) and
        // head stamp, and its capture request goes through the normal capture path.
        var plan = TimelineManualCommitPlanner.CreateCapturePlan(
            request,
            RhinoTimelineIdentityManager.GetDocumentBranchUuid(doc) ?? string.Empty,
            RhinoTimelineIdentityManager.GetDocumentHeadUuid(doc));
        return CaptureOnUiThread(plan.CaptureRequest);
    }

    /// <summary>
    /// With no override, the head stamp is written on the branch recorded in the commit.
    /// </summary>
    private TimelineRestoreResult RestoreOnUiThread(TimelineRestoreRequest request)
        => RestoreOnUiThread(request, branchOverrideUuid: null);

    private TimelineRestoreResult RestoreOnUiThread(TimelineRestoreRequest request, string? branchOverrideUuid)
    {
        if (string.IsNullOrWhiteSpace(request.CommitUuid))
            throw new ArgumentException("Restore commit UUID is required.", nameof(request));

        var doc = GetActiveDocument();
        using var lease = RhinoTimelineHeadResolver.OpenStoreForDocument(doc);
        var store = lease.Store;
        var identity = lease.Document;
        // Membership in this repository and the container format are both checked before anything
        // changes. The blueprint conversion below is eager, so bad JSON or an unknown format also
        // throws before capture or the undo record begins.
        var commit = GetCommitForRestore(store, identity.RepositoryUuid, request.CommitUuid);
        EnsureContainerForRestore(store, request.CommitUuid);
        var blueprints = store.GetObjectsForCommit(request.CommitUuid)
            .Select(ToBlueprint)
            .ToArray();
        // Only object-domain blueprints are read into restorable states, which are handed to the
        // objects domain constructor.
        var rhinoBlueprints = blueprints
            .Where(blueprint => string.Equals(blueprint.DomainId, "rhino.objects", StringComparison.Ordinal))
            .ToArray();
        var restorableObjectStates = RhinoTimelineObjectStateReader.ReadRestorableObjectStatesFromBlueprints(
            rhinoBlueprints);

        // The checkpoint capture runs before the undo record begins, so a later rollback does not
        // undo it.
        if (request.CaptureCurrentStateFirst)
            CaptureOnUiThread(CreateBeforeRestoreCaptureRequest(doc, request.CommitUuid));

        // The add-object identity guard is suspended for the whole restore so objects re-added
        // with their captured almetec_timeline_id are not given fresh or reassigned identities,
        // which would break identity preservation.
        using var _suppressAddGuard = SuspendAddDuplicateGuardForRestore();
        // The catch block runs inside both using scopes, so a rollback's Undo also happens while
        // the add guard is still suspended. Disposal then ends the record only if neither Commit
        // nor Rollback already did.
        using var restoreUndo = RestoreUndoRecord.Begin(doc, "Almetec Timeline Restore");
        try
        {
            var resourceDomain = new RhinoResourceTableDomain(doc);
            var displayDomain = new RhinoDisplayDomain(doc);
            var environmentDomain = new RhinoEnvironmentDomain(doc);
            var layerDomain = new RhinoLayerDomain(doc);
            var instanceDefinitionDomain = new RhinoInstanceDefinitionDomain(doc);
            var objectsDomain = new RhinoObjectsDomain(doc, restorableObjectStates);
            var namedViewDomain = new RhinoNamedViewDomain(doc);
            var layoutDomain = new RhinoLayoutDomain(doc);
            TimelineDomainOrchestrator.Restore(
                CreateDomainRegistry(
                    resourceDomain,
                    displayDomain,
                    environmentDomain,
                    layerDomain,
                    instanceDefinitionDomain,
                    objectsDomain,
                    namedViewDomain,
                    layoutDomain),
                blueprints,
                new TimelineRestoreContext(request.CommitUuid));
            // Runs after every domain has restored, once definitions and objects are both in
            // place.
            instanceDefinitionDomain.PrunePendingOrphans();
            // Restored ids are listed in registry order, domain by domain.
            var restoredIdentityIds = resourceDomain.RestoredIdentityIds
                .Concat(displayDomain.RestoredIdentityIds)
                .Concat(environmentDomain.RestoredIdentityIds)
                .Concat(layerDomain.RestoredIdentityIds)
                .Concat(instanceDefinitionDomain.RestoredIdentityIds)
                .Concat(objectsDomain.RestoredIdentityIds)
                .Concat(namedViewDomain.RestoredIdentityIds)
                .Concat(layoutDomain.RestoredIdentityIds)
                .ToArray();
            doc.Views.Redraw();
            // The repository and head stamps are set inside the try block, so a failure here rolls
            // back the restored document as well.
            RhinoTimelineIdentityManager.SetDocumentRepositoryUuid(doc, commit.RepositoryUuid);
            RhinoTimelineIdentityManager.SetDocumentHead(doc, branchOverrideUuid ?? commit.BranchUuid, commit.Uuid);
            restoreUndo.Commit();
            // Fidelity is computed from all blueprints in the commit, not only the ones that
            // restored ids.
            var restoreFidelity = GetAggregateFidelity(blueprints);
            return new TimelineRestoreResult(request.CommitUuid, restoreFidelity, null, restoredIdentityIds, null);
        }
        catch
        {
            // Rollback ends the record and calls Undo, then the original exception is rethrown. A
            // failed undo is only logged.
            restoreUndo.Rollback();
            throw;
        }
    }

    private TimelineDiffResult CreateDiffResult(TimelineStore store, string repositoryUuid, TimelineDiffRequest request)
    {
        // Diffs between two commits identified by uuid, looked up within the given repository.
        var entries = TimelineCommitDiffer.Diff(store, repositoryUuid, request.FromCommitUuid, request.ToCommitUuid);
        return new TimelineDiffResult(request, Fidelity, entries);
    }

    private TimelineDiffResult CreateDiffResult(
        TimelineStore store,
        IReadOnlyList<TimelineCommitRecord> commits,
        TimelineDiffRequest request)
    {
        // Same diff, but against an already loaded commit list, so a batch of diffs shares one
        // query.
        var entries = TimelineCommitDiffer.Diff(store, commits, request.FromCommitUuid, request.ToCommitUuid);
        return new TimelineDiffResult(request, Fidelity, entries);
    }

    /// <summary>
    /// The commit uuid is matched ordinally against the repository's commit list. A uuid from
    /// another repository, or an unknown one, throws with the uuid in the message.
    /// </summary>
    private static TimelineCommitRecord GetCommitForRestore(TimelineStore store, string repositoryUuid, string commitUuid)
        => store.ListCommits(repositoryUuid).FirstOrDefault(commit => string.Equals(commit.Uuid, commitUuid, StringComparison.Ordinal))
           ?? throw new InvalidOperationException($"Timeline commit does not belong to this Rhino document: {commitUuid}");

    private static void EnsureContainerForRestore(TimelineStore store, string commitUuid)
    {
        // A commit without a container, or with any format other than ContainerFormat, cannot be
        // restored.
        var container = store.GetContainer(commitUuid)
            ?? throw new InvalidOperationException($"Timeline commit has no Rhino container: {commitUuid}");
        if (!string.Equals(container.Format, ContainerFormat, StringComparison.Ordinal))
            throw new InvalidOperationException($"Unsupported Rhino Timeline container format: {container.Format}");
    }

    private static IReadOnlyList<TimelineObjectRecord> LoadPreviousObjectRecords(
        TimelineStore store,
        string? previousCommitUuid)
    {
        // Null means there is no head to compare against, so the capture treats every non-object
        // blueprint as new.
        if (previousCommitUuid is null)
            return Array.Empty<TimelineObjectRecord>();

        // Records with unsupported formats are skipped. For an identity with several records,
        // GroupBy keeps source order, so the first record returned by the store wins.
        return store.GetObjectsForCommit(previousCommitUuid)
            .Where(record => IsSupportedRhinoBlueprintFormat(record.Format))
            .GroupBy(record => record.IdentityId, StringComparer.Ordinal)
            .Select(group => group.First())
            .ToArray();
    }

    /// <summary>
    /// Exact ordinal match against the eight known formats; every other string is unsupported.
    /// </summary>
    private static bool IsSupportedRhinoBlueprintFormat(string format)
        => string.Equals(format, ObjectFormat, StringComparison.Ordinal)
           || string.Equals(format, LayerFormat, StringComparison.Ordinal)
           || string.Equals(format, InstanceDefinitionFormat, StringComparison.Ordinal)
           || string.Equals(format, ResourceTableFormat, StringComparison.Ordinal)
           || string.Equals(format, DisplayFormat, StringComparison.Ordinal)
           || string.Equals(format, EnvironmentFormat, StringComparison.Ordinal)
           || string.Equals(format, NamedViewFormat, StringComparison.Ordinal)
           || string.Equals(format, LayoutFormat, StringComparison.Ordinal);

    private static TimelineRestoreFidelity GetAggregateFidelity(IReadOnlyList<TimelineBlueprint> blueprints)
    {
        // The aggregate is the lowest fidelity present: one Partial entry makes the whole restore
        // Partial, and an empty commit reports Full.
        if (blueprints.Any(blueprint => blueprint.Fidelity == TimelineRestoreFidelity.Partial))
            return TimelineRestoreFidelity.Partial;
        return TimelineRestoreFidelity.Full;
    }

    private static TimelineCaptureRequest CreateBeforeRestoreCaptureRequest(RhinoDoc doc, string restoreCommitUuid)
        => new(
            TimelineCaptureReason.BeforeRestore,
            RhinoTimelineIdentityManager.GetDocumentBranchUuid(doc) ?? string.Empty,
            RhinoTimelineIdentityManager.GetDocumentHeadUuid(doc),
            "Before Timeline restore",
            $"Automatic checkpoint captured before restoring commit {restoreCommitUuid}.");

    private static TimelineCaptureRequest CreateBeforeCheckoutCaptureRequest(RhinoDoc doc, string branchUuid)
        => new(
            TimelineCaptureReason.BeforeRestore,
            RhinoTimelineIdentityManager.GetDocumentBranchUuid(doc) ?? string.Empty,
            RhinoTimelineIdentityManager.GetDocumentHeadUuid(doc),
            "Before Timeline branch checkout",
            $"Automatic checkpoint captured before checking out branch {branchUuid}.");

    private static void SetDocumentBranchHead(RhinoDoc doc, string branchUuid, string? headUuid)
    {
        RhinoTimelineIdentityManager.SetDocumentBranchUuid(doc, branchUuid);
        // A null head clears only the head stamp; the branch stamp is still written.
        if (headUuid is null)
            RhinoTimelineIdentityManager.ClearDocumentHeadUuid(doc);
        else
            RhinoTimelineIdentityManager.SetDocumentHeadUuid(doc, headUuid);
    }

    private static TimelineDocumentStampState CaptureDocumentTimelineState(RhinoDoc doc)
        => new(
            RhinoTimelineIdentityManager.GetDocumentRepositoryUuid(doc),
            RhinoTimelineIdentityManager.GetDocumentBranchUuid(doc),
            RhinoTimelineIdentityManager.GetDocumentHeadUuid(doc));

    private static void RestoreDocumentTimelineState(RhinoDoc doc, TimelineDocumentStampState state)
    {
        // Stamps are restored by nesting: no repository clears all state, a repository without a
        // branch clears the head state, and otherwise the branch is set and the head is set or
        // cleared. For example, (repository R, branch null, head H) restores only R, because the
        // branch check returns before the head is considered.
        if (state.RepositoryUuid is null)
        {
            RhinoTimelineIdentityManager.ClearDocumentTimelineState(doc);
            return;
        }

        RhinoTimelineIdentityManager.SetDocumentRepositoryUuid(doc, state.RepositoryUuid);
        if (state.BranchUuid is null)
        {
            RhinoTimelineIdentityManager.ClearDocumentHead(doc);
            return;
        }

        RhinoTimelineIdentityManager.SetDocumentBranchUuid(doc, state.BranchUuid);
        if (state.HeadUuid is null)
            RhinoTimelineIdentityManager.ClearDocumentHeadUuid(doc);
        else
            RhinoTimelineIdentityManager.SetDocumentHeadUuid(doc, state.HeadUuid);
    }

    /// <summary>
    /// The array order is the order given to the registry, and both the capture and restore paths
    /// build it through this method.
    /// </summary>
    private static TimelineDomainRegistry CreateDomainRegistry(
        RhinoResourceTableDomain resourceDomain,
        RhinoDisplayDomain displayDomain,
        RhinoEnvironmentDomain environmentDomain,
        RhinoLayerDomain layerDomain,
        RhinoInstanceDefinitionDomain instanceDefinitionDomain,
        RhinoObjectsDomain objectsDomain,
        RhinoNamedViewDomain namedViewDomain,
        RhinoLayoutDomain layoutDomain)
        => new(new ITimelineDomain[]
        {
            resourceDomain,
            displayDomain,
            environmentDomain,
            layerDomain,
            // InstanceDefinitions restore before instance references are finalized.
            instanceDefinitionDomain,
            objectsDomain,
            namedViewDomain,
            // Layouts restore last.
            layoutDomain
        });

    /// <summary>
    /// Object records keep the fixed domain id and Full fidelity; the other formats take
    /// their domain id and fidelity from the JSON payload, except display and environment whose
    /// domain ids are fixed here.
    /// </summary>
    private static TimelineBlueprint ToBlueprint(TimelineObjectRecord record)
    {
        if (string.Equals(record.Format, ObjectFormat, StringComparison.Ordinal))
            return new TimelineBlueprint(
                record.IdentityId,
                "rhino.objects",
                record.Format,
                record.Payload,
                TimelineRestoreFidelity.Full);

        if (string.Equals(record.Format, LayerFormat, StringComparison.Ordinal))
        {
            // A null deserialization result throws with the identity id; malformed JSON throws
            // from the serializer itself. Only layers pass a parent layer reference to the
            // blueprint.
            var layerPayload = JsonSerializer.Deserialize<RhinoLayerBlueprintPayload>(
                record.Payload,
                JsonDefaults.Options)
                ?? throw new InvalidOperationException($"Invalid Rhino layer blueprint payload: {record.IdentityId}");
            return new TimelineBlueprint(
                record.IdentityId,
                layerPayload.DomainId,
                record.Format,
                record.Payload,
                layerPayload.Fidelity,
                layerPayload.ParentLayerRef);
        }

        if (string.Equals(record.Format, ResourceTableFormat, StringComparison.Ordinal))
        {
            var resourcePayload = JsonSerializer.Deserialize<RhinoResourceTableBlueprintPayload>(
                record.Payload,
                JsonDefaults.Options)
                ?? throw new InvalidOperationException($"Invalid Rhino resource table blueprint payload: {record.IdentityId}");
            return new TimelineBlueprint(
                record.IdentityId,
                resourcePayload.DomainId,
                record.Format,
                record.Payload,
                resourcePayload.Fidelity);
        }

        if (string.Equals(record.Format, InstanceDefinitionFormat, StringComparison.Ordinal))
        {
            var definitionPayload = JsonSerializer
                .Deserialize<RhinoInstanceDefinitionBlueprintPayload>(
                    record.Payload,
                    JsonDefaults.Options)
                ?? throw new InvalidOperationException($"Invalid Rhino block definition blueprint payload: {record.IdentityId}");
            return new TimelineBlueprint(
                record.IdentityId,
                definitionPayload.DomainId,
                record.Format,
                record.Payload,
                definitionPayload.Fidelity);
        }

        if (string.Equals(record.Format, DisplayFormat, StringComparison.Ordinal))
        {
            var displayPayload = JsonSerializer.Deserialize<RhinoDisplayBlueprintPayload>(
                record.Payload,
                JsonDefaults.Options)
                ?? throw new InvalidOperationException($"Invalid Rhino display blueprint payload: {record.IdentityId}");
            return new TimelineBlueprint(
                record.IdentityId,
                "rhino-display",
                record.Format,
                record.Payload,
                displayPayload.Fidelity);
        }

        if (string.Equals(record.Format, NamedViewFormat, StringComparison.Ordinal))
        {
            var viewPayload = JsonSerializer.Deserialize<RhinoNamedViewBlueprintPayload>(
                record.Payload,
                JsonDefaults.Options)
                ?? throw new InvalidOperationException($"Invalid Rhino named view blueprint payload: {record.IdentityId}");
            return new TimelineBlueprint(
                record.IdentityId,
                viewPayload.DomainId,
                record.Format,
                record.Payload,
                viewPayload.Fidelity);
        }

        if (string.Equals(record.Format, EnvironmentFormat, StringComparison.Ordinal))
        {
            var environmentPayload = JsonSerializer.Deserialize<RhinoEnvironmentBlueprintPayload>(
                record.Payload,
                JsonDefaults.Options)
                ?? throw new InvalidOperationException($"Invalid Rhino environment blueprint payload: {record.IdentityId}");
            return new TimelineBlueprint(
                record.IdentityId,
                "rhino-environment",
                record.Format,
                record.Payload,
                environmentPayload.Fidelity);
        }

        if (string.Equals(record.Format, LayoutFormat, StringComparison.Ordinal))
        {
            var layoutPayload = JsonSerializer.Deserialize<RhinoLayoutBlueprintPayload>(
                record.Payload,
                JsonDefaults.Options)
                ?? throw new InvalidOperationException($"Invalid Rhino layout blueprint payload: {record.IdentityId}");
            return new TimelineBlueprint(
                record.IdentityId,
                layoutPayload.DomainId,
                record.Format,
                record.Payload,
                layoutPayload.Fidelity);
        }

        // An unknown format aborts the conversion, so a restore that meets it throws before any
        // document change.
        throw new InvalidOperationException($"Unsupported Rhino Timeline object format: {record.Format}");
    }

    private void OnAddRhinoObject(object? sender, RhinoObjectEventArgs e)
    {
        // While any restore scope is open, added objects keep whatever identity they were added
        // with.
        if (Volatile.Read(ref _suspendAddDuplicateGuard) > 0)
            return;

        try
        {
            var obj = e.TheObject;
            // Uses the object's own document, falling back to the active one; with neither, the
            // add is ignored.
            var doc = obj.Document ?? RhinoDoc.ActiveDoc;
            if (doc is null)
                return;

            var identityId = RhinoTimelineIdentityManager.GetObjectIdentity(obj);
            // An object added without an identity gets a new id and an updated parent identity on
            // a duplicated attribute set, which then replaces its attributes.
            if (identityId is null)
            {
                // Seed a Timeline identity on objects added without one.
                var updated = obj.Attributes.Duplicate();
                updated.SetUserString(
                    "almetec_timeline_id",
                    RhinoTimelineHelpers.NewIdentityId());
                RhinoTimelineIdentityManager.UpdateParentIdentity(doc, obj, updated);
                RhinoTimelineObjectStateReader.ReplaceAttributes(obj, updated);
                return;
            }

            // A unique identity is kept as is. Attributes are replaced only when
            // UpdateParentIdentity reports a change.
            if (!RhinoTimelineIdentityManager.IdentityExistsOnAnotherOwner(doc, obj, identityId))
            {
                var updated = obj.Attributes.Duplicate();
                if (RhinoTimelineIdentityManager.UpdateParentIdentity(doc, obj, updated))
                    RhinoTimelineObjectStateReader.ReplaceAttributes(obj, updated);
                return;
            }

            // Duplicate values can come from copied objects.
            RhinoTimelineIdentityManager.ReassignObjectIdentity(doc, obj);
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"[Almetec Timeline] AddRhinoObject identity guard failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Any of the three stamps may be null, and RestoreDocumentTimelineState checks them in order.
    /// </summary>
    private sealed record TimelineDocumentStampState(
        string? RepositoryUuid,
        string? BranchUuid,
        string? HeadUuid);

    /// <summary>
    /// Holds the serial number from BeginUndoRecord. A serial of 0 turns every member into a no-op,
    /// and the record is ended at most once whichever of Commit, Rollback or Dispose runs first.
    /// </summary>
    private sealed class RestoreUndoRecord : IDisposable
    {
        private readonly RhinoDoc _doc;
        private readonly uint _serialNumber;
        private bool _ended;

        private RestoreUndoRecord(RhinoDoc doc, uint serialNumber)
        {
            _doc = doc;
            _serialNumber = serialNumber;
        }

        public static RestoreUndoRecord Begin(RhinoDoc doc, string name)
            => new(doc, doc.BeginUndoRecord(name));

        /// <summary>
        /// Ending the record keeps the restored changes as one undo step.
        /// </summary>
        public void Commit()
        {
            End();
        }

        public void Rollback()
        {
            // With no record begun there is nothing to undo, so Undo is never called.
            if (_serialNumber == 0)
                return;

            // The record must be ended before Undo so that Undo reverses the completed restore
            // step.
            End();
            if (!_doc.Undo())
                RhinoApp.WriteLine($"[Almetec Timeline] Restore undo rollback failed; document may need manual undo.");
        }

        public void Dispose()
        {
            End();
        }

        private void End()
        {
            // Makes End idempotent, so Dispose after Commit or Rollback does nothing.
            if (_ended || _serialNumber == 0)
                return;

            _ended = true;
            _doc.EndUndoRecord(_serialNumber);
        }
    }

    private sealed class AddDuplicateGuardScope : IDisposable
    {
        /// <summary>
        /// Cleared on the first Dispose so the counter is decremented only once.
        /// </summary>
        private RhinoTimelineAdapter? _adapter;

        public AddDuplicateGuardScope(RhinoTimelineAdapter adapter)
        {
            _adapter = adapter;
            // Incremented in the constructor, so suspension begins as soon as the scope is
            // created.
            Interlocked.Increment(ref adapter._suspendAddDuplicateGuard);
        }

        public void Dispose()
        {
            // Exchange hands the adapter to exactly one Dispose call; any later calls see null.
            var adapter = Interlocked.Exchange(ref _adapter, null);
            if (adapter is not null)
                Interlocked.Decrement(ref adapter._suspendAddDuplicateGuard);
        }
    }

    /// <summary>
    /// Every operation works on whichever document is active when its body runs on the UI thread;
    /// with none, it throws.
    /// </summary>
    private static RhinoDoc GetActiveDocument()
        => RhinoDoc.ActiveDoc ?? throw new InvalidOperationException("No active Rhino document.");

    private static Task<T> RunOnUiThreadAsync<T>(Func<T> action, CancellationToken ct)
    {
        // A token that is already cancelled yields a cancelled task without running the action.
        if (ct.IsCancellationRequested)
            return Task.FromCanceled<T>(ct);

        // On the UI thread the action runs inline, so an exception it throws reaches the caller
        // directly instead of through the task.
        if (RhinoApp.InvokeRequired is false)
            return Task.FromResult(action());

        // RunContinuationsAsynchronously keeps awaiting code from running inline inside the
        // UI-thread callback when the result is set.
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Rhino mutations and document reads marshal back to its UI thread while returning an async Task to callers.
        RhinoApp.InvokeOnUiThread(() =>
        {
            // Cancellation is checked again when the queued callback starts; once the action is
            // running, the token is no longer observed.
            if (ct.IsCancellationRequested)
            {
                tcs.TrySetCanceled(ct);
                return;
            }

            try
            {
                tcs.TrySetResult(action());
            }
            catch (Exception exception)
            {
                tcs.TrySetException(exception);
            }
        });
        return tcs.Task;
    }
}
