/*
 * Each test opens a fresh repository through Open, which records the repository id so Dispose can
 * delete its store files afterwards. Commit turns "identity=value" strings into new objects and,
 * unless told otherwise, into one container. It passes the expected head, tier and reused object
 * ids straight into the commit request. The tests check heads, logs, object reuse, forks,
 * checkpoint promotion, deletion, export and import, and the error codes of refused calls.
 * AssertFails checks the code on the TimelineNativeException.
 */
using System.Reflection;
using System.Text;
using Almetec.Core.Timeline;
using Xunit;

namespace Almetec.Tests.Timeline;

/// <summary>
/// Drives the native timeline store through TimelineStore the way the timeline services do: one
/// store file per repository under the local data folder, removed again after each test.
/// </summary>
public sealed class TimelineStoreTests : IDisposable
{
    /// <summary>
    /// Repository ids opened or imported by the test; Dispose deletes the store file of each.
    /// </summary>
    private readonly List<string> _repositories = new();
    private readonly string _temp = Directory.CreateTempSubdirectory("timeline-tests").FullName;

    public void Dispose()
    {
        // The main file and its -wal and -shm companions are removed. File.Delete does not throw
        // for a file that is absent from an existing folder.
        foreach (var uuid in _repositories)
        {
            foreach (var suffix in new[] { "", "-wal", "-shm" })
            {
                File.Delete(TimelineStore.GetRepositoryPath(uuid) + suffix);
            }
        }

        Directory.Delete(_temp, recursive: true);
    }

    [Fact]
    public void CommitsAdvanceMainAndAreReadBackNewestFirst()
    {
        var (store, repo, main) = Open();
        using var _ = store;
        // Opening again with an existing id and another name returns the same repository rather
        // than a new one.
        Assert.Equal(repo, store.OpenOrCreateRepository(repo, "Renamed").Uuid);
        // A new repository's main branch has no head until the first commit.
        Assert.Null(store.GetMainBranch(repo).HeadUuid);

        var first = Commit(store, main, null, new[] { "a=1", "b=1" });
        var firstB = store.GetObject(first.CommitUuid, "b")!;
        // The second commit brings a new a and reuses the first commit's b object, with no
        // container.
        var second = Commit(store, main, first.CommitUuid, new[] { "a=2" }, new[] { firstB.ObjectUuid }, container: false);

        Assert.False(second.Forked);
        Assert.Equal(second.CommitUuid, store.GetMainBranch(repo).HeadUuid);
        var log = store.Log(main, includeCheckpoints: false);
        // The log runs newest first, and ListCommits returns the same commits oldest first.
        Assert.Equal(new[] { second.CommitUuid, first.CommitUuid }, log.Select(c => c.Uuid));
        Assert.Equal(first.CommitUuid, log[0].PrevUuid);
        Assert.Null(log[1].PrevUuid);
        Assert.All(log, c => Assert.Equal(repo, c.RepositoryUuid));
        Assert.InRange(log[0].CreatedAt, DateTimeOffset.UtcNow.AddMinutes(-1), DateTimeOffset.UtcNow.AddMinutes(1));
        Assert.Equal(log.Select(c => c.Uuid).Reverse(), store.ListCommits(repo).Select(c => c.Uuid));

        var objects = store.GetObjectsForCommit(second.CommitUuid).ToDictionary(o => o.IdentityId);
        Assert.Equal("a=2", Encoding.UTF8.GetString(objects["a"].Payload));
        Assert.Equal(firstB.ObjectUuid, objects["b"].ObjectUuid);
        // A new a object gets a new object id, while the reused b keeps its id.
        Assert.NotEqual(store.GetObject(first.CommitUuid, "a")!.ObjectUuid, objects["a"].ObjectUuid);
        Assert.Null(store.GetObject(second.CommitUuid, "missing"));

        var container = store.GetContainer(first.CommitUuid)!;
        Assert.Equal((first.CommitUuid, "test/container", "a=1;b=1"), (container.CommitUuid, container.Format, Encoding.UTF8.GetString(container.Data)));
        Assert.Null(store.GetContainer(second.CommitUuid));

        var stats = store.GetRepositoryStats(repo);
        // Three objects are stored: a=1, b=1 and a=2, since b is reused. Only the first commit has
        // a container.
        Assert.Equal((2, 0, 3, 1), (stats.Commits, stats.Checkpoints, stats.Objects, stats.Containers));
        // Each object text is 3 bytes, giving 9 object bytes. The container "a=1;b=1" is 7 bytes,
        // for 16 in all.
        Assert.Equal((9UL, 7UL, 16UL), (stats.ObjectBytes, stats.ContainerBytes, stats.TotalBytes));
    }

