/*
 * Keeps at most one floating Almetec window holding a new MainPanel, created on the first
 * ShowOrActivate call and reused afterwards. Closing the window disposes its content and clears
 * the static instance, so the next call builds a fresh window and panel.
 */
using System;
using Eto.Drawing;
using Eto.Forms;

namespace Almetec.Rhino.UI.Grasshopper
{
    /// <summary>
    /// Hosts the shared Almetec MainPanel for Grasshopper plugin.
    /// </summary>
    public sealed class GrasshopperPanelHost : Form
    {
        private static GrasshopperPanelHost? _instance;

        private GrasshopperPanelHost()
        {
            Title = "Almetec";
            ClientSize = new Size(420, 720);
            MinimumSize = new Size(320, 480);
            Padding = new Padding(0);

            Content = new MainPanel();

            Closed += OnClosed;
        }

        /// <summary>
        /// Shows the Almetec panel, creating it if necessary.
        /// </summary>
        public static void ShowOrActivate()
        {
            if (_instance == null)
            {
                _instance = new GrasshopperPanelHost();
                _instance.Show();
            }
            else
            {
                _instance.Show();
                _instance.BringToFront();
            }
        }

        private void OnClosed(object? sender, EventArgs e)
        {
            Closed -= OnClosed;
            (Content as IDisposable)?.Dispose();
            Content = null;
            // The identity check keeps an older window's close from clearing a newer instance.
            if (ReferenceEquals(_instance, this))
            {
                _instance = null;
            }
        }
    }
}
