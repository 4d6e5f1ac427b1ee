/*
 * Classifies each diff entry as added, modified, deleted or unchanged.
 */
namespace Almetec.Core.Services.Timeline;

public enum TimelineDiffKind
{
    Added,
    Modified,
    Deleted,
    Unchanged,
}
