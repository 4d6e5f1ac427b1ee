/*
 * Result of checking a project clear; Allowed is zero, so an unset value reads as allowed.
 */
namespace Almetec.Core.Services.Timeline;

public enum TimelineProjectClearValidation
{
    Allowed,
    MissingTargetRepository,
    RepositoryMismatch,
}
