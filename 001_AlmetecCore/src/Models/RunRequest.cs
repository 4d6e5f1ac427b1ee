using Almetec.Core.Enums;

namespace Almetec.Core.Models;

/// <summary>Unified request for the agent loop.</summary>
public sealed class RunRequest
{
  /// <summary>The user's message text.</summary>
  public required string Prompt { get; init; }

  /// <summary>The conversation state containing history and platform context.</summary>
  public required ConversationState State { get; init; }

  /// <summary>Conversation mode.</summary>
  public ConversationMode Mode { get; init; }

  /// <summary>Model name to use for this request.</summary>
  public string? Model { get; init; }

  /// <summary>Captured view attachments (screenshot, camera info).</summary>
  public AttachmentSnapshot? Attachments { get; init; }

  /// <summary>Highlight command ID.</summary>
  public Guid? CommandId { get; init; }

  /// <summary>Highlight command name.</summary>
  public string? CommandName { get; init; }

  /// <summary>Current code to send as context.</summary>
  public string? CurrentCode { get; init; }

  /// <summary>Current editor using directives to send as context.</summary>
  public List<string>? CurrentUsings { get; init; }
}
