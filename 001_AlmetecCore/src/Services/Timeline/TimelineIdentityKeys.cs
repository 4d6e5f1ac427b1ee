/*
 * Defines the string keys under which timeline object and parent identities, the repository,
 * branch and head uuids, and the managed lists are stored, plus a test for the two per-object
 * keys.
 */
using System.Text.Json;

namespace Almetec.Core.Services.Timeline;

/// <summary>
/// object key が Timeline object uuid、parent key が parent uuid を表します。
/// </summary>
public static class TimelineIdentityKeys
{
    public const string ObjectIdentityId = "almetec_timeline_id";
    public const string ParentIdentityId = "almetec_timeline_parent_id";
    public const string DocumentSection = "AlmetecTimeline";
    public const string RepositoryUuid = "almetec_timeline_repository_uuid";
    public const string BranchUuid = "almetec_timeline_branch_uuid";
    public const string HeadUuid = "almetec_timeline_head_uuid";
    public const string ManagedNamedViews = "almetec_timeline_named_views";
    public const string ManagedLayers = "almetec_timeline_layers";
    public const string ManagedInstanceDefinitions = "almetec_timeline_instance_definitions";
    public const string ManagedLayouts = "almetec_timeline_layouts";

    /// <summary>
    /// Only the object and parent identity keys match; the document-level keys return false, and
    /// the comparison is ordinal, so case matters.
    /// </summary>
    public static bool IsTimelineAttributeUserString(string key)
        => string.Equals(key, ObjectIdentityId, StringComparison.Ordinal)
            || string.Equals(key, ParentIdentityId, StringComparison.Ordinal);
}