    [Fact]
    public void StaleExpectedHeadForksAndBranchesStartWhereAsked()
    {
        var (store, repo, main) = Open();
        using var _ = store;
        var first = Commit(store, main, null, new[] { "a=1" });
        var second = Commit(store, main, first.CommitUuid, new[] { "a=2" });

        // The expected head is first while main's head is already second, so the commit goes onto
        // a new branch and main stays where it was.
        var fork = Commit(store, main, first.CommitUuid, new[] { "a=3" });

        Assert.True(fork.Forked);
        Assert.Equal(fork.NewBranchUuid, fork.BranchUuid);
        Assert.Equal(second.CommitUuid, store.GetMainBranch(repo).HeadUuid);
        var forkBranch = Assert.Single(store.ListBranches(repo), b => b.Uuid == fork.BranchUuid);
        Assert.Equal((fork.NewBranchName, fork.CommitUuid), (forkBranch.Name, forkBranch.HeadUuid));
        Assert.Equal(new[] { fork.CommitUuid, first.CommitUuid }, store.Log(fork.BranchUuid, false).Select(c => c.Uuid));

        var named = store.CreateBranch(repo, "study", second.CommitUuid);
        Assert.Equal(("study", second.CommitUuid), (named.Name, named.HeadUuid));
        Assert.Null(store.CreateBranch(repo, "empty", null).HeadUuid);
        // Four branches exist: main, the fork, study and empty.
        Assert.Equal(4, store.ListBranches(repo).Count);
    }

    [Fact]
    public void CheckpointsArePromotedOnlyAtTheHead()
    {
        var (store, repo, main) = Open();
        using var _ = store;
        var commit = Commit(store, main, null, new[] { "a=1" });
        var older = Commit(store, main, commit.CommitUuid, new[] { "a=2" }, tier: TimelineTier.Checkpoint);
        var head = Commit(store, main, older.CommitUuid, new[] { "a=3" }, tier: TimelineTier.Checkpoint);

        // Checkpoints are hidden from the log unless includeCheckpoints is true.
        Assert.Equal(new[] { commit.CommitUuid }, store.Log(main, false).Select(c => c.Uuid));
        Assert.Equal(3, store.Log(main, true).Count);
        // Only the checkpoint at the branch head can be promoted; an older one fails with
        // CheckpointNotHead.
        AssertFails(TimelineNativeErrorCode.CheckpointNotHead, () => store.PromoteCheckpoint(older.CommitUuid, "m", null, "t"));

        var promoted = store.PromoteCheckpoint(head.CommitUuid, "Summary", "Answer", "turn-1");

        Assert.Equal((TimelineTier.Commit, "Summary", "Answer", "turn-1"), (promoted.Tier, promoted.Message, promoted.Description, promoted.TurnId));
        Assert.Equal(new[] { head.CommitUuid, commit.CommitUuid }, store.Log(main, false).Select(c => c.Uuid));
        // After promotion, two commits remain plus the one older checkpoint.
        Assert.Equal((2, 1), (store.GetRepositoryStats(repo).Commits, store.GetRepositoryStats(repo).Checkpoints));
        AssertFails(TimelineNativeErrorCode.NotCheckpoint, () => store.PromoteCheckpoint(head.CommitUuid, "m", null, "t"));
    }

