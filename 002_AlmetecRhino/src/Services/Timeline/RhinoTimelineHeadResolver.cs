/*
 * Connects a Rhino document to its Timeline repository and decides which branch and head commit a
 * capture should build on. OpenStoreForDocument resolves the repository UUID stored in the
 * document, creating and saving one if needed, and opens the matching store. ResolveTimelineHead
 * checks the requested branch and head, then the values saved in the document's strings, against
 * the store's actual branches and commits. It falls back to the main branch and its head when a
 * value does not exist. Saved values that turn out to be stale are deleted from the document, but
 * explicitly requested values never trigger a delete.
 */
using System;
using System.Linq;
using Rhino;
using Almetec.Core.Enums;
using Almetec.Core.Services.Timeline;
using Almetec.Core.Timeline;

namespace Almetec.Rhino.Services.Timeline;

internal static class RhinoTimelineHeadResolver
{
    public static RhinoTimelineDocumentStore OpenStoreForDocument(RhinoDoc doc)
    {
        var documentName = RhinoTimelineHelpers.GetDocumentName(doc);
        // The callback saves a newly created UUID into the document, so later calls resolve the
        // same repository.
        var repositoryUuid = TimelineRepositoryIdentityResolver.ResolveOrCreateRepositoryUuid(
            RhinoTimelineIdentityManager.GetDocumentRepositoryUuid(doc),
            uuid => RhinoTimelineIdentityManager.SetDocumentRepositoryUuid(doc, uuid));
        var store = TimelineStore.OpenForRepository(repositoryUuid);
        try
        {
            var repository = store.OpenOrCreateRepository(repositoryUuid, documentName);
            return new RhinoTimelineDocumentStore(
                store,
                new TimelineDocumentIdentity(Platform.Rhino, repository.Uuid, documentName));
        }
        catch
        {
            // On failure the store is disposed here; on success ownership passes to the returned
            // RhinoTimelineDocumentStore.
            store.Dispose();
            throw;
        }
    }

    public static RhinoResolvedTimelineHead ResolveTimelineHead(
        RhinoDoc doc,
        TimelineCaptureRequest request,
        TimelineStore store,
        string repositoryUuid,
        TimelineBranch mainBranch)
    {
        // Commit UUIDs are compared by exact ordinal match.
        var commitUuids = store.ListCommits(repositoryUuid).Select(commit => commit.Uuid).ToHashSet(StringComparer.Ordinal);
        var branches = store.ListBranches(repositoryUuid);
        var storedBranchUuid = RhinoTimelineIdentityManager.GetDocumentBranchUuid(doc);
        var storedHead = RhinoTimelineIdentityManager.GetDocumentHeadUuid(doc);
        var requestedBranchUuid = RhinoTimelineHelpers.NormalizeOptional(request.BranchUuid);
        // The branch comes from the request first, then the document's saved value, then main.
        var branchUuid = requestedBranchUuid ?? storedBranchUuid ?? mainBranch.Uuid;
        if (!TimelineBranchSelection.BranchExists(branchUuid, branches))
        {
            // Saved strings are cleared only when the missing branch came from the document, not
            // from the request.
            if (requestedBranchUuid is null)
            {
                ClearStoredBranchAndHead(doc);
            }

            branchUuid = mainBranch.Uuid;
            // The saved head belonged to the missing branch, so it is dropped and the head is
            // taken from main instead.
            storedHead = null;
        }

        var requestedHead = RhinoTimelineHelpers.NormalizeOptional(request.ExpectedHeadUuid);
        // Example: no requested head and no saved head on branch B gives B's HeadUuid.
        var expectedHead = requestedHead ?? storedHead ?? TimelineBranchSelection.FindBranch(branches, branchUuid).HeadUuid;
        if (expectedHead is not null && !commitUuids.Contains(expectedHead))
        {
            if (requestedHead is null)
            {
                doc.Strings.Delete("AlmetecTimeline", "almetec_timeline_head_uuid");
            }

            // If a requested or saved head is unknown, the code retries with the branch's own
            // head; if that head is also unknown, the result is null.
            expectedHead = TimelineBranchSelection.FindBranch(branches, branchUuid).HeadUuid;
            if (expectedHead is not null && !commitUuids.Contains(expectedHead))
            {
                expectedHead = null;
            }
        }

        return new RhinoResolvedTimelineHead(branchUuid, expectedHead);
    }

    private static void ClearStoredBranchAndHead(RhinoDoc doc)
    {
        doc.Strings.Delete("AlmetecTimeline", "almetec_timeline_branch_uuid");
        doc.Strings.Delete("AlmetecTimeline", "almetec_timeline_head_uuid");
    }

    public sealed record RhinoResolvedTimelineHead(string BranchUuid, string? ExpectedHeadUuid)
    {
    }
}
