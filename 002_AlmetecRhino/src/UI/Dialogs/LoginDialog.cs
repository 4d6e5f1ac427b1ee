/*
 * Collects an email and password, calls the view model's LoginAsync, and closes on a successful
 * result, leaving that result in Result for the caller. A failed result or an exception keeps the
 * dialog open and shows the message in the red status label. The Login button is disabled while
 * the call is pending. Cancel closes without a new login call, the sign-up link opens a web page
 * through BrowserHelper, and OnShown centers the window on the screen under the mouse.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Almetec.Core.Helpers;
using Almetec.Core.Models.Api;
using Almetec.Core.ViewModels;

namespace Almetec.Rhino.UI.Dialogs
{
    /// <summary>
    /// Dialog for user login with email and password.
    /// </summary>
    public class LoginDialog : Dialog
    {
        private readonly TopBarViewModel _viewModel;
        private readonly TextBox _emailBox;
        private readonly PasswordBox _passwordBox;
        private readonly Button _loginButton;
        private readonly Button _cancelButton;
        private readonly LinkButton _signUpLink;
        private readonly Label _statusLabel;

        /// <summary>
        /// Result of the login attempt. Null if cancelled.
        /// </summary>
        public LoginResult? Result { get; private set; }

        public LoginDialog(TopBarViewModel viewModel)
        {
            _viewModel = viewModel;

            Title = "Almetec Login";
            Padding = new Padding(20);
            // A width floor of 350 with a height of 0 leaves the height free to follow the
            // content.
            MinimumSize = new Size(350, 0);
            Resizable = false;

            // Email field
            _emailBox = new TextBox
            {
                PlaceholderText = "email@example.com",
                Height = 25
            };

            // Password field
            _passwordBox = new PasswordBox
            {
                Height = 25
            };

            // Buttons
            _loginButton = new Button { Text = "Login", Size = new Size(80, 28) };
            _cancelButton = new Button { Text = "Cancel", Size = new Size(80, 28) };

            // Sign up link
            _signUpLink = new LinkButton { Text = "Sign up" };

            // Status label for errors
            _statusLabel = new Label
            {
                Text = " ",
                TextColor = Colors.Red,
                Height = 20
            };

            // Wire up events
            _loginButton.Click += OnLoginClicked;
            _cancelButton.Click += OnCancelClicked;
            _signUpLink.Click += OnSignUpClicked;
            // Centering is hooked to Shown so it runs when the dialog appears, using the size it
            // has at that point.
            Shown += OnShown;

            // Build layout
            var mainLayout = new TableLayout
            {
                Spacing = new Size(0, 12),
                Rows =
                {
                    new TableRow(
                        new TableCell(CreateFieldGroup("Email", _emailBox))
                    ),
                    new TableRow(
                        new TableCell(CreateFieldGroup("Password", _passwordBox))
                    ),
                    new TableRow(
                        new TableCell(_statusLabel)
                    ),
                    new TableRow(
                        new TableCell(new StackLayout
                        {
                            Orientation = Orientation.Horizontal,
                            HorizontalContentAlignment = HorizontalAlignment.Right,
                            Spacing = 10,
                            Items =
                            {
                                _loginButton,
                                _cancelButton
                            }
                        })
                    ),
                    new TableRow(
                        new TableCell(new StackLayout
                        {
                            Orientation = Orientation.Horizontal,
                            HorizontalContentAlignment = HorizontalAlignment.Center,
                            Spacing = 5,
                            Items =
                            {
                                new Label { Text = "Don't have an account?" },
                                _signUpLink
                            }
                        })
                    )
                }
            };

            Content = mainLayout;
            // With these set, Enter runs the Login handler and Escape runs the Cancel handler.
            DefaultButton = _loginButton;
            AbortButton = _cancelButton;
        }

        /// <summary>
        /// Because this is an async void event handler, an exception from LoginAsync is caught
        /// below and shown in the status label instead of escaping the handler.
        /// </summary>
        private async void OnLoginClicked(object? sender, EventArgs e)
        {
            // The email is trimmed, but the password is taken as typed, so leading or trailing
            // spaces stay part of it.
            var email = _emailBox.Text?.Trim();
            var password = _passwordBox.Text;

            // An email made only of whitespace becomes empty after trimming and is rejected here
            // before any call is made.
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                _statusLabel.Text = "Please enter email and password.";
                return;
            }

            // Disabling Login prevents a second request while the first is awaiting; the finally
            // block re-enables it on every path.
            _loginButton.Enabled = false;
            _statusLabel.Text = "Logging in...";
            _statusLabel.TextColor = Colors.Gray;

            try
            {
                Result = await _viewModel.LoginAsync(email, password);

                // Result is assigned before this check, so a failed attempt also leaves its
                // LoginResult in Result.
                if (Result.Success)
                {
                    Close();
                }
                else
                {
                    _statusLabel.Text = Result.ErrorMessage ?? "Login failed";
                    _statusLabel.TextColor = Colors.Red;
                }
            }
            catch (Exception ex)
            {
                // An exception leaves Result as it was before this attempt and shows only the
                // exception's message.
                _statusLabel.Text = ex.Message;
                _statusLabel.TextColor = Colors.Red;
            }
            finally
            {
                _loginButton.Enabled = true;
            }
        }

        private void OnCancelClicked(object? sender, EventArgs e)
        {
            Close();
        }

        private void OnSignUpClicked(object? sender, EventArgs e)
        {
            BrowserHelper.OpenUrl("https://signup.example");
        }

        private void OnShown(object? sender, EventArgs e)
        {
            // Center dialog on the screen where the mouse currently is.
            var mouse = Mouse.Position;
            // Falls back to the primary screen when no screen contains the mouse point. If neither
            // exists, the dialog keeps its default position.
            var screen = Screen.FromPoint(mouse) ?? Screen.PrimaryScreen;
            if (screen == null) return;

            var workingArea = screen.WorkingArea;
            var dlgSize = Size;
            // Example: for a working area at (0,0) of 1920 by 1040 and a 350 by 260 dialog,
            // Location becomes (785, 390). Adding Left and Top carries a monitor's offset origin
            // into the result.
            Location = new Point(
                (int)(workingArea.Left + (workingArea.Width - dlgSize.Width) / 2),
                (int)(workingArea.Top + (workingArea.Height - dlgSize.Height) / 2));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The handlers attached in the constructor are detached before base disposal.
                _loginButton.Click -= OnLoginClicked;
                _cancelButton.Click -= OnCancelClicked;
                _signUpLink.Click -= OnSignUpClicked;
                Shown -= OnShown;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a two-row table with the caption above the input; scaleWidth lets the input
        /// stretch across the cell width.
        /// </summary>
        private static TableLayout CreateFieldGroup(string labelText, Control input)
        {
            return new TableLayout
            {
                Spacing = new Size(0, 4),
                Rows =
                {
                    new TableRow(
                        new TableCell(new Label { Text = labelText })
                    ),
                    new TableRow(
                        new TableCell(input, scaleWidth: true)
                    )
                }
            };
        }
    }
}
