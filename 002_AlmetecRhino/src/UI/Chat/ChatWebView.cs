/*
 * Hosts the chat transcript in an embedded WebView and drives it by building JavaScript calls from
 * chat-source events. It also turns clicks on almetec: links in the page back into .NET events.
 * Every source handler marshals onto the UI thread through Application.Instance.Invoke and then
 * goes through ExecuteScript. ExecuteScript queues scripts while the page is not loaded and
 * replays them in order on DocumentLoaded. The class keeps a C# mirror of the messages, the
 * streaming text and the processing, streaming and compaction flags, so it can rebuild indicators
 * and restore buttons. Timeline restore buttons are shown only after a matching commit is found in
 * the timeline log.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Eto.Forms;
using Rhino;
using Almetec.Core.Constants;
using Almetec.Core.Enums;
using Almetec.Core.Helpers;
using Almetec.Core.Models;
using Almetec.Core.Models.Api;
using Almetec.Core.Services;
using Almetec.Core.Services.Timeline;
using Almetec.Core.ViewModels;
using Almetec.Rhino.UI.Timeline;

namespace Almetec.Rhino.UI.Chat;

public class ChatWebView : Panel
{
  private readonly WebView _webView;
  /// <summary>
  /// C# mirror of what has been sent to the page; timeline tags and the restore gate read it, not
  /// the DOM.
  /// </summary>
  private readonly List<DisplayMessage> _messages = [];
  /// <summary>
  /// Scripts deferred while the page is loading, replayed first-in first-out by OnDocumentLoaded.
  /// </summary>
  private readonly Queue<Action> _pendingActions = [];
  private bool _isLoaded;
  private bool _isStreaming;
  private bool _isProcessing;
  private bool _isCompacting;
  private string _lastStatusText = string.Empty;
  /// <summary>
  /// Holds the full text of the current streamed reply, replaced on every update rather than
  /// appended, so FinalizeStreaming can record it as one assistant message.
  /// </summary>
  private readonly StringBuilder _streamingContent = new();
  private readonly IChatSource _chatSource;
  private readonly ITimelineService? _timelineService;
  /// <summary>
  /// Last task snapshot, kept so a page load can redraw the task list even if no change event
  /// arrives afterwards.
  /// </summary>
  private IReadOnlyList<BackgroundTaskDisplayItem> _backgroundTasks = [];

  public event Action<string>? CopyRequested;
  public event Action<string, bool>? FeedbackSubmitted;
  public event Action<string>? PromptClicked;
  public event Action<AskUserSelectionResponse>? AskUserSubmitted;
  public event Action<Guid>? BackgroundTaskCancelRequested;

  public ChatWebView(IChatSource chatSource, ITimelineService? timelineService = null)
  {
    _chatSource = chatSource;
    _timelineService = timelineService;
    // Handlers are attached before the template loads; their scripts queue until DocumentLoaded
    // instead of being lost.
    _chatSource.MessageAdded += OnSourceMessageAdded;
    _chatSource.ActionMessageAdded += OnSourceActionMessageAdded;
    _chatSource.ChatCleared += OnSourceChatCleared;
    _chatSource.StreamingStarted += OnSourceStreamingStarted;
    _chatSource.StreamingUpdated += OnSourceStreamingUpdated;
    _chatSource.StreamingFinalized += OnSourceStreamingFinalized;
    _chatSource.StreamingCancelled += OnSourceStreamingCancelled;
    _chatSource.MessagesReloaded += OnSourceMessagesReloaded;
    _chatSource.FeedbackUIRequested += OnSourceFeedbackUIRequested;
    _chatSource.TimelineRestoreCandidateAdded += OnSourceTimelineRestoreCandidateAdded;
    _chatSource.AskUserRequested += OnSourceAskUserRequested;
    _chatSource.AskUserFreeTextResolved += OnSourceAskUserFreeTextResolved;
    _chatSource.StarterPromptsRequested += OnSourceStarterPromptsRequested;
    _chatSource.SubagentBlockStarted += OnSubagentBlockStarted;
    _chatSource.SubagentBlockUpdated += OnSubagentBlockUpdated;
    _chatSource.SubagentBlockEnded += OnSubagentBlockEnded;
    _chatSource.BackgroundTasksChanged += OnSourceBackgroundTasksChanged;
    _chatSource.ContextUsageChanged += OnSourceContextUsageChanged;
    _chatSource.CompactionProgressChanged += OnSourceCompactionProgressChanged;
    _chatSource.ProcessingChanged += OnSourceProcessingChanged;
    _chatSource.StatusTextChanged += OnSourceStatusTextChanged;

    _webView = new WebView();
    _webView.DocumentLoaded += OnDocumentLoaded;
    _webView.DocumentLoading += OnDocumentLoading;

    Content = _webView;

    // ThemeChanged is a static event, so Dispose must detach it or the static delegate keeps this
    // panel reachable.
    global::Rhino.UI.ThemeSettings.ThemeChanged += OnThemeChanged;

    LoadHtmlTemplate();
  }

  private void OnThemeChanged(object? sender, EventArgs e)
  {
    // Skipped rather than queued: the template load already injects the theme class that applies
    // at load time.
    if (!_isLoaded) return;

    var script = HtmlTemplateHelper.GenerateThemeUpdateScript();
    ExecuteScript(script);
  }

  private void LoadHtmlTemplate()
  {
    var html = HtmlTemplateHelper.LoadChatTemplateWithTheme();
    _webView.LoadHtml(html);
  }

  private void OnDocumentLoaded(object? sender, WebViewLoadedEventArgs e)
  {
    _isLoaded = true;

    // Queued actions call ExecuteScript again, and _isLoaded is now true, so each runs immediately
    // in its original order.
    while (_pendingActions.Count > 0)
    {
      var action = _pendingActions.Dequeue();
      action?.Invoke();
    }

    // Runs after the queue so the task list reflects the stored snapshot even on a fresh page.
    RenderBackgroundTasks(_backgroundTasks);
  }

  private void OnDocumentLoading(object? sender, WebViewLoadingEventArgs e)
  {
    // Any real navigation (including the template load) marks the page as not loaded, so scripts
    // queue until DocumentLoaded. Only almetec: links are treated as callbacks.
    if (e.Uri?.Scheme != "almetec")
    {
      _isLoaded = false;
      return;
    }

    // Cancelling stops the WebView from navigating away from the chat page; the URI only carries a
    // command.
    e.Cancel = true;
    HandleCallback(e.Uri);
  }

  private void HandleCallback(Uri uri)
  {
    if (!Enum.TryParse<WebViewCallbackAction>(uri.Host, true, out var action))
      return;

    var queryParams = System.Web.HttpUtility.ParseQueryString(uri.Query);

    switch (action)
    {
      case WebViewCallbackAction.Copy:
        var copyEncoded = queryParams.Get("text");
        if (!string.IsNullOrEmpty(copyEncoded))
        {
          var copyText = System.Web.HttpUtility.UrlDecode(copyEncoded);
          CopyRequested?.Invoke(copyText);
          // The page text reaches both the CopyRequested listeners and the system clipboard.
          new Clipboard().Text = copyText;
        }
        break;

      case WebViewCallbackAction.Feedback:
        var turnIdStr = queryParams.Get("turnId");
        var positiveStr = queryParams.Get("positive");
        // Missing parameters become empty strings, so the helper's parse fails and no event is
        // raised.
        if (FeedbackCallbackHelper.TryParseFeedback(turnIdStr ?? "", positiveStr ?? "", out var turnId, out var isPositive))
        {
          FeedbackSubmitted?.Invoke(turnId.ToString(), isPositive);
        }
        break;

      case WebViewCallbackAction.Prompt:
        var promptEncoded = queryParams.Get("text");
        if (!string.IsNullOrEmpty(promptEncoded))
        {
          var promptText = System.Web.HttpUtility.UrlDecode(promptEncoded);
          PromptClicked?.Invoke(promptText);
        }
        break;

      case WebViewCallbackAction.TimelineRestore:
        var restoreTurnIdText = queryParams.Get("turnId");
        var restoreConversationIdText = queryParams.Get("conversationId");
        if (Guid.TryParse(restoreTurnIdText, out var restoreTurnId) &&
            Guid.TryParse(restoreConversationIdText, out var restoreConversationId))
        {
          // Not awaited: the callback returns at once while the lookup, confirmation dialog and
          // restore continue asynchronously.
          RestoreTurnAsync(restoreTurnId, restoreConversationId);
        }
        break;

      case WebViewCallbackAction.OpenUrl:
        var urlEncoded = queryParams.Get("url");
        if (!string.IsNullOrEmpty(urlEncoded))
        {
          var url = System.Web.HttpUtility.UrlDecode(urlEncoded);
          BrowserHelper.OpenUrl(url);
        }
        break;

      case WebViewCallbackAction.AskUserSelection:
        var toolUseId = queryParams.Get("toolUseId");
        var selectionsJson = queryParams.Get("selections");
        if (AskUserCallbackHelper.TryParseSelection(toolUseId ?? "", selectionsJson ?? "", out var selectionResponse))
        {
          AskUserSubmitted?.Invoke(selectionResponse);
        }
        break;

      case WebViewCallbackAction.BackgroundTaskCancel:
        if (Guid.TryParse(queryParams.Get("taskId"), out var taskId))
        {
          BackgroundTaskCancelRequested?.Invoke(taskId);
        }
        break;
    }
  }

  private void ExecuteScript(string script)
  {
    if (_isLoaded)
    {
      try
      {
        _webView.ExecuteScript(script);
      }
      catch
      {
        // Suppress script execution errors
      }
    }
    else
    {
      // The deferred call re-enters ExecuteScript, so if the page is still unloaded when replayed
      // it is queued again.
      _pendingActions.Enqueue(() => ExecuteScript(script));
    }
  }

  public void AddMessage(MessageRole role, string content)
  {
    AddMessage(new DisplayMessage { Role = role, Content = content });
  }

  public void AddMessage(DisplayMessage message)
  {
    _messages.Add(message);
    EmitAddMessage(message, scroll: true);
  }

  private void EmitAddMessage(DisplayMessage message, bool scroll)
  {
    // Content goes inside a JavaScript template literal, so it must be escaped; ids are passed as
    // quoted strings.
    var content = HtmlTemplateHelper.EscapeForJs(message.Content);
    var role = message.Role.ToJsString();
    // Guids use the "D" form (hyphenated, no braces) and become '' when absent, which the page
    // must accept as untagged.
    var turnId = message.TimelineTurnId?.ToString("D") ?? "";
    var conversationId = message.TimelineConversationId?.ToString("D") ?? "";
    var kind = message.Kind.ToJsString();
    var taskId = message.BackgroundTaskId?.ToString("D") ?? "";
    var taskStatus = message.BackgroundTaskStatus?.ToString() ?? "";
    ExecuteScript($"addMessage('{role}', `{content}`, {(scroll ? "true" : "false")}, '{turnId}', '{conversationId}', '{kind}', '{taskId}', '{taskStatus}');");
  }

  public void Clear()
  {
    _messages.Clear();
    ExecuteScript("clearMessages();");
  }

  public void LoadMessages(IEnumerable<DisplayMessage> messages)
  {
    _messages.Clear();
    // Both the mirror and the page are emptied first so the reload does not duplicate existing
    // messages.
    ExecuteScript("clearMessages();");

    foreach (var message in messages)
    {
      _messages.Add(message);
      // Per-message scrolling is suppressed; a single scrollToBottom follows once the whole batch
      // is in.
      EmitAddMessage(message, scroll: false);
    }

    ExecuteScript("scrollToBottom(true);");
    // Called with no ids, so it checks all tagged messages against a single log fetch; not
    // awaited.
    _ = RefreshTimelineRestoreButtonsAsync();
  }

  public void StartStreaming(string content)
  {
    // The flag is set before the indicator update so ShouldShowThinkingIndicator sees streaming as
    // active.
    _isStreaming = true;
    UpdateThinkingIndicator();

    _streamingContent.Clear();
    _streamingContent.Append(content);

    var escaped = HtmlTemplateHelper.EscapeForJs(content);
    ExecuteScript("startStreaming(`" + escaped + "`);");
  }

  public void UpdateStreaming(string content)
  {
    // An update without a prior start begins a new stream, so a missed StreamingStarted still
    // shows the text.
    if (!_isStreaming)
    {
      StartStreaming(content);
      return;
    }

    _streamingContent.Clear();
    _streamingContent.Append(content);

    var escaped = HtmlTemplateHelper.EscapeForJs(content);
    ExecuteScript("updateStreaming(`" + escaped + "`);");
  }

  public void FinalizeStreaming()
  {
    // Without an active stream there is nothing to record, so repeated finalize calls do nothing.
    if (!_isStreaming) return;

    var finalContent = _streamingContent.ToString();
    // Whitespace-only replies are dropped from the mirror, though the page still receives
    // finalizeStreaming.
    if (!string.IsNullOrWhiteSpace(finalContent))
    {
      _messages.Add(new DisplayMessage { Role = MessageRole.Assistant, Content = finalContent });
    }

    ExecuteScript("finalizeStreaming();");

    _streamingContent.Clear();
    _isStreaming = false;
    UpdateThinkingIndicator();
  }

  public void CancelStreaming()
  {
    if (!_isStreaming) return;

    // Unlike FinalizeStreaming, nothing is added to _messages, so a cancelled reply leaves no
    // trace in the mirror.
    ExecuteScript("cancelStreaming();");

    _streamingContent.Clear();
    _isStreaming = false;
    UpdateThinkingIndicator();
  }

  private void UpdateThinkingIndicator()
  {
    // Compaction takes precedence: while it runs the thinking indicator stays hidden whatever the
    // processing or streaming flags say.
    if (_isCompacting)
    {
      ExecuteScript("showCompactionProgress(); hideThinkingIndicator();");
      return;
    }

    ExecuteScript("hideCompactionProgress();");

    if (ThinkingAnimationHelper.ShouldShowThinkingIndicator(_isProcessing, _isStreaming))
    {
      // The status text is resolved by the helper, so an empty status still yields display text,
      // and it is escaped because it goes into a template literal.
      var displayText = HtmlTemplateHelper.EscapeForJs(ThinkingAnimationHelper.ResolveThinkingText(_lastStatusText));
      ExecuteScript("showThinkingIndicator(`" + displayText + "`);");
    }
    else
    {
      ExecuteScript("hideThinkingIndicator();");
    }
  }

  private void OnSourceMessageAdded(DisplayMessage message)
    => Application.Instance.Invoke(() => AddMessage(message));

  private void OnSourceActionMessageAdded(string content, string actionUrl)
  {
    // Escaping happens on the raising thread; only the script execution is marshalled.
    var preEscaped = HtmlTemplateHelper.EscapeForJs(content);
    var urlEscaped = HtmlTemplateHelper.EscapeForJs(actionUrl);
    Application.Instance.Invoke(() =>
      ExecuteScript($"addSystemMessageWithAction(`{preEscaped}`, `{urlEscaped}`);"));
  }

  private void OnSourceChatCleared()
    => Application.Instance.Invoke(() => Clear());

  private void OnSourceStreamingStarted(string content)
    => Application.Instance.Invoke(() => StartStreaming(content));

  private void OnSourceStreamingUpdated(string content)
    => Application.Instance.Invoke(() => UpdateStreaming(content));

  private void OnSourceStreamingFinalized()
    => Application.Instance.Invoke(() => FinalizeStreaming());

  private void OnSourceStreamingCancelled()
    => Application.Instance.Invoke(() => CancelStreaming());

  private void OnSourceMessagesReloaded(IEnumerable<DisplayMessage> messages)
    => Application.Instance.Invoke(() => LoadMessages(messages));

  private void OnSourceTimelineRestoreCandidateAdded(Guid turnId, Guid conversationId)
  {
    Application.Instance.Invoke(() =>
    {
      TagLatestAssistantMessage(turnId, conversationId);
      // The tag is applied to the C# mirror and to the page separately; both mark the latest
      // assistant message.
      ExecuteScript($"tagLatestAssistantMessage('{turnId:D}', '{conversationId:D}');");
      // The new turn's commit may not be in the log yet, so this path polls before showing or
      // hiding the button.
      _ = RefreshTimelineRestoreButtonsAsync(turnId, conversationId);
    });
  }

  private void OnSourceFeedbackUIRequested(Guid turnId)
  {
    Application.Instance.Invoke(() =>
      ExecuteScript($"showFeedbackUI('{turnId}');"));
  }

  private void OnSourceAskUserRequested(AskUserRequest request)
  {
    Application.Instance.Invoke(() => ShowAskUser(request));
  }

  private void OnSourceAskUserFreeTextResolved(string toolUseId, string freeText)
  {
    Application.Instance.Invoke(() => CollapseAskUserFreeText(toolUseId, freeText));
  }

  private void OnSourceStarterPromptsRequested(string promptsJson)
  {
    Application.Instance.Invoke(() => ShowStarterPrompts(promptsJson));
  }

  private void OnSubagentBlockStarted(string blockId, string title)
  {
    Application.Instance.Invoke(() =>
    {
      var escaped = HtmlTemplateHelper.EscapeForJs(title);
      // Serializing the id yields a quoted, escaped JavaScript string literal, e.g. abc becomes
      // "abc".
      var blockIdLiteral = JsonSerializer.Serialize(blockId);
      ExecuteScript($"startSubagentBlock({blockIdLiteral}, `{escaped}`);");
    });
  }

  private void OnSubagentBlockUpdated(string blockId, string message)
  {
    Application.Instance.Invoke(() =>
    {
      var escaped = HtmlTemplateHelper.EscapeForJs(message);
      var blockIdLiteral = JsonSerializer.Serialize(blockId);
      ExecuteScript($"updateSubagentBlock({blockIdLiteral}, `{escaped}`);");
    });
  }

  private void OnSubagentBlockEnded(string blockId)
  {
    Application.Instance.Invoke(() => ExecuteScript("endSubagentBlock(" + JsonSerializer.Serialize(blockId) + ");"));
  }

  private void OnSourceBackgroundTasksChanged(IReadOnlyList<BackgroundTaskDisplayItem> tasks)
  {
    // Copied before marshalling, so later changes to the caller's list do not affect the snapshot
    // being rendered.
    _backgroundTasks = tasks.ToArray();
    Application.Instance.Invoke(() => RenderBackgroundTasks(_backgroundTasks));
  }

  private void RenderBackgroundTasks(IReadOnlyList<BackgroundTaskDisplayItem> tasks)
  {
    // Serialized with the shared options, then escaped because the JSON is passed as a template
    // literal.
    var json = HtmlTemplateHelper.EscapeForJs(JsonSerializer.Serialize(tasks, JsonDefaults.Options));
    ExecuteScript("renderBackgroundTasks(`" + json + "`);");
  }

  private void OnSourceContextUsageChanged(ContextUsage? usage)
  {
    Application.Instance.Invoke(() =>
    {
      if (usage is null)
      {
        // A null usage resets the gauge instead of drawing a value.
        ExecuteScript("resetContextGauge();");
        return;
      }

      // Invariant culture keeps the decimal point a '.', e.g. 42.5, so a comma locale cannot split
      // it into two script arguments.
      var percent = usage.Percent.ToString(CultureInfo.InvariantCulture);
      var label = ContextGaugePolicy.FormatGaugeLabel(usage, ContextGaugePolicy.ShouldShowTokenDetails());
      ExecuteScript($"updateContextGauge({percent},'{label}');");
    });
  }

  private void OnSourceCompactionProgressChanged(bool active)
  {
    Application.Instance.Invoke(() =>
    {
      _isCompacting = active;
      UpdateThinkingIndicator();
    });
  }

  private void TagLatestAssistantMessage(Guid turnId, Guid conversationId)
  {
    // Only the last assistant message is tagged; if there is none, the candidate is dropped on the
    // C# side.
    var message = _messages.LastOrDefault(item => item.Role == MessageRole.Assistant);
    if (message is null) return;

    message.TimelineTurnId = turnId;
    message.TimelineConversationId = conversationId;
  }

  /// <summary>
  /// With both ids it polls for that one turn; with none it checks every tagged message against one
  /// log snapshot. Failures are only traced, leaving buttons as they were.
  /// </summary>
  private async Task RefreshTimelineRestoreButtonsAsync(
    Guid? turnId = null,
    Guid? conversationId = null)
  {
    if (_timelineService is null) return;

    try
    {
      if (turnId.HasValue && conversationId.HasValue)
      {
        var committed = await WaitForTurnCommitAsync(
          turnId.Value,
          conversationId.Value,
          CancellationToken.None);
        if (committed is not null)
        {
          ShowRestoreButton(turnId.Value, conversationId.Value);
        }
        else
        {
          HideRestoreButton(turnId.Value, conversationId.Value);
        }

        return;
      }

      var candidates = _messages
        .Where(message => message.TimelineTurnId.HasValue &&
                          message.TimelineConversationId.HasValue)
        .ToArray();

      // No tagged messages means no log request is made at all.
      if (candidates.Length == 0) return;

      var result = await _timelineService.LogAsync(
        new TimelineLogRequest(false, 0),
        CancellationToken.None);

      foreach (var message in candidates)
      {
        var candidateTurnId = message.TimelineTurnId!.Value;
        var candidateConversationId = message.TimelineConversationId!.Value;
        var match = TimelineChatCommitResolver.FindTurnCommit(
          result.Entries,
          candidateTurnId,
          candidateConversationId);

        if (match is not null)
        {
          ShowRestoreButton(candidateTurnId, candidateConversationId);
        }
        else
        {
          HideRestoreButton(candidateTurnId, candidateConversationId);
        }
      }
    }
    catch (Exception ex)
    {
      System.Diagnostics.Trace.WriteLine($"[Almetec Timeline] Chat action refresh failed: {ex}");
    }
  }

  private async Task<TimelineLogEntry?> WaitForTurnCommitAsync(
    Guid turnId,
    Guid conversationId,
    CancellationToken ct)
  {
    // The delay also runs after a miss on the last attempt, so the worst case is 10 log lookups
    // plus 10 × 150 ms = 1.5 s of waiting before null.
    const int maxAttempts = 10;
    for (var attempt = 0; attempt < maxAttempts; attempt++)
    {
      var match = await FindTurnCommitAsync(turnId, conversationId, ct);
      if (match is not null) return match;

      await Task.Delay(150, ct);
    }

    return null;
  }

  private async Task<TimelineLogEntry?> FindTurnCommitAsync(
    Guid turnId,
    Guid conversationId,
    CancellationToken ct)
  {
    // Every caller returns early when _timelineService is null, which the null-forgiving operator
    // relies on.
    var result = await _timelineService!.LogAsync(
      new TimelineLogRequest(false, 0),
      ct);
    return TimelineChatCommitResolver.FindTurnCommit(
      result.Entries,
      turnId,
      conversationId);
  }

  private void ShowRestoreButton(Guid turnId, Guid conversationId)
  {
    ExecuteScript($"showRestoreButtonForTurn('{turnId:D}', '{conversationId:D}');");
  }

  private void HideRestoreButton(Guid turnId, Guid conversationId)
  {
    ExecuteScript($"hideRestoreButtonForTurn('{turnId:D}', '{conversationId:D}');");
  }

  private async Task RestoreTurnAsync(Guid turnId, Guid conversationId)
  {
    if (_timelineService is null) return;
    // Only turns tagged on an assistant message in the mirror can be restored, so a crafted
    // callback URL alone does nothing.
    if (!TimelineChatRestoreGate.HasTaggedAssistantMessage(_messages, turnId, conversationId)) return;

    try
    {
      // Looked up again at click time; if the commit is no longer in the log, the button is hidden
      // and nothing is restored.
      var match = await FindTurnCommitAsync(turnId, conversationId, CancellationToken.None);
      if (match is null)
      {
        HideRestoreButton(turnId, conversationId);
        return;
      }

      var result = MessageBox.Show(
        this,
        "이 commit으로 되돌릴까요?\n현재 상태는 되돌리기 전에 자동으로 안전 기록됩니다.",
        "되돌리기",
        MessageBoxButtons.YesNo,
        MessageBoxType.Warning);

      // Any answer other than Yes, including closing the dialog, aborts before RestoreAsync.
      if (result != DialogResult.Yes) return;

      await _timelineService.RestoreAsync(
        new TimelineRestoreRequest(match.CommitUuid, true),
        CancellationToken.None);

      MessageBox.Show(
        this,
        "되돌리기를 완료했습니다.",
        "되돌리기",
        MessageBoxType.Information);
    }
    catch (Exception ex)
    {
      System.Diagnostics.Trace.WriteLine($"[Almetec Timeline] Chat restore failed: {ex}");
      MessageBox.Show(
        this,
        "되돌리기에 실패했습니다.",
        "되돌리기",
        MessageBoxType.Error);
    }
  }

  private void OnSourceProcessingChanged(bool isProcessing)
  {
    Application.Instance.Invoke(() =>
    {
      _isProcessing = isProcessing;
      // Clearing the status when processing ends keeps a stale status from appearing on the next
      // run.
      if (!isProcessing) _lastStatusText = string.Empty;
      UpdateThinkingIndicator();
    });
  }

  private void OnSourceStatusTextChanged(string statusText)
  {
    Application.Instance.Invoke(() =>
    {
      // Status updates that arrive while not processing are discarded and do not change the
      // indicator.
      if (!_isProcessing)
      {
        return;
      }

      _lastStatusText = statusText;
      UpdateThinkingIndicator();
    });
  }

  public void ShowStarterPrompts(string promptsJson)
  {
    var escaped = HtmlTemplateHelper.EscapeForJs(promptsJson);
    ExecuteScript("showStarterPrompts(`" + escaped + "`);");
  }

  public void ShowAskUser(AskUserRequest request)
  {
    var json = HtmlTemplateHelper.EscapeForJs(JsonSerializer.Serialize(request, JsonDefaults.Options));
    ExecuteScript("showAskUser(`" + json + "`);");
  }

  public void CollapseAskUserFreeText(string toolUseId, string freeText)
  {
    var escaped = HtmlTemplateHelper.EscapeForJs(freeText);
    // The id is serialized as a string literal and the free text escaped for a template literal,
    // matching the other block calls.
    var toolUseIdLiteral = JsonSerializer.Serialize(toolUseId);
    ExecuteScript($"collapseAskUserFreeText({toolUseIdLiteral}, `{escaped}`);");
  }

  protected override void Dispose(bool disposing)
  {
    if (disposing)
    {
      // Detaches exactly the handlers the constructor attached, so neither the source nor the
      // static theme event keeps this panel alive.
      global::Rhino.UI.ThemeSettings.ThemeChanged -= OnThemeChanged;

      _chatSource.MessageAdded -= OnSourceMessageAdded;
      _chatSource.ActionMessageAdded -= OnSourceActionMessageAdded;
      _chatSource.ChatCleared -= OnSourceChatCleared;
      _chatSource.StreamingStarted -= OnSourceStreamingStarted;
      _chatSource.StreamingUpdated -= OnSourceStreamingUpdated;
      _chatSource.StreamingFinalized -= OnSourceStreamingFinalized;
      _chatSource.StreamingCancelled -= OnSourceStreamingCancelled;
      _chatSource.MessagesReloaded -= OnSourceMessagesReloaded;
      _chatSource.FeedbackUIRequested -= OnSourceFeedbackUIRequested;
      _chatSource.TimelineRestoreCandidateAdded -= OnSourceTimelineRestoreCandidateAdded;
      _chatSource.AskUserRequested -= OnSourceAskUserRequested;
      _chatSource.AskUserFreeTextResolved -= OnSourceAskUserFreeTextResolved;
      _chatSource.StarterPromptsRequested -= OnSourceStarterPromptsRequested;
      _chatSource.SubagentBlockStarted -= OnSubagentBlockStarted;
      _chatSource.SubagentBlockUpdated -= OnSubagentBlockUpdated;
      _chatSource.SubagentBlockEnded -= OnSubagentBlockEnded;
      _chatSource.BackgroundTasksChanged -= OnSourceBackgroundTasksChanged;
      _chatSource.ContextUsageChanged -= OnSourceContextUsageChanged;
      _chatSource.CompactionProgressChanged -= OnSourceCompactionProgressChanged;
      _chatSource.ProcessingChanged -= OnSourceProcessingChanged;
      _chatSource.StatusTextChanged -= OnSourceStatusTextChanged;
    }

    base.Dispose(disposing);
  }
}
