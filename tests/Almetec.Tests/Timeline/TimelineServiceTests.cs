using Almetec.Core.DI;
using Almetec.Core.Services.Timeline;
using Almetec.Core.Timeline;
using Almetec.Tests.PlugIn;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace Almetec.Tests.Timeline;

/// <summary>
/// Drives the timeline jobs through ITimelineService as the plug-in joins it, each on a fresh
/// stand-in document.
/// </summary>
public sealed class TimelineServiceTests
{
    /// <summary>
    /// One shared token, so none of the service calls here can be cancelled.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;

    /// <summary>
    /// EnsureLoaded returns at once after the first call, so only the first test starts the backend
    /// and the plug-ins. Each call still makes a new document, so commits from earlier tests do not
    /// appear in later logs.
    /// </summary>
    private static (ITimelineService Timeline, RhinoDoc Doc) Start()
    {
        PlugInHost.EnsureLoaded();
        return (ServiceContainer.Instance.Resolve<ITimelineService>(), RhinoDoc.Create(null));
    }

    /// <summary>
    /// The null-forgiving operator assumes a manual commit always returns a result here. Its
    /// CommitUuid is what later restore, diff and parent checks compare against.
    /// </summary>
    private static async Task<string> Commit(ITimelineService timeline, string message) =>
        (await timeline.CreateManualCommitAsync(new TimelineManualCommitRequest(message), None))!.CommitUuid;

    [Fact]
    public async Task CommitThenLogListsTheCommitsNewestFirst()
    {
        var (timeline, doc) = Start();
        doc.Objects.AddPoint(new Point3d(1, 2, 3));
        var first = await Commit(timeline, "first");
        doc.Objects.AddLine(Point3d.Origin, new Point3d(5, 0, 0));
        var second = await Commit(timeline, "second");

        var log = (await timeline.LogAsync(new TimelineLogRequest(false, 20), None))!;
        // A new document with two commits should log exactly those two, newest first, and the
        // second should name the first as its parent.
        Assert.Equal(new[] { second, first }, log.Entries.Select(e => e.CommitUuid));
        Assert.Equal(first, log.Entries[0].ParentUuid);
        Assert.Equal(new[] { "second", "first" }, log.Entries.Select(e => e.Message));
        Assert.All(log.Entries, e => Assert.Equal(TimelineTier.Commit, e.Tier));
    }

    [Fact]
    public async Task DiffDescribesAddedModifiedAndRemovedObjects()
    {
        var (timeline, doc) = Start();
        var kept = doc.Objects.AddPoint(new Point3d(1, 0, 0));
        var removed = doc.Objects.AddPoint(new Point3d(2, 0, 0));
        var from = await Commit(timeline, "before");
        doc.Objects.Delete(removed, true);
        doc.Objects.Replace(kept, new Point(new Point3d(9, 9, 9)));
        doc.Objects.AddLine(Point3d.Origin, new Point3d(0, 4, 0));
        var to = await Commit(timeline, "after");

        var diff = (await timeline.DiffAsync(new TimelineDiffRequest(from, to), None))!;
        // Sorting the kinds keeps the check independent of the diff's entry order. It expects one
        // of each: the new line added, the kept point modified and the removed point deleted.
        Assert.Equal(new[] { TimelineDiffKind.Added, TimelineDiffKind.Modified, TimelineDiffKind.Deleted }, diff.Entries.Select(e => e.Kind).Order());
    }

    [Fact]
    public async Task RestoreGivesBackTheObjectsAndCommittingAgainForks()
    {
        var (timeline, doc) = Start();
        var walls = doc.Layers.Add("Walls", System.Drawing.Color.Red);
        doc.Objects.AddPoint(new Point3d(1, 2, 3), new ObjectAttributes { LayerIndex = walls, Name = "P" });
        doc.NamedViews.Add(new ViewInfo(doc.Views.ActiveView!.MainViewport) { Name = "Saved" });
        var first = await Commit(timeline, "one point");
        doc.Objects.AddLine(Point3d.Origin, new Point3d(5, 0, 0));
        // ToList takes a copy before deleting, and only points are deleted, so the line stays in
        // the "a line" commit.
        foreach (var o in doc.Objects.ToList().Where(o => o.Geometry is Point))
            doc.Objects.Delete(o.Id, true);
        // Recolouring the layer and deleting the named view make the later restore prove it brings
        // back layer properties and named views, not only geometry.
        var layer = doc.Layers[walls]!;
        layer.Color = System.Drawing.Color.Blue;
        doc.Layers.Modify(layer, walls, true);
        doc.NamedViews.Delete(0);
        await Commit(timeline, "a line");

        var restore = (await timeline.RestoreAsync(new TimelineRestoreRequest(first, true), None))!;
        Assert.Equal(first, restore.CommitUuid);
        // Single expects the line to be gone and the point to be back with its name and its
        // "Walls" layer.
        var point = Assert.Single(doc.Objects);
        Assert.Equal((new Point3d(1, 2, 3), "P", "Walls"), (((Point)point.Geometry).Location, point.Name, doc.Layers[point.Attributes.LayerIndex]!.Name));
        Assert.Equal(System.Drawing.Color.Red.ToArgb(), doc.Layers[walls]!.Color.ToArgb());
        Assert.Equal("Saved", Assert.Single(doc.NamedViews).Name);

        doc.Objects.AddPoint(new Point3d(7, 7, 7));
        // Committing after restoring an older commit should fork, so the log then holds only the
        // fork and "first", without "a line".
        var fork = (await timeline.CreateManualCommitAsync(new TimelineManualCommitRequest("after restore"), None))!;
        Assert.True(fork.Forked);
        var log = (await timeline.LogAsync(new TimelineLogRequest(false, 20), None))!;
        Assert.Equal(fork.BranchUuid, log.BranchUuid);
        Assert.Equal(new[] { fork.CommitUuid, first }, log.Entries.Select(e => e.CommitUuid));
        var diff = (await timeline.DiffAsync(new TimelineDiffRequest(first, fork.CommitUuid), None))!;
        // The diff from first to the fork should contain only the point added at (7, 7, 7).
        Assert.Equal(TimelineDiffKind.Added, Assert.Single(diff.Entries).Kind);
    }

