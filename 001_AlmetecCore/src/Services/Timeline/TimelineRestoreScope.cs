namespace Almetec.Core.Services.Timeline;

public enum TimelineRestoreScope
{
    /// <summary>
    /// Only per-object restore is defined so far.
    /// </summary>
    PerObject,
}
