/*
 * Immutable record holding a single commit UUID string for a restore.
 */
namespace Almetec.Core.Services.Timeline;

public sealed record TimelineRestoreContext(string CommitUuid);