    [Fact]
    public void DeletingCommitsRewindsTheHeadAndDropsUnusedData()
    {
        var (store, repo, main) = Open();
        using var _ = store;
        var kept = Commit(store, main, null, new[] { "a=1", "b=1" });
        var keptB = store.GetObject(kept.CommitUuid, "b")!.ObjectUuid;
        // Both steps reuse kept's b object, so deleting them must not drop it.
        var step1 = Commit(store, main, kept.CommitUuid, new[] { "a=2" }, new[] { keptB }, TimelineTier.Checkpoint);
        var step2 = Commit(store, main, step1.CommitUuid, new[] { "a=3" }, new[] { keptB }, TimelineTier.Checkpoint);

        // Of the three ids only step1 and step2 exist; the random one matches nothing.
        var report = store.DeleteCommits(repo, new[] { step1.CommitUuid, step2.CommitUuid, Guid.NewGuid().ToString() });

        Assert.Equal(new TimelineDeleteCommitsReport(2, 2, 2, 1), report);
        Assert.Equal(kept.CommitUuid, store.GetMainBranch(repo).HeadUuid);
        Assert.Equal(new[] { kept.CommitUuid }, store.ListCommits(repo).Select(c => c.Uuid));
        Assert.Equal(2, store.GetObjectsForCommit(kept.CommitUuid).Count);
        var stats = store.GetRepositoryStats(repo);
        // kept's two objects, a=1 and b=1, hold 6 bytes, and its one container stays. The steps' a
        // objects and containers are gone.
        Assert.Equal((1, 0, 2, 1, 6UL), (stats.Commits, stats.Checkpoints, stats.Objects, stats.Containers, stats.ObjectBytes));
    }

    [Fact]
    public void ExportedBundleImportsUnderANewUuid()
    {
        var (store, repo, main) = Open();
        string head;
        // The store is disposed before the static export and import work on the repository file.
        using (store)
        {
            var first = Commit(store, main, null, new[] { "a=1" });
            head = Commit(store, main, first.CommitUuid, new[] { "a=2" }).CommitUuid;
        }

        var bundle = Path.Combine(_temp, "project.xtimeline");
        TimelineStore.ExportRepository(repo, bundle);
        var imported = Guid.NewGuid().ToString("D");
        // The imported id is recorded so Dispose deletes its file too.
        _repositories.Add(imported);
        TimelineStore.ImportBundle(bundle, imported);

        using (var copy = TimelineStore.OpenForRepository(imported))
        {
            var branch = copy.GetMainBranch(imported);
            // The imported copy keeps the original main branch id and head, but its commits carry
            // the new repository id. The old repository id is not found in the copy.
            Assert.Equal((main, head), (branch.Uuid, branch.HeadUuid));
            Assert.Equal(2, copy.Log(branch.Uuid, false).Count);
            Assert.All(copy.ListCommits(imported), c => Assert.Equal(imported, c.RepositoryUuid));
            Assert.Equal(2, copy.GetRepositoryStats(imported).Commits);
            AssertFails(TimelineNativeErrorCode.NotFound, () => copy.GetRepositoryStats(repo));
        }

        // Importing the bundle again under an id that already exists fails with InvalidArgument.
        AssertFails(TimelineNativeErrorCode.InvalidArgument, () => TimelineStore.ImportBundle(bundle, imported));
    }

