using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Almetec.Core.Helpers;

namespace Almetec.Rhino.UI.Dialogs
{
    /// <summary>
    /// A dialog for viewing code/script with syntax highlighting and copy functionality.
    /// </summary>
    public class CodeViewerDialog : Dialog
    {
        public CodeViewerDialog(string code, string title = "Code Viewer", bool? isDarkMode = null)
        {
            // A null code becomes an empty string, so the viewer and the copy handler never see
            // null.
            var currentCode = code ?? string.Empty;

            Title = title;
            MinimumSize = new Size(600, 500);
            Size = new Size(800, 600);
            Resizable = true;

            // Use passed theme, or detect it, default to dark if detection fails
            bool dark = isDarkMode ?? DetectDarkTheme();
            BackgroundColor = dark ? Color.FromArgb(30, 30, 30) : Color.FromArgb(245, 245, 245);

            // Try to create WebView for highlighted view, fallback to TextArea
            Control codeView;
            // If the WebView cannot be created, the read-only TextArea below shows the same code
            // without highlighting.
            if (TryCreateWebView(out var webView) && webView != null)
            {
                webView.LoadHtml(CodeHighlighter.GenerateHtml(currentCode, dark));
                codeView = webView;
            }
            else
            {
                // Fallback - plain text area
                var textArea = new TextArea
                {
                    Text = currentCode,
                    ReadOnly = true,
                    Font = new Font("Consolas", 11),
                    Wrap = false,
                    BackgroundColor = dark ? Color.FromArgb(40, 40, 40) : Colors.White,
                    TextColor = dark ? Colors.White : Colors.Black
                };
                codeView = textArea;
            }

            var copyButton = new Button { Text = "Copy" };
            copyButton.Click += (_, _) =>
            {
                // Empty code is not copied, so the clipboard keeps whatever it held before.
                if (!string.IsNullOrEmpty(currentCode))
                {
                    var clipboard = new Clipboard();
                    clipboard.Text = currentCode;
                }
            };

            var closeButton = new Button { Text = "Close" };
            closeButton.Click += (_, _) => Close();

            // The null item with expand: true is a spacer that pushes Copy and Close to the right
            // edge.
            Content = new StackLayout
            {
                Padding = new Padding(16),
                Spacing = 12,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    new StackLayoutItem(codeView, expand: true),
                    new StackLayoutItem(new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 8,
                        Items =
                        {
                            new StackLayoutItem(null, expand: true),
                            copyButton,
                            closeButton
                        }
                    }, expand: false)
                }
            };

            // Close is both the default and the abort button, so Enter and Escape both close the
            // viewer.
            DefaultButton = closeButton;
            AbortButton = closeButton;
        }

        /// <summary>
        /// Tries to create a WebView, returns false if not supported on this platform/Rhino version.
        /// </summary>
        private static bool TryCreateWebView(out WebView webView)
        {
            // Any exception while constructing the WebView means it is unavailable, and the caller
            // falls back to plain text.
            try
            {
                webView = new WebView();
                return true;
            }
            catch
            {
                webView = null!;
                return false;
            }
        }

        /// <summary>
        /// Detects if the app is running in dark mode. Rhino or macOS appearance.
        /// </summary>
        private static bool DetectDarkTheme()
        {
            // Any failure reading the Rhino theme flag is treated as dark.
            try
            {
                // Rhino 8: HostUtils.RunningInDarkMode is the reliable Rhino check
                // Returns true = dark, false = light
                return global::Rhino.Runtime.HostUtils.RunningInDarkMode;
            }
            catch { return true; }
        }
    }
}
