/*
 * Builds the chat panel by stacking a conversation selector row, the chat web view, the
 * attachments strip, a status bar, the input box, send and cancel buttons, and a key hint into one
 * table. Only the chat view row stretches vertically. User actions from clicks, keys and web-view
 * events are forwarded to the AgentViewModel. View model PropertyChanged and
 * Cancel.CanExecuteChanged notifications flow back to update the controls, mostly through
 * Application.Instance.Invoke. Input text is synced in both directions, and each side checks for
 * equality so an update does not echo back. Dispose detaches every handler the constructor
 * attached and then disposes the view model it was given.
 */
using System.ComponentModel;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Almetec.Core.Models;
using Almetec.Core.Services.Timeline;
using Almetec.Core.ViewModels;
using Almetec.Rhino.UI.Attachments;
using Almetec.Rhino.UI.Chat;
using Almetec.Rhino.UI.Common;

namespace Almetec.Rhino.UI.Agent;

/// <summary>
/// Main UI for the Almetec chat panel.
/// Coordinates conversation list, chat view, attachments, and input components.
/// </summary>
public class AgentView : Panel
{
    private readonly AgentViewModel _viewModel;
    private readonly ChatWebView _chatWebView;
    private readonly ThinkingStatusBar _statusBar;
    private readonly TextArea _inputArea;
    private readonly Button _sendButton;
    private readonly Button _cancelButton;
    private readonly DropDown _conversationDropDown;
    private readonly Button _compactConversationButton;
    private readonly Button _newConversationButton;
    private readonly Button _deleteConversationButton;
    /// <summary>
    /// True only while RefreshConversationDropDown rebuilds the items, so SelectedIndexChanged
    /// events raised by Clear, Add or the SelectedIndex assignment are ignored rather than treated
    /// as a user picking a conversation.
    /// </summary>
    private bool _updatingDropDown;

    public AgentView(AgentViewModel viewModel, AttachmentsViewModel attachmentsViewModel, ITimelineService timelineService)
    {
        this._viewModel = viewModel;
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;

        // Create components
        _chatWebView = new ChatWebView(viewModel, timelineService);
        // Loads the view model's current messages so the panel opens showing the existing
        // conversation instead of an empty view.
        _chatWebView.LoadMessages(viewModel.DisplayMessages);
        _chatWebView.FeedbackSubmitted += OnFeedbackSubmitted;
        _chatWebView.PromptClicked += OnPromptClicked;
        _chatWebView.AskUserSubmitted += OnAskUserSubmitted;
        _chatWebView.BackgroundTaskCancelRequested += OnBackgroundTaskCancelRequested;

        var attachmentsView = new AttachmentsView(attachmentsViewModel);

        _statusBar = new ThinkingStatusBar();

        // Conversation management UI
        _conversationDropDown = new DropDown { Width = 200 };
        _conversationDropDown.SelectedIndexChanged += OnConversationDropDownChanged;

        _compactConversationButton = new Button { Text = "Compact", ToolTip = "Compact conversation context", Width = 70 };
        _compactConversationButton.Click += OnCompactConversationClicked;

        _newConversationButton = new Button { Text = "+", Width = 30 };
        _newConversationButton.Click += OnNewConversationClicked;

        _deleteConversationButton = new Button { Text = "-", Width = 30 };
        _deleteConversationButton.Click += OnDeleteConversationClicked;

        var conversationRow = new TableLayout
        {
            Spacing = new Size(5, 0),
            Rows =
            {
                new TableRow(
                    new TableCell(_conversationDropDown, true),
                    _compactConversationButton,
                    _newConversationButton,
                    _deleteConversationButton
                )
            }
        };

        // Runs after the delete button has been created, because the refresh also sets that
        // button's Enabled state.
        RefreshConversationDropDown();

        _inputArea = new TextArea { Height = 60, Text = viewModel.InputText };
        _inputArea.TextChanged += OnInputTextChanged;
        _inputArea.KeyDown += OnInputKeyDown;

        _sendButton = new Button { Text = "Send" };
        _sendButton.Click += OnSendClicked;

        // Takes the initial enabled state from CanExecute; later changes arrive through
        // OnCancelCanExecuteChanged.
        _cancelButton = new Button { Text = "Cancel", Enabled = _viewModel.Cancel.CanExecute(null) };
        _cancelButton.Click += OnCancelClicked;

        // Subscribe to CanExecuteChanged to enable/disable cancel button
        _viewModel.Cancel.CanExecuteChanged += OnCancelCanExecuteChanged;

        var hintLabel = new Label
        {
            Text = "Enter: newline | Ctrl+Enter: Send | Esc: Cancel",
            TextColor = Colors.Gray
        };

        var buttonRow = new TableLayout
        {
            Spacing = new Size(5, 0),
            Rows =
            {
                new TableRow(
                    _sendButton,
                    new TableCell(null, true),
                    _cancelButton
                )
            }
        };

        // Only the chat view row has ScaleHeight set to true, so any extra vertical space goes to
        // the conversation display while every other row keeps its natural height.
        var mainLayout = new TableLayout
        {
            Spacing = new Size(5, 5),
            Rows =
            {
                new TableRow(new TableCell(conversationRow, true)) { ScaleHeight = false },
                new TableRow(new TableCell(new Panel { Padding = new Padding(0, 4, 0, 0), Content = _chatWebView }, true)) { ScaleHeight = true },
                new TableRow(new TableCell(attachmentsView, true)) { ScaleHeight = false },
                new TableRow(new TableCell(_statusBar, true)) { ScaleHeight = false },
                new TableRow(new TableCell(_inputArea, true)) { ScaleHeight = false },
                new TableRow(new TableCell(buttonRow, true)) { ScaleHeight = false },
                new TableRow(new TableCell(hintLabel, true)) { ScaleHeight = false }
            }
        };

        Content = mainLayout;

        // Show starter prompts after layout is set up (timeline service must be initialized)
        _viewModel.ShowStarterPromptsIfEmptyAsync();
    }

