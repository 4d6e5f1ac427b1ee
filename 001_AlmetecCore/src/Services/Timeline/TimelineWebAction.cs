/*
 * Enumerates the timeline web actions, then adapter fidelity, attribute remap status, restore
 * object routes and Rhino restore geometry kinds. None of these enums carries a JSON converter, so
 * System.Text.Json with default options writes them as integers, and reordering members changes
 * those numbers.
 */
namespace Almetec.Core.Services.Timeline;

public enum TimelineWebAction
{
    Select,
    Compare,
    Restore,
    Refresh,
    ClearProject,
    ExportBundle,
    ImportBundle,
    DeleteLegacyStore,
    CreateBranch,
    Checkout,
    Commit,
}

public enum TimelineAdapterFidelity
{
    FullObjectReplay,
    Unavailable,
}

public enum TimelineAttributeRemapStatus
{
    Resolved,
    NoSemanticReference,
    MissingSemanticReference,
}

public enum TimelineRestoreObjectRoute
{
    AddObject,
    AddClippingPlaneSurface,
    SkipUnsupported,
}

public enum TimelineRestoreRhinoGeometryKind
{
    Standard,
    ClippingPlaneSurface,
    DetailView,
}
