/*
 * Drives a screen that lists saved commands and can switch into a chat mode where an agent
 * generates code for one command, either a new one or a stored one being edited. The list is
 * filled from the command store once, at construction. Chat sessions live in the conversation
 * manager, whose active state carries the code pair, usings, code history and command name, and
 * SetCodePair keeps this view model's copy in step with that state. A session is entered through
 * OnCreate, EditCommand or OnResumeDraft and left through OnBack, which persists the session and
 * resets the screen. Whether _editingCommandId is empty decides whether a session is saved as a
 * draft or under a stored id, and generated code only applies while this view model owns the
 * running request.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using Almetec.Core.Enums;
using Almetec.Core.Models;
using Almetec.Core.Models.Events;
using Almetec.Core.Services;
using Almetec.Core.Services.Execution;

namespace Almetec.Core.ViewModels;

public class CommandViewModel : ViewModelBase
{
    private readonly ICodeExecutor _codeExecutor;
    private readonly CommandConversationManager _commandConversationManager;
    private readonly SavedCommandExecutor _savedCommandExecutor;

    private CommandSummary? _selectedCommand;
    private bool _isInChatMode;
    private string _activeCommandName = string.Empty;
    private string _commandNameInput = string.Empty;
    private bool _isCodePanelExpanded;
    /// <summary>
    /// Holds two forms of the current code: the interactive form, which is shown as CurrentCode and
    /// executed by RunCode, and the parameter form, which is sent to the agent and uploaded on
    /// save.
    /// </summary>
    private CodePair _codePair = CodePair.Empty;

    /// <summary>
    /// Guid.Empty means the session is for a new command that has not been saved. Any other value
    /// is the id of the stored command being edited. Compaction saving, OnBack and CompleteRename
    /// all branch on this.
    /// </summary>
    private Guid _editingCommandId;

    /// <summary>
    /// Maps the empty id to null, so requests for an unsaved command carry no command id.
    /// </summary>
    public Guid? EditingCommandId => _editingCommandId != Guid.Empty ? _editingCommandId : null;

    public ObservableCollection<CommandSummary> Commands { get; } = [];

    public CommandViewModel(
        ICodeExecutor codeExecutor,
        IAgenticService agenticService,
        ICommandStore commandStore,
        CommandConversationManager commandConversationManager,
        SavedCommandExecutor savedCommandExecutor,
        IAlmetecClient client,
        IAuthService authService) : base(agenticService, client, authService)
    {
        _codeExecutor = codeExecutor;
        _commandConversationManager = commandConversationManager;
        _savedCommandExecutor = savedCommandExecutor;
        CommandStore = commandStore;

        // These commands only re-evaluate their predicates when RaiseCanExecuteChanged is called.
        // For that reason, every setter or helper that changes state read here re-raises the
        // matching commands.
        Create = new RelayCommand(OnCreate, () => !string.IsNullOrWhiteSpace(CommandNameInput));
        Delete = new RelayCommand(OnDelete, () => SelectedCommand != null);
        Back = new RelayCommand(OnBack);
        Save = new RelayCommand(OnSave, () => !string.IsNullOrEmpty(CurrentCode));
        RunCode = new AsyncRelayCommand(OnRunCodeAsync, () => !string.IsNullOrEmpty(CurrentCode) && !IsProcessing);
        ToggleCodePanel = new RelayCommand(OnToggleCodePanel);
        // Evaluates to false when there is no active session or no code history, so navigation
        // stays disabled outside chat mode.
        PrevVersion = new RelayCommand(OnPrevVersion, () => _commandConversationManager.ActiveState?.CodeHistory?.CanGoPrev ?? false);
        NextVersion = new RelayCommand(OnNextVersion, () => _commandConversationManager.ActiveState?.CodeHistory?.CanGoNext ?? false);
        RunSelected = new AsyncRelayCommand(OnRunSelectedAsync, () => SelectedCommand != null && !IsProcessing);
        Edit = new RelayCommand(OnEditSelected, () => SelectedCommand != null);
        ToggleFavorite = new RelayCommand(OnToggleFavorite, () => SelectedCommand != null);
        ResumeDraft = new RelayCommand(OnResumeDraft, () => HasDraft);
        DiscardDraftCommand = new RelayCommand(OnDiscardDraft, () => HasDraft);

        // IsProcessing belongs to the base class. This handler re-evaluates RunCode and
        // RunSelected whenever it changes, because both are disabled while processing.
        PropertyChanged += OnPropertyChangedForRunCode;

        // The store is read only here. After this, saves, deletes and refreshes edit Commands in
        // place.
        foreach (var command in commandStore.LoadAll())
        {
            Commands.Add(command);
        }
    }

    public CommandSummary? SelectedCommand
    {
        get => _selectedCommand;
        set
        {
            // An unchanged value returns early, so the four selection-dependent commands are
            // re-raised only on a real change.
            if (!SetProperty(ref _selectedCommand, value)) return;
            ((IRaisableCommand)Delete).RaiseCanExecuteChanged();
            ((IRaisableCommand)RunSelected).RaiseCanExecuteChanged();
            ((IRaisableCommand)Edit).RaiseCanExecuteChanged();
            ((IRaisableCommand)ToggleFavorite).RaiseCanExecuteChanged();
        }
    }

    public string CommandNameInput
    {
        get => _commandNameInput;
        set
        {
            if (SetProperty(ref _commandNameInput, value))
                ((IRaisableCommand)Create).RaiseCanExecuteChanged();
        }
    }

    public ICommand Create { get; }
    public ICommand Delete { get; }
    public ICommand RunSelected { get; }
    public ICommand Edit { get; }
    public ICommand ToggleFavorite { get; }
    public ICommand ResumeDraft { get; }
    public ICommand DiscardDraftCommand { get; }

    /// <summary>
    /// A draft is offered only outside chat mode. The IsInChatMode setter re-raises this, so the
    /// resume and discard buttons hide while a session is open.
    /// </summary>
    public bool HasDraft => !IsInChatMode && _commandConversationManager.HasDraft;
    public string? DraftCommandName => _commandConversationManager.DraftCommandName;

    public bool IsInChatMode
    {
        get => _isInChatMode;
        private set
        {
            if (!SetProperty(ref _isInChatMode, value)) return;
            RaiseDraftProperties();
        }
    }

    public string ActiveCommandName
    {
        get => _activeCommandName;
        private set => SetProperty(ref _activeCommandName, value);
    }

    public string CurrentCode => _codePair.InteractiveCode;

    public bool IsCodePanelExpanded
    {
        get => _isCodePanelExpanded;
        set => SetProperty(ref _isCodePanelExpanded, value);
    }

    public ICommandStore CommandStore { get; }
    public ICommand Back { get; }
    public ICommand Save { get; }
    public ICommand RunCode { get; }
    public ICommand ToggleCodePanel { get; }
    public ICommand PrevVersion { get; }
    public ICommand NextVersion { get; }

    public bool CanGoPrev => _commandConversationManager.ActiveState?.CodeHistory?.CanGoPrev ?? false;
    public bool CanGoNext => _commandConversationManager.ActiveState?.CodeHistory?.CanGoNext ?? false;
    public string VersionInfo => _commandConversationManager.ActiveState?.CodeHistory?.VersionInfo ?? "";

    /// <summary>
    /// Throws when no session is active, so it is used only on paths that run after a session was
    /// created, loaded or resumed. TryGetActiveState gives the base class a form that can return
    /// null.
    /// </summary>
    private CommandConversationState ActiveState => _commandConversationManager.ActiveState
        ?? throw new InvalidOperationException("No active command session");

    protected override ConversationState GetActiveState() => ActiveState;
    protected override ConversationState? TryGetActiveState() => _commandConversationManager.ActiveState;

    public event Action? SaveRequested;
    public event Action? RenameRequested;
    public event Action<string>? OpenCodeWindowRequested;
    public event Action<CommandSummary>? CommandSaved;
    public event Action<CommandSummary>? CommandDeleted;
    public event Action<CommandSummary, string>? CommandRenamed;

    public void RequestRename() => RenameRequested?.Invoke();
    public void RequestOpenCodeWindow() => OpenCodeWindowRequested?.Invoke(CurrentCode);

    /// <summary>
    /// Runs after the SaveRequested handler has finished. It first sets the editing id to the
    /// session id, which turns the session into a stored command. Because of that, the closing
    /// OnBack saves the messages under that id instead of as a draft. The summary replaces an
    /// existing entry with the same id or is appended.
    /// </summary>
    public void CompleteSave()
    {
        var state = ActiveState;
        _editingCommandId = state.Id;
        state.CommandName = ActiveCommandName;
        var summary = state.ToSummary();
        var existingIndex = FindCommandIndex(summary.Id);
        if (existingIndex >= 0) Commands[existingIndex] = summary;
        else Commands.Add(summary);
        CommandSaved?.Invoke(summary);

        // The code, a copy of the usings and the id are taken before OnBack resets the code pair
        // and session, and the background upload uses these copies. The upload task is discarded,
        // so its outcome is not observed here.
        var code = _codePair.ParamCode;
        var usings = new List<string>(state.CurrentUsings);
        var conversationId = state.Id.ToString();
        _ = Task.Run(() => Client.CreateCommandAsync(summary.Id.ToString(), summary.Name, code, usings, conversationId));
        OnBack();
    }

    /// <summary>
    /// The displayed name always changes. For an unsaved command nothing is persisted here, and the
    /// name reaches the session later at save or draft time. For a stored command, the old name is
    /// passed to RefreshCommandSummary so that CommandRenamed fires.
    /// </summary>
    public void CompleteRename(string newName)
    {
        var oldName = ActiveCommandName;
        ActiveCommandName = newName;
        if (_editingCommandId != Guid.Empty)
        {
            ActiveState.CommandName = newName;
            CommandStore.Rename(_editingCommandId, newName);
            RefreshCommandSummary(_editingCommandId, oldName);
        }
    }

    protected override async Task OnSendAsync()
    {
        // The guards run in a fixed order: blank input, then authentication. The input is cleared
        // only after both pass. It is then offered as an answer to a pending ask-user question, or
        // sent as guidance if a turn is already running. Only if neither applies does it start a
        // new request.
        if (string.IsNullOrWhiteSpace(InputText)) return;
        if (!await EnsureAuthenticatedOrPromptAsync()) return;
        var input = InputText;
        InputText = string.Empty;
        if (TrySubmitAskUserFreeText(input)) return;
        if (AgenticService.HasActiveTurn)
        {
            await TrySendGuidanceAsync(input);
            return;
        }

        // Only the first prompt of a session is recorded as its source prompt. Later prompts leave
        // it unchanged.
        if (string.IsNullOrEmpty(ActiveState.SourcePrompt))
            ActiveState.SourcePrompt = input;

        OnMessageAdded(MessageRole.User, input);

        // The agent receives the parameter code and usings of the version currently shown, so a
        // request after PrevVersion works from that older version.
        await RunRequestAsync(
            prompt: input,
            mode: ConversationMode.Command,
            commandId: EditingCommandId,
            commandName: ActiveCommandName,
            currentCode: _codePair.ParamCode,
            currentUsings: ActiveState.CurrentUsings);
    }

    protected override void OnAgenticContextCompacted(object? sender, ConversationCompactedEventArgs e)
    {
        base.OnAgenticContextCompacted(sender, e);
        // Only the view model that started the request saves, so a compaction event on the shared
        // agentic service does not write into this session for another screen's request.
        if (!_isRequestOwner)
            return;
        SaveCommandCompactionState();
    }

    /// <summary>
    /// Uses the same split as OnBack. A stored command's messages are saved under its id, and a new
    /// command with at least one message is saved as a draft snapshot. Nothing is saved when there
    /// is no session, the session id is empty, or a new command has no messages.
    /// </summary>
    private void SaveCommandCompactionState()
    {
        if (_commandConversationManager.ActiveState is not { Id: var id } || id == Guid.Empty)
            return;

        if (_editingCommandId != Guid.Empty)
        {
            _commandConversationManager.Save(_editingCommandId, DisplayMessages.ToList());
        }
        else if (DisplayMessages.Count > 0)
        {
            ActiveState.CommandName = ActiveCommandName;
            _commandConversationManager.SaveDraftSnapshot(DisplayMessages.ToList());
        }
    }

    /// <summary>
    /// Ignored unless this view model owns the request. The usings are replaced with a copy, and a
    /// history version is added only when the event asks for it, so untracked code updates the
    /// display without a new version.
    /// </summary>
    protected override void OnAgenticCodeGenerated(object? sender, CodeGeneratedEventArgs e)
    {
        if (!_isRequestOwner)
            return;
        SetCodePair(e.Code);
        ActiveState.CurrentUsings = new List<string>(e.Usings);
        if (e.TrackInHistory)
            ActiveState.CodeHistory?.AddVersion(e.Code, e.Usings);
        RaiseVersionProperties();
    }

    /// <summary>
    /// Sends an empty prompt for the same command context. When no session is active it returns a
    /// completed task without sending anything. An empty displayed name falls back to the name
    /// stored in the session.
    /// </summary>
    protected override Task RunBackgroundNotificationWakeRequestAsync()
    {
        var state = _commandConversationManager.ActiveState;
        if (state == null)
            return Task.CompletedTask;

        var commandName = string.IsNullOrEmpty(ActiveCommandName)
            ? state.CommandName
            : ActiveCommandName;

        return RunRequestAsync(
            prompt: string.Empty,
            mode: ConversationMode.Command,
            commandId: EditingCommandId,
            commandName: commandName,
            currentCode: _codePair.ParamCode,
            currentUsings: state.CurrentUsings);
    }

    /// <summary>
    /// The active stream is cancelled first, so partial output is saved into the session being left
    /// before CreateNew replaces it. The name is trimmed, so an input of "  Export  " creates
    /// "Export".
    /// </summary>
    private void OnCreate()
    {
        CancelActiveStreamAndSavePartial();
        SetCodePair(CodePair.Empty);
        IsCodePanelExpanded = false;
        var name = CommandNameInput.Trim();
        _commandConversationManager.CreateNew(name);
        // Marks the new session as unsaved, so leaving it keeps a draft.
        _editingCommandId = Guid.Empty;
        ActiveCommandName = name;
        CommandNameInput = string.Empty;
        IsInChatMode = true;
        StatusText = $"Creating: {name}";
        RaiseVersionProperties();
    }

    /// <summary>
    /// Removes the command from the store and the list, notifies listeners, and deletes it remotely
    /// in the background. Clearing the selection last re-raises the selection-dependent commands.
    /// </summary>
    private void OnDelete()
    {
        if (SelectedCommand == null) return;
        var cmd = SelectedCommand;
        CommandStore.Delete(cmd.Id);
        var idx = FindCommandIndex(cmd.Id);
        if (idx >= 0) Commands.RemoveAt(idx);
        CommandDeleted?.Invoke(cmd);
        // The lambda uses the captured cmd, because SelectedCommand is set to null right after
        // this line.
        _ = Task.Run(() => Client.DeleteCommandAsync(cmd.Id.ToString()));
        SelectedCommand = null;
        StatusText = $"Deleted: {cmd.Name}";
    }

    private void OnSave() => SaveRequested?.Invoke();

    /// <summary>
    /// Runs the interactive form with a 300000 ms timeout, which is five minutes. The status shows
    /// stdout or the error text, falling back to "Success" or "Error" when these are null. The
    /// finally block clears IsProcessing even if execution throws, which re-enables both run
    /// commands.
    /// </summary>
    private async Task OnRunCodeAsync()
    {
        if (string.IsNullOrEmpty(CurrentCode)) return;
        IsProcessing = true;
        StatusText = "Running code...";
        try
        {
            var request = new CodeExecutionRequest
            {
                Code = _codePair.InteractiveCode,
                Usings = ActiveState.CurrentUsings,
                TimeoutMs = 300000
            };
            var result = await _codeExecutor.ExecuteAsync(request);
            StatusText = result.Success ? result.Stdout ?? "Success" : result.Error ?? "Error";
        }
        finally { IsProcessing = false; }
    }

    private void OnToggleCodePanel() => IsCodePanelExpanded = !IsCodePanelExpanded;

    private void OnPropertyChangedForRunCode(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(IsProcessing)) return;
        RaiseRunCommandsCanExecuteChanged();
    }

    private void RaiseRunCommandsCanExecuteChanged()
    {
        ((IRaisableCommand)RunCode).RaiseCanExecuteChanged();
        ((IRaisableCommand)RunSelected).RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The editing id is set before the session is loaded and before SetCodePair, so the loaded
    /// pair is written into the new active state. Stored messages are replayed only when there are
    /// any.
    /// </summary>
    public void EditCommand(CommandSummary command)
    {
        CancelActiveStreamAndSavePartial();
        _editingCommandId = command.Id;
        var state = _commandConversationManager.Load(command);
        SetCodePair(state.CodePair);
        ActiveCommandName = command.Name;
        IsInChatMode = true;
        RaiseVersionProperties();

        if (state.DisplayMessages.Count > 0)
            LoadDisplayMessages(state.DisplayMessages.ToList());
    }

    /// <summary>
    /// GoPrev returns null when there is no earlier version, and then nothing changes. The usings
    /// are copied so later edits to the session's list leave the history entry untouched.
    /// </summary>
    private void OnPrevVersion()
    {
        var version = ActiveState.CodeHistory?.GoPrev();
        if (version == null) return;
        SetCodePair(version.Code);
        ActiveState.CurrentUsings = new List<string>(version.Usings);
        RaiseVersionProperties();
    }

    private void OnNextVersion()
    {
        var version = ActiveState.CodeHistory?.GoNext();
        if (version == null) return;
        SetCodePair(version.Code);
        ActiveState.CurrentUsings = new List<string>(version.Usings);
        RaiseVersionProperties();
    }

    /// <summary>
    /// Runs a stored command by id through the saved-command executor. It needs a selection but not
    /// a chat session.
    /// </summary>
    private async Task OnRunSelectedAsync()
    {
        if (SelectedCommand == null) return;
        var cmd = SelectedCommand;
        IsProcessing = true;
        StatusText = $"Running: {cmd.Name}...";
        try
        {
            var result = await _savedCommandExecutor.ExecuteByIdAsync(cmd.Id);
            StatusText = result.Success ? $"'{cmd.Name}' completed" : $"'{cmd.Name}' failed: {result.Error}";
        }
        finally { IsProcessing = false; }
    }

    private void OnEditSelected()
    {
        if (SelectedCommand != null) EditCommand(SelectedCommand);
    }

    private void OnToggleFavorite()
    {
        if (SelectedCommand == null) return;
        CommandStore.ToggleFavorite(SelectedCommand.Id);
        RefreshCommandSummary(SelectedCommand.Id);
    }

    /// <summary>
    /// Reloads one summary from the store and replaces its list entry. It does nothing if the store
    /// or the list lacks the id. The selection is replaced as well, so it points at the new object.
    /// CommandRenamed fires only when an old name is given, which happens on the rename path.
    /// </summary>
    private void RefreshCommandSummary(Guid id, string? oldName = null)
    {
        var updated = CommandStore.Load(id);
        if (updated == null) return;

        var index = FindCommandIndex(id);
        if (index < 0) return;

        Commands[index] = updated;

        if (SelectedCommand?.Id == id)
            SelectedCommand = updated;

        if (oldName != null)
            CommandRenamed?.Invoke(updated, oldName);
    }

    /// <summary>
    /// Linear search over Commands. Returns -1 when the id is absent.
    /// </summary>
    private int FindCommandIndex(Guid id)
    {
        for (int i = 0; i < Commands.Count; i++)
            if (Commands[i].Id == id) return i;
        return -1;
    }

    /// <summary>
    /// Stored commands have their messages saved by SaveCommandState. A new command with an active
    /// session and at least one message is kept as a draft. Every other case, including a new
    /// command with no messages, clears the active session instead.
    /// </summary>
    private void OnBack()
    {
        CancelActiveStreamAndSavePartial();
        SaveCommandState();
        if (_commandConversationManager.ActiveState != null && _editingCommandId == Guid.Empty && DisplayMessages.Count > 0)
        {
            ActiveState.CommandName = ActiveCommandName;
            _commandConversationManager.SaveDraft(DisplayMessages.ToList());
        }
        else
        {
            _commandConversationManager.ClearActive();
        }

        ResetChatState();
    }

    /// <summary>
    /// Handles only stored commands. OnBack takes care of drafts for new ones.
    /// </summary>
    private void SaveCommandState()
    {
        if (_commandConversationManager.ActiveState is not { Id: var id } || id == Guid.Empty)
            return;

        if (_editingCommandId != Guid.Empty)
        {
            _commandConversationManager.Save(_editingCommandId, DisplayMessages.ToList());
        }
    }

    /// <summary>
    /// Setting IsInChatMode to false raises the draft properties, so a draft just saved by OnBack
    /// is offered at once.
    /// </summary>
    private void ResetChatState()
    {
        _editingCommandId = Guid.Empty;
        SetCodePair(CodePair.Empty);
        IsInChatMode = false;
        ActiveCommandName = string.Empty;
        InputText = string.Empty;
        IsCodePanelExpanded = false;
        StatusText = "Ready";
        OnChatCleared();
        RaiseVersionProperties();
    }

    /// <summary>
    /// ResumeDraft returns null when there is no draft. A resumed draft is always a new command, so
    /// the editing id is reset.
    /// </summary>
    private void OnResumeDraft()
    {
        var state = _commandConversationManager.ResumeDraft();
        if (state == null)
            return;
        _editingCommandId = Guid.Empty;
        ActiveCommandName = state.CommandName;
        SetCodePair(state.CodePair);
        LoadDisplayMessages(state.DisplayMessages.ToList());
        IsInChatMode = true;
        StatusText = $"Creating: {ActiveCommandName}";
        RaiseVersionProperties();
    }

    private void OnDiscardDraft()
    {
        // Discarding is refused while a session is open.
        if (IsInChatMode) return;
        _commandConversationManager.DiscardDraft();
        RaiseDraftProperties();
    }

    private void RaiseDraftProperties()
    {
        OnPropertyChanged(nameof(HasDraft));
        OnPropertyChanged(nameof(DraftCommandName));
        ((IRaisableCommand)ResumeDraft).RaiseCanExecuteChanged();
        ((IRaisableCommand)DiscardDraftCommand).RaiseCanExecuteChanged();
    }

    private void RaiseVersionProperties()
    {
        OnPropertyChanged(nameof(CanGoPrev));
        OnPropertyChanged(nameof(CanGoNext));
        OnPropertyChanged(nameof(VersionInfo));
        ((IRaisableCommand)PrevVersion).RaiseCanExecuteChanged();
        ((IRaisableCommand)NextVersion).RaiseCanExecuteChanged();
    }

    /// <summary>
    /// The view model's copy always changes. The active session's copy changes only when a session
    /// exists, and CurrentCode and the code-dependent commands are re-raised either way.
    /// </summary>
    private void SetCodePair(CodePair pair)
    {
        _codePair = pair;
        OnPropertyChanged(nameof(CurrentCode));
        RaiseCodeDependentCanExecute();
        if (_commandConversationManager.ActiveState != null)
            _commandConversationManager.ActiveState.CodePair = pair;
    }

    private void RaiseCodeDependentCanExecute()
    {
        ((IRaisableCommand)Save).RaiseCanExecuteChanged();
        ((IRaisableCommand)RunCode).RaiseCanExecuteChanged();
    }

    public override void Dispose()
    {
        // Unsubscribes the handler added in the constructor before the base class disposes.
        PropertyChanged -= OnPropertyChangedForRunCode;
        base.Dispose();
    }
}