    [Fact]
    public async Task RestoreRecreatesDeletedDimensionStylesParentFirst()
    {
        var (timeline, doc) = Start();
        // "Z parent" sorts after "A child" by name. A restore that follows name order would
        // therefore create the child before its parent, and the final ParentId check would catch
        // it.
        var parent = doc.DimStyles[doc.DimStyles.Add(new DimensionStyle { Name = "Z parent" }, false)]!;
        var child = doc.DimStyles[doc.DimStyles.Add(new DimensionStyle { Name = "A child", ParentId = parent.Id }, false)]!;
        var styled = await Commit(timeline, "styles");
        doc.DimStyles.Delete(child);
        doc.DimStyles.Delete(parent);
        await Commit(timeline, "no styles");

        await timeline.RestoreAsync(new TimelineRestoreRequest(styled, true), None);
        Assert.Equal(doc.DimStyles.FindName("Z parent")!.Id, doc.DimStyles.FindName("A child")!.ParentId);
    }

    [Fact]
    public async Task RestoreGivesBackALayoutDetailsScale()
    {
        var (timeline, doc) = Start();
        var page = doc.Views.AddPageView("Sheet", 420, 297)!;
        var detail = page.AddDetailView("Plan", new Point2d(10, 10), new Point2d(200, 150), DefinedViewportProjection.Top)!;
        // A scale of 100 model units to 1 page unit gives PageToModelRatio 1/100 = 0.01. This is
        // the value checked after restore, whereas the "1:1" commit would give 1.
        detail.DetailGeometry.SetScale(100, doc.ModelUnitSystem, 1, doc.PageUnitSystem);
        var scaled = await Commit(timeline, "1:100");
        detail.DetailGeometry.SetScale(1, doc.ModelUnitSystem, 1, doc.PageUnitSystem);
        await Commit(timeline, "1:1");

        await timeline.RestoreAsync(new TimelineRestoreRequest(scaled, true), None);
        Assert.Equal(0.01, Assert.Single(Assert.Single(doc.Views.GetPageViews()).GetDetailViews()).DetailGeometry.PageToModelRatio, 6);

        // With the page closed, the first restore should recreate it. The second restore must not
        // add a duplicate, so exactly one page view is expected.
        Assert.True(doc.Views.GetPageViews()[0].Close());
        await timeline.RestoreAsync(new TimelineRestoreRequest(scaled, true), None);
        await timeline.RestoreAsync(new TimelineRestoreRequest(scaled, true), None);
        Assert.Single(doc.Views.GetPageViews());
    }

    [Fact]
    public async Task BranchAndCheckoutSwitchTheDocument()
    {
        var (timeline, doc) = Start();
        doc.Objects.AddPoint(new Point3d(1, 0, 0));
        var baseCommit = await Commit(timeline, "base");
        var branch = (await timeline.CreateBranchAsync(new TimelineCreateBranchRequest("idea"), None))!.Branch;
        // A new branch starts at the current head, here the "base" commit.
        Assert.Equal(baseCommit, branch.HeadUuid);
        var main = (await timeline.LogAsync(new TimelineLogRequest(false, 20), None))!.BranchUuid;
        doc.Objects.AddPoint(new Point3d(2, 0, 0));
        await Commit(timeline, "main work");

        var checkout = (await timeline.CheckoutBranchAsync(new TimelineCheckoutRequest(branch.Uuid), None))!;
        Assert.Equal(branch.Uuid, checkout.BranchUuid);
        // Checking out the branch should roll the document back to "base", leaving its single
        // point.
        Assert.Single(doc.Objects);
        doc.Objects.AddLine(Point3d.Origin, new Point3d(0, 3, 0));
        var onBranch = (await timeline.CreateManualCommitAsync(new TimelineManualCommitRequest("idea work"), None))!;
        Assert.Equal(branch.Uuid, onBranch.BranchUuid);
        // The commit lands on the checked-out branch's head, so no fork is expected.
        Assert.False(onBranch.Forked);

        await timeline.CheckoutBranchAsync(new TimelineCheckoutRequest(main), None);
        // Back on main, both points return and the line made on "idea" is absent.
        Assert.Equal(2, doc.Objects.Count(o => o.Geometry is Point));
        Assert.DoesNotContain(doc.Objects, o => o.Geometry is Curve);
    }

