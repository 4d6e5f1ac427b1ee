/*
 * Runs the agent chat panel on top of ViewModelBase. Sent text goes to a pending ask-user answer
 * first, then as guidance to a running turn, and otherwise becomes a new user message and an
 * agentic request. Display messages are saved through ConversationManager after turns, after owned
 * compactions, and before switching or creating conversations. Manager events reload the display,
 * and an empty conversation shows starter prompts. Compaction sends the active state to the client
 * and applies the result only if the same conversation is still active and idle. Send is disabled
 * while compaction runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Almetec.Core.Constants;
using Almetec.Core.Enums;
using Almetec.Core.Models;
using Almetec.Core.Models.Api;
using Almetec.Core.Models.Events;
using Almetec.Core.Services;
using Almetec.Core.Services.Execution;

namespace Almetec.Core.ViewModels;

public class AgentViewModel : ViewModelBase
{
    private readonly ConversationManager _conversationManager;
    private readonly IDocumentContextProvider _contextProvider;
    private readonly Platform _platform;
    private readonly PlatformVersion _platformVersion;

    /// <summary>
    /// The compaction guard reads this field directly; writes go through IsCompacting so the Send
    /// command is refreshed.
    /// </summary>
    private bool _isCompacting;

    public Guid CurrentConversationId => _conversationManager.ActiveId;

    public bool IsCompacting
    {
        get => _isCompacting;
        private set
        {
            // If SetProperty reports no change, the base flag and Send's can-execute state are
            // left as they are.
            if (!SetProperty(ref _isCompacting, value))
                return;

            // Passes the flag to the base class and re-evaluates Send, so the IsCompacting check
            // in CanSend shows in the UI.
            SetCompactionInProgress(value);
            ((IRaisableCommand)Send).RaiseCanExecuteChanged();
        }
    }

    public IEnumerable<ConversationState.Summary> ConversationList => _conversationManager.GetList();

    /// <summary>
    /// The event handlers only react to later changes, so the already active conversation's
    /// messages are loaded here.
    /// </summary>
    public AgentViewModel(IAgenticService agenticService, AttachmentsViewModel attachments, ConversationManager conversationManager, IAlmetecClient client,
        IAuthService authService, IDocumentContextProvider contextProvider, Platform platform, PlatformVersion platformVersion) : base(agenticService, client, authService, attachments)
    {
        _conversationManager = conversationManager;
        _contextProvider = contextProvider;
        _platform = platform;
        _platformVersion = platformVersion;

        _conversationManager.ActiveConversationChanged += OnActiveConversationChanged;
        _conversationManager.ConversationListChanged += OnConversationListChanged;
        LoadDisplayMessages(_conversationManager.ActiveState.DisplayMessages.ToList());
    }

    protected override ConversationState GetActiveState() => _conversationManager.ActiveState;

    protected override bool CanSend() => !IsCompacting && base.CanSend();

    protected override async Task OnSendAsync()
    {
        if (IsCompacting)
            return;

        if (string.IsNullOrWhiteSpace(InputText))
            return;

        if (!await EnsureAuthenticatedOrPromptAsync())
            return;

        // The text is captured and the box cleared before routing, so the input empties on the
        // ask-user and guidance paths too.
        var text = InputText;
        InputText = string.Empty;

        if (TrySubmitAskUserFreeText(text))
            return;

        if (AgenticService.HasActiveTurn)
        {
            await TrySendGuidanceAsync(text);
            return;
        }

        // Only a brand-new request adds a user message to the display; answers and guidance return
        // before this.
        OnMessageAdded(MessageRole.User, text);

        await RunRequestAsync(text, ConversationMode.Agentic);
    }

    protected override void OnAgenticContextCompacted(object sender, ConversationCompactedEventArgs e)
    {
        base.OnAgenticContextCompacted(sender, e);

        // Saves only when this instance owns the request, whereas turn completion below always
        // saves.
        if (_isRequestOwner)
            _conversationManager.SaveCurrent(DisplayMessages.ToList());
    }

    protected override void OnAgenticTurnCompleted(object sender, TurnCompletedEventArgs e)
    {
        base.OnAgenticTurnCompleted(sender, e);
        _conversationManager.SaveCurrent(DisplayMessages.ToList());
    }

    public void OnConversationSelected(Guid id)
    {
        // Re-selecting the active conversation is a no-op, so a running stream is not cancelled
        // for nothing.
        if (id == _conversationManager.ActiveId)
            return;

        // Cancel, save, then switch: the save must target the conversation being left, including
        // any partial stream output.
        CancelActiveStreamAndSavePartial();
        _conversationManager.SaveCurrent(DisplayMessages.ToList());
        _conversationManager.SwitchTo(id);
    }

    public Guid CreateNewConversation()
    {
        CancelActiveStreamAndSavePartial();
        _conversationManager.SaveCurrent(DisplayMessages.ToList());
        return _conversationManager.CreateNew();
    }

    public async Task CompactCurrentConversation()
    {
        // Compaction is skipped silently while another compaction, a request or an agentic turn is
        // in progress.
        if (_isCompacting || IsProcessing || AgenticService.HasActiveTurn)
            return;

        if (!await EnsureAuthenticatedOrPromptAsync())
            return;

        IsCompacting = true;

        try
        {
            // The state and its id are captured before any await, so a result that arrives after a
            // conversation switch can be detected.
            var capturedState = GetActiveState();
            var capturedConversationId = capturedState.Id;

            var turnContext = await BuildCompactTurnContextAsync(CancellationToken.None);
            var request = capturedState.BuildRequest(_platform, turnContext);

            var response = await Client.CompactAsync(request);

            // A null response, or Compacted false or null, leaves the conversation unchanged.
            if (response?.Compacted != true)
                return;

            // If the user switched conversations or started a turn during the call, applying the
            // result would overwrite newer state, so it is dropped.
            if (_conversationManager.ActiveId != capturedConversationId || AgenticService.HasActiveTurn || IsProcessing)
                return;

            // If the replacement is rejected, no marker is added and nothing is saved.
            if (!capturedState.ReplaceApiMessages(response.Messages))
                return;

            AddCompactionMarker();
            _conversationManager.SaveCurrent(DisplayMessages.ToList());
        }
        finally
        {
            // Runs even when the client throws, so Send is re-enabled; the exception still
            // propagates.
            IsCompacting = false;
        }
    }

    /// <summary>
    /// Unlike switching or creating, this does not save before deleting; the manager's result is
    /// returned as is.
    /// </summary>
    public bool DeleteCurrentConversation()
    {
        CancelActiveStreamAndSavePartial();
        return _conversationManager.DeleteCurrent();
    }

    public async Task ShowStarterPromptsIfEmptyAsync(CancellationToken ct = default)
    {
        if (DisplayMessages.Count > 0)
            return;

        var capturedConversationId = CurrentConversationId;
        var docSummary = await _contextProvider.GetSummaryAsync(ct);
        // Re-read the current conversation ID: if the user switched conversations during this await,
        // capturedConversationId is now stale and the starter prompts from the prior conversation
        // would otherwise be shown against a possibly non-empty target conversation.
        if (capturedConversationId != CurrentConversationId || DisplayMessages.Count > 0)
            return;

        // The prompts are serialized with the shared JSON options and passed on as a single JSON
        // string.
        var prompts = StarterPromptProvider.GetPrompts(_platform, docSummary);
        var json = JsonSerializer.Serialize(prompts, JsonDefaults.Options);

        OnStarterPromptsRequested(json);
    }

    /// <summary>
    /// Clicking a prompt only fills the input; the user still has to send it.
    /// </summary>
    public void HandleStarterPromptClicked(string promptText) => InputText = promptText;

    private async Task<TurnContext> BuildCompactTurnContextAsync(CancellationToken ct)
    {
        var docContext = await _contextProvider.BuildContextAsync(ct);

        return new TurnContext
        {
            Platform = _platform,
            PlatformVersion = _platformVersion,
            ClientVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3),
            DocumentContext = docContext,
            SupportsCompaction = true,
        };
    }

    private void OnActiveConversationChanged(List<DisplayMessage> messages)
    {
        LoadDisplayMessages(messages);

        OnPropertyChanged(nameof(CurrentConversationId));
        OnPropertyChanged(nameof(ConversationList));

        // Fire-and-forget: the task is discarded, and the method re-checks the conversation id
        // after its await.
        if (messages.Count == 0)
            _ = ShowStarterPromptsIfEmptyAsync();

        QueueBackgroundNotificationWakeIfPending();
    }

    /// <summary>
    /// For an inactive conversation only the list is refreshed, so its summary can reflect the
    /// queued notification.
    /// </summary>
    protected override void OnBackgroundTaskNotificationForInactiveConversation(BackgroundTaskNotificationQueuedEventArgs e)
    {
        OnPropertyChanged(nameof(ConversationList));
    }

    protected override Task RunBackgroundNotificationWakeRequestAsync()
    {
        // A wake is an agentic request with empty text, and no user message is added to the
        // display.
        return RunRequestAsync(string.Empty, ConversationMode.Agentic);
    }

    private void OnConversationListChanged() => OnPropertyChanged(nameof(ConversationList));

    public override void Dispose()
    {
        // Unsubscribes from the manager before base disposal, so no conversation events reach a
        // disposed view model.
        _conversationManager.ActiveConversationChanged -= OnActiveConversationChanged;
        _conversationManager.ConversationListChanged -= OnConversationListChanged;

        base.Dispose();
    }
}
