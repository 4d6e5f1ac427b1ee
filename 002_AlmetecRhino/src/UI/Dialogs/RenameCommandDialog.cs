/*
 * Asks for a new command name, validates it, and closes with that name, or with null when
 * cancelled or left unchanged. Validation trims the text, rejects empty names and names containing
 * a space, treats an ordinally equal name as no change, and asks ICommandStore.NameExists whether
 * the name is taken before closing. Enter and Escape pressed in the text box run the same rename
 * and cancel paths as the buttons.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using Almetec.Core.Services;

namespace Almetec.Rhino.UI.Dialogs
{
    /// <summary>
    /// Dialog for renaming a command. Returns the new name if confirmed, null if cancelled.
    /// </summary>
    public class RenameCommandDialog : Dialog<string?>
    {
        private readonly TextBox _nameTextBox;
        private readonly Label _errorLabel;
        private readonly Guid _commandId;
        private readonly string _currentName;
        private readonly ICommandStore _commandStorage;

        public RenameCommandDialog(Guid commandId, string currentName, ICommandStore commandStorage)
        {
            _commandId = commandId;
            _currentName = currentName;
            _commandStorage = commandStorage;
            Title = "Rename Command";
            MinimumSize = new Size(350, 180);
            Resizable = false;
            Padding = new Padding(16);

            _nameTextBox = new TextBox { Text = currentName, PlaceholderText = "Enter new command name..." };
            // Selecting all of the prefilled name lets typing replace it outright.
            _nameTextBox.SelectAll();
            _nameTextBox.KeyDown += OnKeyDown;

            _errorLabel = new Label
            {
                TextColor = Colors.Red,
                Visible = false
            };

            var renameButton = new Button { Text = "Rename" };
            renameButton.Click += OnRenameClicked;

            var cancelButton = new Button { Text = "Cancel" };
            cancelButton.Click += (_, _) => Close(null);

            var layout = new StackLayout
            {
                Spacing = 12,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    new StackLayoutItem(new Label { Text = "Name" }, expand: false),
                    new StackLayoutItem(_nameTextBox, expand: false),
                    new StackLayoutItem(_errorLabel, expand: false),
                    new StackLayoutItem(new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Items =
                        {
                            new StackLayoutItem(null, expand: true),
                            renameButton,
                            cancelButton
                        }
                    }, expand: false)
                }
            };

            Content = layout;
            DefaultButton = renameButton;
            AbortButton = cancelButton;
        }

        private void OnKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Keys.Enter)
            {
                // Marking the key handled stops it from being processed further after the rename
                // runs here.
                e.Handled = true;
                OnRenameClicked(sender, e);
            }
            else if (e.Key == Keys.Escape)
            {
                e.Handled = true;
                Close(null);
            }
        }

        private void OnRenameClicked(object? sender, EventArgs e)
        {
            var newName = _nameTextBox.Text?.Trim();
            // Example: "  beam " becomes "beam", while text of only spaces trims to empty and gets
            // this error.
            if (string.IsNullOrEmpty(newName))
            {
                ShowError("Name is required.");
                return;
            }

            if (newName.Contains(' '))
            {
                ShowError("Command name cannot contain spaces.");
                return;
            }

            // Ordinal comparison means a case-only change such as "Beam" to "beam" counts as a
            // rename and goes on to the duplicate check. An identical name closes with null, the
            // same result as cancel.
            if (string.Equals(newName, _currentName, StringComparison.Ordinal))
            {
                Close(null);
                return;
            }

            // Check for duplicates
            if (_commandStorage.NameExists(newName, _commandId != Guid.Empty ? _commandId : null))
            {
                // NameExists receives the candidate name and the command's id, or null when the id
                // is Guid.Empty. A true result keeps the dialog open with this error.
                ShowError("A command with this name already exists.");
                return;
            }

            Close(newName);
        }

        private void ShowError(string message)
        {
            // The error label starts hidden and becomes visible on the first failure. It is never
            // hidden again, since every success path closes the dialog.
            _errorLabel.Text = message;
            _errorLabel.Visible = true;
        }
    }
}