    [Fact]
    public async Task ExportThenImportMakesANewProjectWithTheHistory()
    {
        var (timeline, doc) = Start();
        doc.Objects.AddPoint(new Point3d(1, 0, 0));
        var commit = await Commit(timeline, "exported");
        // A unique temporary bundle path; the finally block removes the file whichever way the
        // test ends.
        var bundle = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xtimeline");
        try
        {
            var export = (await timeline.ExportAsync(new TimelineExportRequest(bundle), None))!;
            var import = (await timeline.ImportAsync(new TimelineImportRequest(bundle), None))!;
            // Import is expected to create a new repository id, report the exported id as the
            // previous one, and make the new id the document's identity.
            Assert.Equal(export.Document.RepositoryUuid, import.PreviousRepositoryUuid);
            Assert.NotEqual(export.Document.RepositoryUuid, import.Document.RepositoryUuid);
            Assert.Equal(import.Document.RepositoryUuid, (await timeline.GetDocumentIdentityAsync(None)).RepositoryUuid);
            var log = (await timeline.LogAsync(new TimelineLogRequest(false, 20), None))!;
            Assert.Equal(new[] { commit }, log.Entries.Select(e => e.CommitUuid));
        }
        finally
        {
            File.Delete(bundle);
        }
    }

    [Fact]
    public async Task AgentToolsLogDiffAndRefuseRestoringAnotherTurnsCommit()
    {
        var (timeline, doc) = Start();
        doc.Objects.AddPoint(new Point3d(1, 0, 0));
        var one = await Commit(timeline, "one");
        doc.Objects.AddPoint(new Point3d(2, 0, 0));
        var two = await Commit(timeline, "two");

        // Three /tool lines go in one turn. The reply should carry the log JSON, a diff entry of
        // kind added, and a refusal for restoring commit one, which was not made in this turn.
        var (reply, _) = await AgentTurnTests.RunTurn(
            "/tool timeline_log {\"limit\":5}\n" +
            $"/tool timeline_diff {{\"from_commit\":\"{one}\",\"to_commit\":\"{two}\"}}\n" +
            $"/tool timeline_restore {{\"checkpoint_id\":\"{one}\"}}");
        Assert.Contains($"{{\"commit_uuid\":\"{two}\",\"parent_uuid\":\"{one}\",\"tier\":\"commit\",\"message\":\"two\"", reply);
        Assert.Contains("\"entries\":[{\"kind\":\"added\"", reply);
        Assert.Contains("can only target checkpoints created in the current turn", reply);
        // Both points remain, so the refused restore left the document as it was.
        Assert.Equal(2, doc.Objects.Count());
    }

    [Fact]
    public async Task ClearProjectRefusesAnotherProjectThenDropsTheHistory()
    {
        var (timeline, doc) = Start();
        doc.Objects.AddPoint(new Point3d(1, 0, 0));
        await Commit(timeline, "kept until cleared");
        // The snapshot's maintenance status is read after one commit, so it should report one
        // commit, stored bytes and permission to clear.
        var snapshot = (await timeline.GetRefreshSnapshotAsync(new TimelineRefreshSnapshotRequest(new TimelineLogRequest(false, 50), Array.Empty<string>()), None))!;
        var status = snapshot.MaintenanceStatus;
        Assert.True(status.CanClear && status.CommitCount == 1 && status.StorageBytes > 0);

        // An id that is not this project's repository must throw before the real id is cleared.
        await Assert.ThrowsAsync<InvalidOperationException>(() => timeline.ClearProjectAsync(new TimelineProjectClearRequest(Guid.NewGuid().ToString()), None));
        var cleared = await timeline.ClearProjectAsync(new TimelineProjectClearRequest(status.Document.RepositoryUuid), None);
        Assert.Equal(1, cleared.Report.DeletedCommits);
        // Clearing should delete the repository file at its store path and leave an empty log.
        Assert.False(File.Exists(TimelineStore.GetRepositoryPath(status.Document.RepositoryUuid)));
        Assert.Empty((await timeline.LogAsync(new TimelineLogRequest(true, 20), None))!.Entries);
    }
}
