/*
 * Keeps the one conversation state being edited, plus at most one parked draft, and persists
 * states through an ICommandStore. A state comes from CreateNew or Load, and Save writes it under
 * a command id. SaveDraft parks the state so that ResumeDraft can restore it later. The draft
 * lives only in memory and is never written to the store here.
 */
using System;
using System.Collections.Generic;
using Almetec.Core.Models;

namespace Almetec.Core.Services;

public class CommandConversationManager
{
    private readonly ICommandStore _store;
    private CommandConversationState? _draft;

    public CommandConversationState? ActiveState { get; private set; }

    public bool HasDraft => _draft != null;

    public string DraftCommandName => _draft?.CommandName ?? string.Empty;

    public CommandConversationManager(ICommandStore store)
    {
        _store = store;
    }

    public CommandConversationState CreateNew(string commandName)
    {
        ActiveState = CommandConversationState.CreateNew(commandName);
        return ActiveState;
    }

    public CommandConversationState Load(CommandSummary command)
    {
        string? data = _store.LoadState(command.Id);
        if (data != null)
        {
            // The deserialized name is overwritten with the summary's Name, so the loaded state
            // carries the name the caller passed in.
            ActiveState = CommandConversationState.Deserialize(data);
            ActiveState.CommandName = command.Name;
            return ActiveState;
        }

        ActiveState = CommandConversationState.CreateNew(command.Name);
        return ActiveState;
    }

    public void Save(Guid commandId, List<DisplayMessage> displayMessages)
    {
        // Nothing is written when there is no active state or its Id is Guid.Empty. The file is
        // keyed by commandId, not by the state's Id.
        if (ActiveState == null || ActiveState.Id == Guid.Empty)
            return;

        ActiveState.SetDisplayMessages(displayMessages);
        _store.Save(commandId, ActiveState.Serialize());
    }

    /// <summary>
    /// Save current conversation as draft and clear active state.
    /// </summary>
    public void SaveDraft(List<DisplayMessage> displayMessages)
    {
        if (ActiveState == null)
            return;

        SaveDraftSnapshot(displayMessages);
        ActiveState = null;
    }

    /// <summary>
    /// Store the current conversation as a draft without clearing active state.
    /// </summary>
    public void SaveDraftSnapshot(List<DisplayMessage> displayMessages)
    {
        if (ActiveState == null)
            return;

        ActiveState.SetDisplayMessages(displayMessages);
        // The draft is the same object as ActiveState, so edits to the active state made before it
        // is cleared also show in the draft.
        _draft = ActiveState;
    }

    public CommandConversationState? ResumeDraft()
    {
        if (_draft == null)
            return null;

        ActiveState = _draft;
        _draft = null;
        return ActiveState;
    }

    public void DiscardDraft()
    {
        _draft = null;
    }

    public void ClearActive()
    {
        ActiveState = null;
    }
}