    /// <summary>
    /// Maps each view model property name to the controls that depend on it; property names not
    /// listed here are ignored.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(AgentViewModel.StatusText):
                // Passes the status text together with the current processing flag in a single
                // call.
                _statusBar.SetStatus(_viewModel.StatusText, this._viewModel.IsProcessing);
                break;
            case nameof(AgentViewModel.IsProcessing):
                // The compact button depends on both IsProcessing and IsCompacting, so a change to
                // either property recomputes it.
                Application.Instance.Invoke(UpdateCompactButtonEnabled);
                // When processing ends the status bar is stopped; when processing starts, only the
                // compact button is refreshed.
                if (!this._viewModel.IsProcessing)
                {
                    _statusBar.Stop();
                }
                break;
            case nameof(AgentViewModel.IsCompacting):
                Application.Instance.Invoke(UpdateCompactButtonEnabled);
                break;
            case nameof(AgentViewModel.InputText):
                Application.Instance.Invoke(() =>
                    {
                        // Skipping the write when the text already matches prevents TextChanged
                        // from firing again, which would otherwise call OnInputTextChanged;
                        // because both sides check, the sync stops after one pass.
                        if (_inputArea.Text != this._viewModel.InputText)
                        {
                            _inputArea.Text = this._viewModel.InputText;
                        }
                    }
                );
                break;
            case nameof(AgentViewModel.ConversationList):
                // Rebuilds the whole list, because the change notification does not say which
                // conversation was added or removed.
                Application.Instance.Invoke(RefreshConversationDropDown);
                break;
        }
    }

    private void OnCancelCanExecuteChanged(object? sender, EventArgs e)
    {
        // Ensure UI update happens on main thread
        Application.Instance.Invoke(() =>
        {
            return _cancelButton.Enabled = _viewModel.Cancel.CanExecute(null);
        });
    }

    private void UpdateCompactButtonEnabled()
    {
        // The button is enabled only when neither flag is set; for example, IsProcessing false and
        // IsCompacting true leaves it disabled.
        _compactConversationButton.Enabled = !_viewModel.IsProcessing && !_viewModel.IsCompacting;
    }

    private void RefreshConversationDropDown()
    {
        // The flag is cleared in the finally block, so an exception during the rebuild cannot
        // leave user selections permanently ignored.
        this._updatingDropDown = true;
        try
        {
            _conversationDropDown.Items.Clear();
            // Stays at -1 when no item matches CurrentConversationId, which leaves the dropdown
            // with no selection.
            var selectedIndex = -1;
            var index = 0;

            foreach (var item in _viewModel.ConversationList)
            {
                _conversationDropDown.Items.Add(new ListItem
                {
                    Text = item.Title,
                    Key = item.Id.ToString("N")
                });
                // For example, with three conversations where the current one is listed second,
                // selectedIndex ends up as 1.
                if (item.Id == _viewModel.CurrentConversationId)
                {
                    selectedIndex = index;
                }

                index++;
            }

            _conversationDropDown.SelectedIndex = selectedIndex;

            // Enable/disable delete button - can't delete last conversation
            _deleteConversationButton.Enabled = _conversationDropDown.Items.Count > 1;
        }
        finally
        {
            this._updatingDropDown = false;
        }
    }

    private void OnConversationDropDownChanged(object? sender, EventArgs e)
    {
        // Ignores changes made by RefreshConversationDropDown and the cleared state, in which
        // SelectedIndex is -1.
        if (this._updatingDropDown || _conversationDropDown.SelectedIndex < 0)
        {
            return;
        }

        var selectedItem = (ListItem)_conversationDropDown.Items[_conversationDropDown.SelectedIndex];
        // A key that fails to parse is silently skipped, and the current conversation stays
        // unchanged.
        if (Guid.TryParse(selectedItem.Key, out var conversationId))
        {
            this._viewModel.OnConversationSelected(conversationId);
        }
    }

    /// <summary>
    /// An exception escaping an async void handler would be rethrown on the synchronization
    /// context, so catching it here keeps a failed compaction from becoming an unhandled UI
    /// exception.
    /// </summary>
    private async void OnCompactConversationClicked(object? sender, EventArgs e)
    {
        try
        {
            await _viewModel.CompactCurrentConversation();
        }
        catch (Exception ex)
        {
            // The error is only written to the trace output; this view shows the user nothing.
            System.Diagnostics.Trace.WriteLine($"[Almetec] CompactConversation error: {ex}");
        }
    }

    private void OnNewConversationClicked(object? sender, EventArgs e)
    {
        try
        {
            _viewModel.CreateNewConversation();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[Almetec] NewConversation error: {ex}");
        }
    }

    private void OnDeleteConversationClicked(object? sender, EventArgs e)
    {
        try
        {
            _viewModel.DeleteCurrentConversation();
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.WriteLine($"[Almetec] DeleteConversation error: {ex}");
        }
    }

    private void OnInputTextChanged(object? sender, EventArgs e)
    {
        // Sync UI to ViewModel so other controls (like AgentPalette) can see the pending input
        if (this._viewModel.InputText != _inputArea.Text)
        {
            this._viewModel.InputText = _inputArea.Text;
        }
    }

    private void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape cancels
        if (e.Key == Keys.Escape && this._viewModel.Cancel.CanExecute(null))
        {
            e.Handled = true;
            _viewModel.Cancel.Execute(null);
            return;
        }

        // Ctrl+Enter sends (Enter without Ctrl inserts newline)
        if (e.Key == Keys.Enter && e.Modifiers == Keys.Control)
        {
            e.Handled = true;
            if (this._viewModel.Send.CanExecute(null))
            {
                this._viewModel.Send.Execute(null);
            }
        }
    }

    private void OnSendClicked(object? sender, EventArgs e)
    {
        if (this._viewModel.Send.CanExecute(null))
        {
            this._viewModel.Send.Execute(null);
        }
    }

    private void OnCancelClicked(object? sender, EventArgs e)
    {
        _viewModel.Cancel.Execute(null);
    }

    private void OnPromptClicked(string promptText)
    {
        _viewModel.HandleStarterPromptClicked(promptText);
    }

    private void OnFeedbackSubmitted(string turnId, bool positive)
    {
        this._viewModel.HandleFeedback(positive);
    }

    private void OnAskUserSubmitted(AskUserSelectionResponse response)
    {
        _viewModel.HandleAskUserSelection(response);
    }

    private void OnBackgroundTaskCancelRequested(Guid taskId)
    {
        // The task is discarded, so the handler returns at once and the cancellation finishes in
        // the background.
        _ = this._viewModel.CancelBackgroundTaskAsync(taskId);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel.Cancel.CanExecuteChanged -= OnCancelCanExecuteChanged;
            _conversationDropDown.SelectedIndexChanged -= OnConversationDropDownChanged;
            _compactConversationButton.Click -= OnCompactConversationClicked;
            _newConversationButton.Click -= OnNewConversationClicked;
            _deleteConversationButton.Click -= OnDeleteConversationClicked;
            _inputArea.TextChanged -= OnInputTextChanged;
            _inputArea.KeyDown -= OnInputKeyDown;
            _sendButton.Click -= OnSendClicked;
            _cancelButton.Click -= OnCancelClicked;
            _chatWebView.FeedbackSubmitted -= OnFeedbackSubmitted;
            _chatWebView.PromptClicked -= OnPromptClicked;
            _chatWebView.AskUserSubmitted -= OnAskUserSubmitted;
            _chatWebView.BackgroundTaskCancelRequested -= OnBackgroundTaskCancelRequested;
            // The view model is disposed only after all of its handlers are detached, which means
            // this view owns the view model's lifetime.
            _viewModel.Dispose();
        }
        base.Dispose(disposing);
    }
}
