/*
 * Marks a restored identity as added or modified; Add is the zero value and default.
 */
namespace Almetec.Core.Services.Timeline;

public enum TimelineIdentityRestoreKind
{
    Add,
    Modify,
}
