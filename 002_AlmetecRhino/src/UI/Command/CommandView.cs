/*
 * Shows a panel that switches between a list of saved commands and a chat editor for one command,
 * both driven by a CommandViewModel. The constructor subscribes to the view model's events, builds
 * both panels up front, and shows the one that matches IsInChatMode. View model property changes
 * are mostly passed to Application.Instance.Invoke and copied into controls. Control events go
 * back to the view model through its commands, usually after a CanExecute check. Saved, deleted
 * and renamed commands are forwarded to the registrar. Dispose detaches every handler that is
 * subscribed by name and then disposes the view model.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using Eto.Drawing;
using Eto.Forms;
using Almetec.Core.Models;
using Almetec.Core.Services.Timeline;
using Almetec.Core.ViewModels;
using Almetec.Rhino.Services;
using Almetec.Rhino.UI.Chat;
using Almetec.Rhino.UI.Common;
using Almetec.Rhino.UI.Dialogs;

namespace Almetec.Rhino.UI.Command;

public class CommandView : Panel
{
    /// <summary>
    /// The view model is the single source of state for both panels; this view also disposes it in
    /// Dispose, so it must not be reused after the view is gone.
    /// </summary>
    private readonly CommandViewModel _viewModel;
    /// <summary>
    /// Receives each saved, deleted or renamed command, so the registrar stays in step with the
    /// view model's store.
    /// </summary>
    private readonly RhinoCommandRegistrar _registrar;
    private readonly ITimelineService _timelineService;

    // List mode controls

    private TextBox _nameInput = null!;
    private ListBox _commandList = null!;
    private Button _createButton = null!;
    private Button _deleteButton = null!;
    private Button _runSelectedButton = null!;
    private Button _editButton = null!;
    private Button _favoriteButton = null!;
    private Panel _resumeBanner = null!;
    private Label _resumeBannerLabel = null!;

    // Chat mode controls

    private ChatWebView _chatWebView = null!;
    private ThinkingStatusBar _statusBar = null!;
    private Label _headerLabel = null!;
    private Button _backButton = null!;
    private Button _renameButton = null!;
    private Button _expandButton = null!;
    private Button _runCodeButton = null!;
    private Button _openWindowButton = null!;
    private Button _prevVersionButton = null!;
    private Button _nextVersionButton = null!;
    private Label _versionLabel = null!;
    private TextArea _codeArea = null!;
    private TextArea _inputArea = null!;
    private Button _sendButton = null!;
    private Button _saveButton = null!;
    private Button _cancelButton = null!;

    /// <summary>
    /// Both panels are built once and kept, so switching mode only swaps Content, and text,
    /// selection and code stay as they were when the user returns.
    /// </summary>
    private readonly Panel _listPanel;
    private readonly Panel _chatPanel;

    public CommandView(CommandViewModel viewModel, RhinoCommandRegistrar registrar, ITimelineService timelineService)
    {
        _viewModel = viewModel;
        _registrar = registrar;
        _timelineService = timelineService;

        // These handlers are attached before the panels are built, and each one writes to controls
        // that the Build methods create.
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        _viewModel.SaveRequested += OnSaveRequested;
        _viewModel.Commands.CollectionChanged += OnCommandsCollectionChanged;
        _viewModel.CommandSaved += OnCommandSaved;
        _viewModel.CommandDeleted += OnCommandDeleted;
        _viewModel.CommandRenamed += OnCommandRenamed;

        _listPanel = BuildListPanel();
        _chatPanel = BuildChatPanel();

        // Attached only after BuildChatPanel has created _cancelButton, because the handler writes
        // that button's Enabled state.
        _viewModel.Cancel.CanExecuteChanged += OnCancelCanExecuteChanged;

        Content = viewModel.IsInChatMode ? _chatPanel : _listPanel;
    }

    // =====================
    // List panel construction
    // =====================

    private Panel BuildListPanel()
    {
        // The box starts from the view model's current name input, so a view built over an
        // existing view model shows what was already typed.
        _nameInput = new TextBox { PlaceholderText = "Command Name", Text = _viewModel.CommandNameInput };
        _nameInput.TextChanged += OnNameInputTextChanged;

        _createButton = new Button { Text = "+ Create" };
        _createButton.Click += OnCreateClicked;

        // The name box's cell scales and the Create button's does not, so only the text box widens
        // with the panel.
        var inputRow = new TableLayout
        {
            Spacing = new Size(5, 0),
            Rows = { new TableRow(new TableCell(_createButton), new TableCell(_nameInput, true)) }
        };

        // Resume draft banner
        var resumeButton = new Button { Text = "Resume" };
        resumeButton.Click += OnResumeDraftClicked;

        _resumeBannerLabel = new Label { VerticalAlignment = VerticalAlignment.Center };

        var discardButton = new Button { Text = "✕", Width = 25 };
        discardButton.Click += OnDiscardDraftClicked;

        // The banner starts hidden unless the view model already reports a draft; later changes
        // come through the HasDraft and DraftCommandName property notifications.
        _resumeBanner = new Panel
        {
            Visible = _viewModel.HasDraft,
            Padding = new Padding(5, 3),
            Content = new TableLayout
            {
                Spacing = new Size(5, 0),
                Rows = { new TableRow(new TableCell(resumeButton), new TableCell(_resumeBannerLabel, true), new TableCell(discardButton)) }
            }
        };

        // Must run after both _resumeBanner and _resumeBannerLabel exist, since UpdateDraftBanner
        // writes to both.
        UpdateDraftBanner();

        _commandList = new ListBox();
        // The list is filled before SelectedIndexChanged is subscribed, so filling it cannot reach
        // the selection handler, which writes action buttons that are created only below.
        RefreshCommandList();
        _commandList.SelectedIndexChanged += OnCommandListSelectionChanged;
        _commandList.MouseDoubleClick += OnCommandListDoubleClicked;

        // The action buttons start disabled and are enabled by the selection handler once a
        // command is picked.
        _runSelectedButton = new Button { Text = "Run", Enabled = false };
        _runSelectedButton.Click += OnRunSelectedClicked;

        _editButton = new Button { Text = "Edit", Enabled = false };
        _editButton.Click += OnEditClicked;

        _favoriteButton = new Button { Text = "☆", Width = 30, Enabled = false };
        _favoriteButton.Click += OnFavoriteClicked;

        _deleteButton = new Button { Text = "Delete", Enabled = false };
        _deleteButton.Click += OnDeleteClicked;

        // The empty scaling cell takes up the spare width, which pushes Delete to the right edge,
        // away from the other actions.
        var actionRow = new TableLayout
        {
            Spacing = new Size(5, 0),
            Rows =
            {
                new TableRow(
                    new TableCell(_runSelectedButton),
                    new TableCell(_editButton),
                    new TableCell(_favoriteButton),
                    new TableCell(null, true),
                    new TableCell(_deleteButton)
                )
            }
        };

        // Only the command list row scales in height, so the input row, banner and action row keep
        // their natural size.
        return new Panel
        {
            Content = new TableLayout
            {
                Spacing = new Size(5, 5),
                Rows =
                {
                    new TableRow(new TableCell(inputRow, true)) { ScaleHeight = false },
                    new TableRow(new TableCell(_resumeBanner, true)) { ScaleHeight = false },
                    new TableRow(new TableCell(_commandList, true)) { ScaleHeight = true },
                    new TableRow(new TableCell(actionRow, true)) { ScaleHeight = false }
                }
            }
        };
    }

    // =====================
    // Chat panel construction
    // =====================

    private Panel BuildChatPanel()
    {
        _backButton = new Button { Text = "< Back" };
        _backButton.Click += OnBackClicked;

        // The header uses the same "Creating: " prefix as UpdateActiveCommandName, so a later
        // rename renders the same way.
        _headerLabel = new Label { Text = "Creating: " + _viewModel.ActiveCommandName };

        _renameButton = new Button { Text = "✏", Width = 30 };
        _renameButton.Click += OnRenameClicked;

        var headerRow = new TableLayout
        {
            Spacing = new Size(5, 0),
            Rows =
            {
                new TableRow(
                    new TableCell(_backButton),
                    new TableCell(_headerLabel, true),
                    new TableCell(_renameButton)
                )
            }
        };

        // The arrow shows the panel state: "▲" when the code is expanded and "▼" when it is
        // collapsed. UpdateCodePanel uses the same mapping.
        _expandButton = new Button { Text = _viewModel.IsCodePanelExpanded ? "▲ Code" : "▼ Code", Width = 80 };
        _expandButton.Click += OnExpandClicked;

        _prevVersionButton = new Button { Text = "<", Width = 25, Enabled = _viewModel.CanGoPrev };
        _prevVersionButton.Click += OnPrevVersionClicked;

        _versionLabel = new Label { Text = _viewModel.VersionInfo, VerticalAlignment = VerticalAlignment.Center };

        _nextVersionButton = new Button { Text = ">", Width = 25, Enabled = _viewModel.CanGoNext };
        _nextVersionButton.Click += OnNextVersionClicked;

        _runCodeButton = new Button { Text = "Run" };
        _runCodeButton.Click += OnRunCodeClicked;

        _openWindowButton = new Button { Text = "↗" };
        _openWindowButton.Click += OnOpenWindowClicked;

        var codeToolbar = new TableLayout
        {
            Spacing = new Size(5, 0),
            Rows =
            {
                new TableRow(
                    new TableCell(_expandButton),
                    new TableCell(_prevVersionButton),
                    new TableCell(_versionLabel),
                    new TableCell(_nextVersionButton),
                    new TableCell(null, true),
                    new TableCell(_runCodeButton),
                    new TableCell(_openWindowButton)
                )
            }
        };

        // The code view is read-only, uses a monospace font and does not wrap, so long generated
        // lines scroll sideways instead of breaking.
        _codeArea = new TextArea
        {
            ReadOnly = true,
            Font = new Font("Consolas", 10),
            Height = 150,
            Wrap = false,
            Visible = _viewModel.IsCodePanelExpanded,
            Text = _viewModel.CurrentCode
        };

        var codeSection = new StackLayout
        {
            Spacing = 2,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                codeToolbar,
                _codeArea
            }
        };

        // Chat web view
        _chatWebView = new ChatWebView(_viewModel, _timelineService);
        // Feedback, ask-user answers and background-task cancels from the web view are forwarded
        // straight to the view model.
        _chatWebView.FeedbackSubmitted += OnFeedbackSubmitted;
        _chatWebView.AskUserSubmitted += OnAskUserSubmitted;
        _chatWebView.BackgroundTaskCancelRequested += OnBackgroundTaskCancelRequested;

        // Status bar
        _statusBar = new ThinkingStatusBar();

        // Input area
        _inputArea = new TextArea { Height = 60, Text = _viewModel.InputText };
        _inputArea.TextChanged += OnInputTextChanged;
        _inputArea.KeyDown += OnInputKeyDown;

        // Buttons
        _sendButton = new Button { Text = "Send" };
        _sendButton.Click += OnSendClicked;

        _saveButton = new Button { Text = "Save" };
        _saveButton.Click += OnSaveClicked;

        // The starting state is taken from the command itself, and later changes arrive through
        // OnCancelCanExecuteChanged.
        _cancelButton = new Button { Text = "Cancel", Enabled = _viewModel.Cancel.CanExecute(null) };
        _cancelButton.Click += OnCancelClicked;

        var buttonRow = new TableLayout
        {
            Spacing = new Size(5, 0),
            Rows =
            {
                new TableRow(
                    new TableCell(_sendButton),
                    new TableCell(_saveButton),
                    new TableCell(null, true),
                    new TableCell(_cancelButton)
                )
            }
        };

        // The hint text matches the keys handled in OnInputKeyDown.
        var hintLabel = new Label
        {
            Text = "Enter: newline | Ctrl+Enter: Send | Esc: Cancel",
            TextColor = Colors.Gray
        };

        // Only the chat web view row scales in height, so the header, code section, status bar,
        // input and buttons keep their size as the window grows.
        return new Panel
        {
            Content = new TableLayout
            {
                Spacing = new Size(5, 5),
                Rows =
                {
                    new TableRow(new TableCell(headerRow, true)) { ScaleHeight = false },
                    new TableRow(new TableCell(codeSection, true)) { ScaleHeight = false },
                    new TableRow(new TableCell(new Panel { Padding = new Padding(0, 4, 0, 0), Content = _chatWebView }, true)) { ScaleHeight = true },
                    new TableRow(new TableCell(_statusBar, true)) { ScaleHeight = false },
                    new TableRow(new TableCell(_inputArea, true)) { ScaleHeight = false },
                    new TableRow(new TableCell(buttonRow, true)) { ScaleHeight = false },
                    new TableRow(new TableCell(hintLabel, true)) { ScaleHeight = false }
                }
            }
        };
    }

    // =====================
    // ViewModel event handlers
    // =====================

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Each property the view shows maps to one refresh method. The three version properties
        // share one refresh, and so do the two draft properties.
        switch (e.PropertyName)
        {
            case nameof(CommandViewModel.IsInChatMode):
                Application.Instance.Invoke(UpdateChatMode);
                break;

            case nameof(CommandViewModel.IsCodePanelExpanded):
                Application.Instance.Invoke(UpdateCodePanel);
                break;

            case nameof(CommandViewModel.StatusText):
                // This case updates the status bar directly, and it passes IsProcessing along with
                // the text.
                _statusBar.SetStatus(_viewModel.StatusText, _viewModel.IsProcessing);
                break;

            case nameof(CommandViewModel.IsProcessing):
                // HandleProcessingChanged is not passed to Invoke as a whole; only its button
                // update inside is.
                HandleProcessingChanged();
                break;

            case nameof(CommandViewModel.CommandNameInput):
                Application.Instance.Invoke(UpdateCommandNameInput);
                break;

            case nameof(CommandViewModel.ActiveCommandName):
                Application.Instance.Invoke(UpdateActiveCommandName);
                break;

            case nameof(CommandViewModel.CurrentCode):
                Application.Instance.Invoke(UpdateCurrentCode);
                break;

            case nameof(CommandViewModel.InputText):
                Application.Instance.Invoke(UpdateInputText);
                break;

            case nameof(CommandViewModel.VersionInfo):
            case nameof(CommandViewModel.CanGoPrev):
            case nameof(CommandViewModel.CanGoNext):
                Application.Instance.Invoke(UpdateVersionControls);
                break;

            case nameof(CommandViewModel.DraftCommandName):
            case nameof(CommandViewModel.HasDraft):
                Application.Instance.Invoke(UpdateDraftBanner);
                break;
        }
    }

    private void UpdateChatMode()
    {
        // The same check as in the constructor, so the shown panel always follows the latest
        // IsInChatMode.
        Content = _viewModel.IsInChatMode ? _chatPanel : _listPanel;
    }

    private void UpdateCodePanel()
    {
        _codeArea.Visible = _viewModel.IsCodePanelExpanded;
        _expandButton.Text = _viewModel.IsCodePanelExpanded ? "▲ Code" : "▼ Code";
    }

    private void HandleProcessingChanged()
    {
        // The status bar is stopped only when processing ends. Starting it is left to SetStatus,
        // which is called when StatusText changes.
        if (!_viewModel.IsProcessing)
        {
            _statusBar.Stop();
        }

        // Uses the same rule as the selection handler: Run is enabled only with a selected command
        // and no processing running.
        Application.Instance.Invoke(() =>
            _runSelectedButton.Enabled = _viewModel.SelectedCommand is not null && !_viewModel.IsProcessing);
    }

    private void OnCancelCanExecuteChanged(object? sender, EventArgs e)
    {
        // Keeps the Cancel button's Enabled state in step with the command's CanExecute.
        Application.Instance.Invoke(() => _cancelButton.Enabled = _viewModel.Cancel.CanExecute(null));
    }

    private void UpdateCommandNameInput()
    {
        // This comparison breaks a loop. Setting Text raises TextChanged, which writes the view
        // model, which raises PropertyChanged again; an equal value stops the round trip and keeps
        // the caret where it is.
        if (_nameInput.Text != _viewModel.CommandNameInput)
        {
            _nameInput.Text = _viewModel.CommandNameInput;
        }
    }

    private void UpdateActiveCommandName()
    {
        _headerLabel.Text = "Creating: " + _viewModel.ActiveCommandName;
    }

    private void UpdateCurrentCode()
    {
        _codeArea.Text = _viewModel.CurrentCode;
    }

    private void UpdateInputText()
    {
        // This is the same loop guard as for the name box, applied to the chat input and
        // InputText.
        if (_inputArea.Text != _viewModel.InputText)
        {
            _inputArea.Text = _viewModel.InputText;
        }
    }

    private void UpdateVersionControls()
    {
        _prevVersionButton.Enabled = _viewModel.CanGoPrev;
        _nextVersionButton.Enabled = _viewModel.CanGoNext;
        _versionLabel.Text = _viewModel.VersionInfo;
    }

    private void UpdateDraftBanner()
    {
        _resumeBanner.Visible = _viewModel.HasDraft;
        // The label text is updated even while the banner is hidden, so it is already correct when
        // HasDraft turns true.
        _resumeBannerLabel.Text = $"Draft: \"{_viewModel.DraftCommandName}\"";
    }

    // =====================
    // Save confirmation
    // =====================

    private void OnSaveRequested()
    {
        // Raised by the view model's save flow. The view checks the name against the store and
        // calls CompleteSave only when no other command uses it.
        var name = _viewModel.ActiveCommandName;

        // Passing EditingCommandId lets the check leave out the command being edited, so saving a
        // command under its own current name is not a conflict.
        if (_viewModel.CommandStore.NameExists(name, _viewModel.EditingCommandId))
        {
            // Name conflict — DO NOT call CompleteSave()
            MessageBox.Show(this,
                $"A command named '{name}' already exists.",
                "Error",
                MessageBoxType.Error);
            return;
        }

        _viewModel.CompleteSave();
    }

    // =====================
    // List panel handlers
    // =====================

    private void OnCommandsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Any change to the collection rebuilds the whole list on the UI thread instead of
        // applying the change item by item.
        Application.Instance.Invoke(RefreshCommandList);
    }

    private void RefreshCommandList()
    {
        // Items are added in the same order as Commands, and that lets the selection handler map a
        // list index straight back to a command.
        _commandList.Items.Clear();

        foreach (var cmd in _viewModel.Commands)
        {
            // A favorite gets a star prefix in its row text; for example, a favorite named Box
            // shows as "★ Box". Plain commands show their name only.
            var prefix = cmd.Favorite ? "★ " : "";
            _commandList.Items.Add(prefix + cmd.Name);
        }
    }

    private void OnCommandListSelectionChanged(object? sender, EventArgs e)
    {
        var index = _commandList.SelectedIndex;

        // An index outside Commands, including -1 when nothing is selected, clears
        // SelectedCommand. For example, with three commands, index 2 picks the third one and index
        // -1 picks none.
        _viewModel.SelectedCommand = index >= 0 && index < _viewModel.Commands.Count
            ? _viewModel.Commands[index]
            : null;

        var hasSelection = _viewModel.SelectedCommand is not null;
        _deleteButton.Enabled = hasSelection;
        _runSelectedButton.Enabled = hasSelection && !_viewModel.IsProcessing;
        _editButton.Enabled = hasSelection;
        _favoriteButton.Enabled = hasSelection;
        // The button shows a filled star for a favorite and an empty star otherwise. It shows an
        // empty star when nothing is selected, because null is not equal to true.
        _favoriteButton.Text = _viewModel.SelectedCommand?.Favorite == true ? "★" : "☆";
    }

    private void OnCommandListDoubleClicked(object? sender, MouseEventArgs e)
    {
        // Double-clicking a row does the same as the Edit button.
        if (_viewModel.Edit.CanExecute(null))
        {
            _viewModel.Edit.Execute(null);
        }
    }

    private void OnNameInputTextChanged(object? sender, EventArgs e)
    {
        // Writes back only on a real difference, the other half of the guard in
        // UpdateCommandNameInput.
        if (_viewModel.CommandNameInput != _nameInput.Text)
        {
            _viewModel.CommandNameInput = _nameInput.Text;
        }
    }

    private void OnCreateClicked(object? sender, EventArgs e)
    {
        if (_viewModel.Create.CanExecute(null))
        {
            _viewModel.Create.Execute(null);
        }
    }

    private void OnDeleteClicked(object? sender, EventArgs e)
    {
        // Returns without asking when the command can't run or nothing is selected, so the dialog
        // below can always name a command.
        if (!_viewModel.Delete.CanExecute(null) || _viewModel.SelectedCommand is null)
        {
            return;
        }

        var result = MessageBox.Show(this,
            $"'{_viewModel.SelectedCommand.Name}' command will be permanently deleted and cannot be undone.\nAre you sure?",
            "Delete Command",
            MessageBoxButtons.YesNo,
            MessageBoxType.Warning,
            MessageBoxDefaultButton.Default);

        // Any answer except Yes, including closing the dialog, leaves the command in place.
        if (result == DialogResult.Yes)
        {
            _viewModel.Delete.Execute(null);
        }
    }

    private void OnRunSelectedClicked(object? sender, EventArgs e)
    {
        if (_viewModel.RunSelected.CanExecute(null))
        {
            _viewModel.RunSelected.Execute(null);
        }
    }

    private void OnEditClicked(object? sender, EventArgs e)
    {
        if (_viewModel.Edit.CanExecute(null))
        {
            _viewModel.Edit.Execute(null);
        }
    }

    private void OnFavoriteClicked(object? sender, EventArgs e)
    {
        // Toggling changes a field on an existing item. That need not raise CollectionChanged, so
        // the button glyph and the list's star prefix are refreshed here directly.
        if (_viewModel.ToggleFavorite.CanExecute(null))
        {
            _viewModel.ToggleFavorite.Execute(null);
        }

        _favoriteButton.Text = _viewModel.SelectedCommand?.Favorite == true ? "★" : "☆";
        // Rebuilding clears and refills the items, which may reset the list's selection.
        RefreshCommandList();
    }

    private void OnResumeDraftClicked(object? sender, EventArgs e)
    {
        if (_viewModel.ResumeDraft.CanExecute(null))
        {
            _viewModel.ResumeDraft.Execute(null);
        }
    }

    private void OnDiscardDraftClicked(object? sender, EventArgs e)
    {
        if (_viewModel.DiscardDraftCommand.CanExecute(null))
        {
            _viewModel.DiscardDraftCommand.Execute(null);
        }
    }

    private void OnCommandSaved(CommandSummary cmd)
    {
        // Sent whenever the view model reports a saved command, whether it is new or edited.
        _registrar.RegisterCommand(cmd);
    }

    private void OnCommandDeleted(CommandSummary cmd)
    {
        _registrar.UnregisterCommand(cmd);
    }

    private void OnCommandRenamed(CommandSummary cmd, string oldName)
    {
        // The old name is passed along with the updated command, so the registrar can find the
        // entry it registered under that name.
        _registrar.UpdateCommandName(cmd, oldName);
    }

    // =====================
    // Chat panel handlers
    // =====================

    private void OnFeedbackSubmitted(string turnId, bool positive)
    {
        // Only the positive or negative flag reaches the view model; the turn id is not passed on.
        _viewModel.HandleFeedback(positive);
    }

    private void OnAskUserSubmitted(AskUserSelectionResponse response)
    {
        _viewModel.HandleAskUserSelection(response);
    }

    private void OnBackgroundTaskCancelRequested(Guid taskId)
    {
        // The returned task is discarded, so the handler returns at once and does not wait for the
        // cancel to finish.
        _ = _viewModel.CancelBackgroundTaskAsync(taskId);
    }

    private void OnBackClicked(object? sender, EventArgs e)
    {
        // Runs without a CanExecute check.
        _viewModel.Back.Execute(null);
    }

    private void OnRenameClicked(object? sender, EventArgs e)
    {
        // The dialog is given the store so it can check names itself; a null result means the user
        // dismissed it, and nothing changes.
        var newName = new RenameCommandDialog(
            _viewModel.EditingCommandId ?? Guid.Empty,
            _viewModel.ActiveCommandName,
            _viewModel.CommandStore)
            .ShowModal(this);

        if (newName is not null)
        {
            _viewModel.CompleteRename(newName);
        }
    }

    private void OnExpandClicked(object? sender, EventArgs e)
    {
        // Runs without a CanExecute check. The button text and code visibility then follow through
        // the IsCodePanelExpanded notification.
        _viewModel.ToggleCodePanel.Execute(null);
    }

    private void OnPrevVersionClicked(object? sender, EventArgs e)
    {
        if (_viewModel.PrevVersion.CanExecute(null))
        {
            _viewModel.PrevVersion.Execute(null);
        }
    }

    private void OnNextVersionClicked(object? sender, EventArgs e)
    {
        if (_viewModel.NextVersion.CanExecute(null))
        {
            _viewModel.NextVersion.Execute(null);
        }
    }

    private void OnRunCodeClicked(object? sender, EventArgs e)
    {
        if (_viewModel.RunCode.CanExecute(null))
        {
            _viewModel.RunCode.Execute(null);
        }
    }

    private void OnOpenWindowClicked(object? sender, EventArgs e)
    {
        // Does nothing when there is no code yet, so no empty viewer opens.
        if (!string.IsNullOrEmpty(_viewModel.CurrentCode))
        {
            new CodeViewerDialog(_viewModel.CurrentCode, $"Code: {_viewModel.ActiveCommandName}")
                .ShowModal(this);
        }
    }

    private void OnInputTextChanged(object? sender, EventArgs e)
    {
        // This is the view-to-model half of the InputText loop guard.
        if (_viewModel.InputText != _inputArea.Text)
        {
            _viewModel.InputText = _inputArea.Text;
        }
    }

    private void OnInputKeyDown(object? sender, KeyEventArgs e)
    {
        // Escape is consumed only when cancelling is possible; otherwise the key passes on to the
        // text area.
        if (e.Key == Keys.Escape && _viewModel.Cancel.CanExecute(null))
        {
            e.Handled = true;
            _viewModel.Cancel.Execute(null);
        }
        else if (e.Key == Keys.Enter && e.Modifiers == Keys.Control)
        {
            // Marked handled even when Send can't execute, so Ctrl+Enter never adds a newline to
            // the input.
            e.Handled = true;
            if (_viewModel.Send.CanExecute(null))
            {
                _viewModel.Send.Execute(null);
            }
        }
    }

    private void OnSendClicked(object? sender, EventArgs e)
    {
        if (_viewModel.Send.CanExecute(null))
        {
            _viewModel.Send.Execute(null);
        }
    }

    private void OnSaveClicked(object? sender, EventArgs e)
    {
        if (_viewModel.Save.CanExecute(null))
        {
            _viewModel.Save.Execute(null);
        }
    }

    private void OnCancelClicked(object? sender, EventArgs e)
    {
        // Runs without a CanExecute check; the button is meant to be disabled when the command
        // can't execute.
        _viewModel.Cancel.Execute(null);
    }

    // =====================
    // Cleanup
    // =====================

    protected override void Dispose(bool disposing)
    {
        // Detaches the handlers attached by name in the constructor and the Build methods. This
        // keeps the view model and web view from calling into a disposed view.
        if (disposing)
        {
            // ViewModel events
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel.Cancel.CanExecuteChanged -= OnCancelCanExecuteChanged;
            _viewModel.SaveRequested -= OnSaveRequested;
            _viewModel.Commands.CollectionChanged -= OnCommandsCollectionChanged;
            _viewModel.CommandSaved -= OnCommandSaved;
            _viewModel.CommandDeleted -= OnCommandDeleted;
            _viewModel.CommandRenamed -= OnCommandRenamed;

            // List panel controls
            _nameInput.TextChanged -= OnNameInputTextChanged;
            _createButton.Click -= OnCreateClicked;
            _deleteButton.Click -= OnDeleteClicked;
            _runSelectedButton.Click -= OnRunSelectedClicked;
            _editButton.Click -= OnEditClicked;
            _favoriteButton.Click -= OnFavoriteClicked;
            _commandList.SelectedIndexChanged -= OnCommandListSelectionChanged;
            _commandList.MouseDoubleClick -= OnCommandListDoubleClicked;

            // Chat panel controls
            _backButton.Click -= OnBackClicked;
            _renameButton.Click -= OnRenameClicked;
            _expandButton.Click -= OnExpandClicked;
            _prevVersionButton.Click -= OnPrevVersionClicked;
            _nextVersionButton.Click -= OnNextVersionClicked;
            _runCodeButton.Click -= OnRunCodeClicked;
            _openWindowButton.Click -= OnOpenWindowClicked;
            _inputArea.TextChanged -= OnInputTextChanged;
            _inputArea.KeyDown -= OnInputKeyDown;
            _sendButton.Click -= OnSendClicked;
            _saveButton.Click -= OnSaveClicked;
            _cancelButton.Click -= OnCancelClicked;

            // Chat web view events
            _chatWebView.FeedbackSubmitted -= OnFeedbackSubmitted;
            _chatWebView.AskUserSubmitted -= OnAskUserSubmitted;
            _chatWebView.BackgroundTaskCancelRequested -= OnBackgroundTaskCancelRequested;

            // ViewModel
            _viewModel.Dispose();
        }

        // Called on both paths so the Eto panel always releases its own resources.
        base.Dispose(disposing);
    }
}
