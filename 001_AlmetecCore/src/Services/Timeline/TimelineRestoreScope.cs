/*
 * Sets whether a restore works per object or on the whole document; PerObject is the default.
 */
namespace Almetec.Core.Services.Timeline;

public enum TimelineRestoreScope
{
    PerObject,
    FullDocument,
}
