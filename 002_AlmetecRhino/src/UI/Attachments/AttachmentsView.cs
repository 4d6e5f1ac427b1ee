/*
 * Shows the attachment strip above the chat input, made of a row of removable chips for mentioned
 * objects, images and allowed folders above a row of buttons that add to them. The buttons gather
 * input from the Rhino selection or from file and folder dialogs and pass it to the
 * AttachmentsViewModel; the view never edits the attachment lists directly. When the view model
 * reports a change to HasAttachments or HasMentionedItems, UpdateDisplay rebuilds every chip from
 * the current lists and raises AttachmentsChanged. Dispose detaches the handlers attached in the
 * constructor.
 */
using System.ComponentModel;
using System.IO;
using Eto.Drawing;
using Eto.Forms;
using Almetec.Core.Models.Api;
using Almetec.Core.ViewModels;
using Almetec.Rhino.UI.Common;

namespace Almetec.Rhino.UI.Attachments;

/// <summary>
/// UI component for managing images and allowed folders.
/// Similar to VS Code's attachment buttons + preview row.
///
/// Layout:
/// [chip1][chip2][chip3]                       <- preview row (mentions, images, folders)
/// [@mention] [capture] [upload] [allow] [X]   <- buttons row
/// </summary>
public class AttachmentsView : Panel
{
    private readonly AttachmentsViewModel _viewModel;
    private readonly Button _mentionButton;
    private readonly Button _captureButton;
    private readonly Button _uploadButton;
    private readonly Button _allowButton;
    private readonly Button _clearButton;

    // Preview panel - shared between mentions, images and folders
    private readonly StackLayout _previewPanel;

    // Two rows: buttons row and preview row
    public StackLayout ButtonsRow { get; }
    public StackLayout PreviewRow { get; }

    /// <summary>
    /// Raised after every chip rebuild, carrying the current value of HasAttachments.
    /// </summary>
    public event Action<bool>? AttachmentsChanged;

    public AttachmentsView(AttachmentsViewModel viewModel)
    {
        this._viewModel = viewModel;

        _mentionButton = new Button { Text = "@ Mention", ToolTip = "Mention selected objects", Width = 70, Height = 24 };
        _captureButton = new Button { Text = "Capture", ToolTip = "Capture current viewport", Width = 60, Height = 24 };
        _uploadButton = new Button { Text = "Upload", ToolTip = "Upload image or PDF", Width = 60, Height = 24 };
        _allowButton = new Button { Text = "Allow", ToolTip = "Allow folder access", Width = 55, Height = 24 };
        // Hidden at first; UpdateDisplay shows it whenever HasAttachments is true.
        _clearButton = new Button { Text = "X", ToolTip = "Clear all", Width = 24, Height = 24, Visible = false };

        _mentionButton.Click += OnMentionClicked;
        _captureButton.Click += OnCaptureClicked;
        _uploadButton.Click += OnUploadClicked;
        _allowButton.Click += OnAllowClicked;
        _clearButton.Click += OnClearClicked;

        // The constructor never calls UpdateDisplay, so chips appear only after the first relevant
        // property change.
        this._viewModel.PropertyChanged += OnViewModelPropertyChanged;

        // Buttons row - shrink to content size
        ButtonsRow = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            Padding = new Padding(0, 2),
            Items =
            {
                new StackLayoutItem(_mentionButton, expand: false),
                new StackLayoutItem(_captureButton, expand: false),
                new StackLayoutItem(_uploadButton, expand: false),
                new StackLayoutItem(_allowButton, expand: false),
                new StackLayoutItem(_clearButton, expand: false)
            }
        };

