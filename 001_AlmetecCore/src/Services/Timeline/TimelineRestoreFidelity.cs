/*
 * Restore fidelity levels; Full is the zero value, so an unset value reads as Full.
 */
namespace Almetec.Core.Services.Timeline;

public enum TimelineRestoreFidelity
{
    Full,
    Partial,
    Unavailable,
}
