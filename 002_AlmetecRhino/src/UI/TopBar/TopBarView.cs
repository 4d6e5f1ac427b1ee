/*
 * Shows the view model's status text, credit balance and auth button text in one horizontal row
 * and keeps them in sync. Property-change notifications are marshalled onto the UI thread and
 * mapped by name to the one control each one affects. Clicks on the credit label and the auth
 * button execute the matching view model commands. A LoginRequested event opens a modal
 * LoginDialog. Dispose detaches all four handlers.
 */
using System;
using System.ComponentModel;

using Eto.Drawing;
using Eto.Forms;

using Almetec.Core.ViewModels;
using Almetec.Rhino.UI.Dialogs;

namespace Almetec.Rhino.UI.TopBar;

/// <summary>
/// Top bar with status label, credit display, and auth button.
/// </summary>
public class TopBarView : Panel
{
    private readonly TopBarViewModel _viewModel;
    private readonly Label _statusLabel;
    private readonly Label _creditLabel;
    private readonly Button _authButton;

    public TopBarView(TopBarViewModel viewModel)
    {
        _viewModel = viewModel;
        // The subscriptions are made before the controls read their initial values from the view
        // model.
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        _viewModel.LoginRequested += OnLoginRequested;

        _statusLabel = new Label
        {
            Text = viewModel.StatusText,
            TextColor = Colors.Gray,
            VerticalAlignment = VerticalAlignment.Center
        };

        // Appends "c" to the credit text, so a CreditText of "120" displays as "120c". The text
        // turns red when IsLowCredit is true and dim gray otherwise.
        _creditLabel = new Label
        {
            Text = $"{viewModel.CreditText}c",
            ToolTip = "Credit balance",
            TextColor = viewModel.IsLowCredit ? Colors.Red : Colors.DimGray,
            Font = new Font(SystemFont.Default, 9),
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            Cursor = Cursors.Pointer,
            Width = 60,
        };
        // MouseDown serves as the click handler for this label, so any mouse button triggers the
        // credit command.
        _creditLabel.MouseDown += OnCreditClicked;

        _authButton = new Button
        {
            Text = viewModel.AuthButtonText
        };
        _authButton.Click += OnAuthClicked;

        // Only the status label expands to fill the row; the credit label keeps its 60-unit width
        // and the button keeps its natural size.
        Content = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Padding = new Padding(0, 3, 0, 3),
            Items =
            {
                new StackLayoutItem(_statusLabel, expand: true),
                new StackLayoutItem(_creditLabel, expand: false),
                new StackLayoutItem(_authButton, expand: false)
            }
        };
    }

    private void OnViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Invoke runs the update on the UI thread, so notifications raised from a background
        // thread still update the controls.
        Application.Instance.Invoke(() =>
        {
            // Property names without a case are ignored. CreditText and IsLowCredit are separate
            // notifications, so the credit text and its colour update independently.
            switch (e.PropertyName)
            {
                case nameof(TopBarViewModel.StatusText):
                    _statusLabel.Text = _viewModel.StatusText;
                    break;
                case nameof(TopBarViewModel.CreditText):
                    _creditLabel.Text = $"{_viewModel.CreditText}c";
                    break;
                case nameof(TopBarViewModel.IsLowCredit):
                    _creditLabel.TextColor = _viewModel.IsLowCredit ? Colors.Red : Colors.DimGray;
                    break;
                case nameof(TopBarViewModel.AuthButtonText):
                    _authButton.Text = _viewModel.AuthButtonText;
                    break;
            }
        });
    }

    private void OnLoginRequested(object sender, EventArgs e)
    {
        var dialog = new LoginDialog(_viewModel);
        // ShowModal blocks until the login dialog is closed. The dialog receives the same view
        // model.
        dialog.ShowModal(this);
    }

    private void OnCreditClicked(object sender, MouseEventArgs e)
    {
        // Executes the command with a null parameter; the click details are not passed on.
        _viewModel.CreditClickCommand.Execute(null);
    }

    private void OnAuthClicked(object sender, EventArgs e)
    {
        _viewModel.AuthCommand.Execute(null);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _viewModel.LoginRequested -= OnLoginRequested;
            _creditLabel.MouseDown -= OnCreditClicked;
            _authButton.Click -= OnAuthClicked;
        }

        base.Dispose(disposing);
    }
}
