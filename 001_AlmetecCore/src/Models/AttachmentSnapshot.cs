using System.Collections.Generic;
using Almetec.Core.Models.Api;

namespace Almetec.Core.Models;

/// <summary>
/// Immutable snapshot of user-owned input attachments.
/// Transport surfaces may translate these fields into their protocol envelopes.
/// </summary>
public sealed class AttachmentSnapshot
{
    /// <summary>
    /// Init-only setters keep the references fixed, but the lists themselves stay mutable.
    /// </summary>
    public List<ImageAttachment> Images { get; init; } = [];
    public List<MentionedItem> MentionedItems { get; init; } = [];
    public List<string> AllowedFolders { get; init; } = [];

    public bool HasImages => Images.Count > 0;
    public bool HasMentionedItems => MentionedItems.Count > 0;
    public bool HasAllowedFolders => AllowedFolders.Count > 0;
    /// <summary>
    /// True only when all three lists are empty; a folder list alone still counts as content.
    /// </summary>
    public bool IsEmpty => !HasImages && !HasMentionedItems && !HasAllowedFolders;
}