    [Fact]
    public void InvalidCallsFailWithTheirErrorCodeAndLeaveTheStoreUnchanged()
    {
        // The non-public constructor wraps a raw handle value not obtained from OpenForRepository.
        // Any native call through it fails with InvalidHandle and a message mentioning the handle.
        var bogus = (TimelineStore)Activator.CreateInstance(
            typeof(TimelineStore), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { 0xDEADBEEFUL }, null)!;
        var error = AssertFails(TimelineNativeErrorCode.InvalidHandle, bogus.Checkpoint);
        Assert.Contains("handle", error.Message);

        var (store, repo, main) = Open();
        using var _ = store;
        var first = Commit(store, main, null, new[] { "a=1" });
        var firstA = store.GetObject(first.CommitUuid, "a")!.ObjectUuid;
        // Two new objects with identity x in one commit fail with DuplicateIdentity. So does a new
        // a together with the reused a object.
        AssertFails(TimelineNativeErrorCode.DuplicateIdentity, () => Commit(store, main, first.CommitUuid, new[] { "x=1", "x=2" }));
        AssertFails(TimelineNativeErrorCode.DuplicateIdentity, () => Commit(store, main, first.CommitUuid, new[] { "a=2" }, new[] { firstA }));
        // Reusing an object id that does not exist fails with NotFound.
        AssertFails(TimelineNativeErrorCode.NotFound, () => Commit(store, main, first.CommitUuid, new string[0], new[] { Guid.NewGuid().ToString() }));

        var other = store.OpenOrCreateRepository(null, "Other document").Uuid;
        var otherMain = store.GetMainBranch(other).Uuid;
        // The other repository's branch may neither reuse an object nor expect a head that belongs
        // to the first repository.
        AssertFails(TimelineNativeErrorCode.InvalidReusedObjectRepository, () => Commit(store, otherMain, null, new string[0], new[] { firstA }));
        AssertFails(TimelineNativeErrorCode.InvalidExpectedHeadRepository, () => Commit(store, otherMain, first.CommitUuid, new[] { "a=1" }));

        // None of the refused commits changed anything: main's head, the single commit and the one
        // object are as before.
        Assert.Equal(first.CommitUuid, store.GetMainBranch(repo).HeadUuid);
        Assert.Single(store.ListCommits(repo));
        Assert.Empty(store.ListCommits(other));
        Assert.Equal(1, store.GetRepositoryStats(repo).Objects);
    }

    /// <summary>
    /// The repository id is recorded before the store is opened, so Dispose cleans up even if a
    /// later step fails.
    /// </summary>
    private (TimelineStore Store, string Repo, string Main) Open()
    {
        var uuid = Guid.NewGuid().ToString("D");
        _repositories.Add(uuid);
        var store = TimelineStore.OpenForRepository(uuid);
        var repo = store.OpenOrCreateRepository(uuid, "Test document").Uuid;
        return (store, repo, store.GetMainBranch(repo).Uuid);
    }

    /// <summary>Objects are "identity=value" texts; the payload is the whole text.</summary>
    private static TimelineCommitOutcome Commit(
        TimelineStore store,
        string branch,
        string? expectedHead,
        string[] objects,
        string[]? reused = null,
        TimelineTier tier = TimelineTier.Commit,
        bool container = true) =>
        store.CreateCommit(new TimelineCommitRequest
        {
            BranchUuid = branch,
            ExpectedHead = expectedHead,
            Tier = tier,
            Message = tier == TimelineTier.Commit ? "commit" : null,
            NewObjects = objects.Select(o => new TimelineNewObject(o.Split('=')[0], "test/v1", Encoding.UTF8.GetBytes(o))).ToArray(),
            ReusedObjectUuids = reused ?? Array.Empty<string>(),
            Container = container ? new TimelineContainer("test/container", Encoding.UTF8.GetBytes(string.Join(";", objects))) : null,
        });

    /// <summary>
    /// Returns the exception so a caller can also check its message.
    /// </summary>
    private static TimelineNativeException AssertFails(TimelineNativeErrorCode code, Action action)
    {
        var error = Assert.Throws<TimelineNativeException>(action);
        Assert.Equal(code, error.ErrorCode);
        return error;
    }
}