        // Preview row - expands to fill remaining width
        _previewPanel = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            VerticalContentAlignment = VerticalAlignment.Center
        };

        // The preview panel is given expand set to true, so the chips can use all the remaining
        // width.
        PreviewRow = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Padding = new Padding(0, 2),
            VerticalContentAlignment = VerticalAlignment.Center,
            Items =
            {
                new StackLayoutItem(_previewPanel, expand: true)
            }
        };

        // Main content - stacks rows vertically
        var rowsStack = new StackLayout
        {
            Orientation = Orientation.Vertical,
            Spacing = 2,
            Items =
            {
                new StackLayoutItem(PreviewRow, expand: false),
                new StackLayoutItem(ButtonsRow, expand: false)
            }
        };

        Content = rowsStack;
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only these two property names trigger a rebuild; changes reported under any other name
        // do not redraw the chips.
        if (e.PropertyName is nameof(AttachmentsViewModel.HasAttachments) or nameof(AttachmentsViewModel.HasMentionedItems))
        {
            UpdateDisplay();
        }
    }

    private void OnMentionClicked(object? sender, EventArgs e)
    {
        // Fully qualified with global::, because inside the Almetec.Rhino namespace the bare name
        // Rhino would resolve to Almetec.Rhino.
        var doc = global::Rhino.RhinoDoc.ActiveDoc;
        if (doc == null) return;

        // Takes the currently selected objects, excluding lights and grips, and records each one's
        // id, object type and layer name; the layer name is null when the layer lookup returns
        // null.
        var items = doc.Objects.GetSelectedObjects(false, false)
            .Select(obj => new MentionedObject
            {
                Guid = obj.Id.ToString(),
                Type = obj.ObjectType.ToString(),
                Layer = doc.Layers[obj.Attributes.LayerIndex]?.Name
            })
            .Cast<MentionedItem>()
            .ToList();

        // With nothing selected the click does nothing, so any existing mentions are left in place
        // rather than cleared.
        if (items.Count == 0)
        {
            return;
        }

        this._viewModel.SetMentionedItems(items);
    }

    private void OnCaptureClicked(object? sender, EventArgs e)
    {
        _viewModel.CaptureViewportCommand.Execute(null);
    }

    private void OnUploadClicked(object? sender, EventArgs e)
    {
        // When the image limit is reached the click returns before any dialog opens.
        if (!_viewModel.CanAddMoreImages)
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = "Select Image or PDF",
            MultiSelect = true,
            Filters = { new FileFilter("Supported Files", ".png", ".jpg", ".jpeg", ".pdf") }
        };

        if (dialog.ShowDialog(null) != DialogResult.Ok)
        {
            return;
        }

        // All chosen paths are handed to the view model in one call.
        this._viewModel.LoadFiles(dialog.Filenames);
    }

    private void OnAllowClicked(object? sender, EventArgs e)
    {
        if (!this._viewModel.CanAddMoreFolders)
        {
            return;
        }

        var dialog = new SelectFolderDialog { Title = "Select folder to allow LLM read access" };

        if (dialog.ShowDialog(null) != DialogResult.Ok)
        {
            return;
        }

        this._viewModel.AddAllowedFolder(dialog.Directory);
    }

    private void OnClearClicked(object? sender, EventArgs? e)
    {
        _viewModel.ClearAllCommand.Execute(null);
    }

    private void UpdateDisplay()
    {
        _previewPanel.Items.Clear();

        // Mentioned items summary chip
        if (_viewModel.HasMentionedItems)
        {
            // Builds one summary per category in order of first appearance; for example, two items
            // in category "Curve" and one in "Brep" produce "2 curve(s), 1 brep(s)".
            var groupSummary = string.Join(", ", _viewModel.MentionedItems
                .GroupBy(m => m.Category)
                .Select(g => $"{g.Count()} {g.Key.ToLowerInvariant()}(s)"));

            var chip = CreateChip(groupSummary, Colors.DarkSlateBlue,
                () => _viewModel.SetMentionedItems(new List<MentionedItem>()));
            _previewPanel.Items.Add(new StackLayoutItem(chip, expand: false));
        }

        // Images as chips
        var images = _viewModel.Images.ToList();
        foreach (var img in images)
        {
            // Viewport captures are labelled "Viewport"; other images show their file name, or
            // "Image" when the name is null, passed through TruncateLabel.
            var label = img.Source != Core.Enums.AttachmentSource.Viewport
                ? TruncateLabel(img.FileName ?? "Image")
                : "Viewport";
            var chip = CreateChip(label, Colors.DarkGray,
                () => _viewModel.RemoveImageCommand.Execute(img));
            _previewPanel.Items.Add(new StackLayoutItem(chip, expand: false));
        }

        // Folders as chips
        var folders = _viewModel.AllowedFolders.ToList();
        foreach (var folderPath in folders)
        {
            var label = TruncateFolderPath(folderPath);

            var chip = CreateChip(label, Colors.DarkSlateGray,
                () => _viewModel.RemoveFolderCommand.Execute(folderPath));
            _previewPanel.Items.Add(new StackLayoutItem(chip, expand: false));
        }

        _clearButton.Visible = _viewModel.HasAttachments;
        _mentionButton.Text = _viewModel.HasMentionedItems ? "@ Update" : "@ Mention";

        AttachmentsChanged?.Invoke(_viewModel.HasAttachments);
    }

    /// <summary>
    /// The chip does not remove itself when clicked; onRemove tells the view model, and the chip
    /// disappears when the resulting property change triggers UpdateDisplay.
    /// </summary>
    private static Control CreateChip(string text, Color bgColor, Action onRemove)
    {
        var panel = new StackLayout
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            BackgroundColor = bgColor,
            Padding = new Padding(4, 2)
        };

        var label = new Label
        {
            Text = text,
            TextColor = Colors.White,
            Font = new Font(SystemFont.Default, 9),
            VerticalAlignment = VerticalAlignment.Center
        };

        var removeBtn = new Button
        {
            Text = "x",
            Width = 20,
            Height = 20
        };
        removeBtn.Click += (_, _) => onRemove();

        panel.Items.Add(new StackLayoutItem(label, expand: false));
        panel.Items.Add(new StackLayoutItem(removeBtn, expand: false));

        return panel;
    }

    private static string TruncateLabel(string label)
    {
        // Max 15 chars visible, truncate with ellipsis
        if (label.Length <= 15)
        {
            return label;
        }

        // For example, "screenshot_final.png" has 20 characters and becomes "screenshot_f...",
        // which is 12 characters plus 3 for the ellipsis, 15 in total.
        return label[..12] + "...";
    }

    private static string TruncateFolderPath(string path)
    {
        // Path.GetFileName returns an empty string for a path that ends in a separator, so the
        // full path is used as the label instead.
        var folderName = Path.GetFileName(path);
        if (string.IsNullOrEmpty(folderName))
        {
            folderName = path;
        }

        // Truncate to 20 chars
        if (folderName.Length <= 20)
        {
            return folderName;
        }

        // Keeps 17 characters plus the ellipsis, so a truncated label is exactly 20 characters
        // long.
        return folderName[..17] + "...";
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
            _mentionButton.Click -= OnMentionClicked;
            _captureButton.Click -= OnCaptureClicked;
            _uploadButton.Click -= OnUploadClicked;
            _allowButton.Click -= OnAllowClicked;
            _clearButton.Click -= OnClearClicked;
        }
        base.Dispose(disposing);
    }
}
