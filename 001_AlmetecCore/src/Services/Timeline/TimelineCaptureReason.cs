/*
 * Lists why a timeline capture is taken, from step checkpoints to captures before a restore.
 */
namespace Almetec.Core.Services.Timeline;

public enum TimelineCaptureReason
{
    StepCheckpoint,
    TurnCommit,
    ManualChange,
    BeforeRestore,
}
