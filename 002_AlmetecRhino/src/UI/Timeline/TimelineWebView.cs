/*
 * Hosts a WebView that renders Timeline state and receives user actions as navigation callbacks.
 * OnDocumentLoading catches URIs that the serializer parses as callbacks, cancels the navigation
 * and dispatches HandleCallbackAsync on the UI thread. Each action calls the presenter or the
 * timeline service and then calls RenderTimeline, which takes a JSON payload from the presenter
 * and calls renderTimeline in the page. A notice or error text can be passed along as an override.
 * Scripts requested before the page loads are queued and flushed on DocumentLoaded, and the first
 * load also triggers a refresh. Turn start and completion events from the agentic service
 * re-render or refresh the view.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Eto.Forms;

using global::Rhino;
using global::Rhino.Runtime;
using global::Rhino.UI;

using Almetec.Core.DI;
using Almetec.Core.Models.Events;
using Almetec.Core.Services;
using Almetec.Core.Services.Execution;
using Almetec.Core.Services.Timeline;

namespace Almetec.Rhino.UI.Timeline;

/// <summary>
/// Timeline tab UI driven by the shared web panel layer.
/// </summary>
[System.Runtime.InteropServices.Guid("4953B1DF-F239-4D5B-999D-BFD0658FA7B4")]
public sealed class TimelineWebView : Panel
{
    private readonly ITimelineService _timelineService;
    private readonly IAgenticService _agenticService;
    /// <summary>
    /// The presenter holds the Timeline data; this view renders it and runs the dialogs.
    /// </summary>
    private readonly TimelineWebPresenter _presenter;

    private readonly WebView _webView;
    /// <summary>
    /// Set to true on DocumentLoaded and never reset, so after the first load scripts run directly
    /// instead of being queued.
    /// </summary>
    private bool _isLoaded;
    /// <summary>
    /// Makes sure only the first DocumentLoaded triggers the initial refresh. Later loads only
    /// resend the theme and flush the queue.
    /// </summary>
    private bool _loadedOnce;

    public static Guid PanelId => typeof(TimelineWebView).GUID;

    // Scripts requested before the document has loaded, run once it has.
    private readonly Queue<Action> _pendingActions = new();

    public TimelineWebView()
    {
        _timelineService = ServiceContainer.Instance.Resolve<ITimelineService>();
        _agenticService = ServiceContainer.Instance.Resolve<IAgenticService>();
        _presenter = new TimelineWebPresenter(_timelineService);

        _webView = new WebView();
        _webView.DocumentLoaded += OnDocumentLoaded;
        _webView.DocumentLoading += OnDocumentLoading;
        Content = _webView;

        // Keep workflow logic in C#; the web panel only handles input and display.
        ThemeSettings.ThemeChanged += OnThemeChanged;
        // These events are handled through AsyncInvoke, so the handlers do not touch the web view
        // from the thread that raised them.
        _agenticService.TurnStarted += OnTurnStarted;
        _agenticService.TurnCompleted += OnTurnCompleted;
        // The current theme is baked into the template, and OnDocumentLoaded sends the theme
        // script again once the page is ready.
        _webView.LoadHtml(TimelineWebTemplate.Load(HostUtils.RunningInDarkMode));
    }

    private void OnThemeChanged(object sender, EventArgs e)
    {
        // A theme change before load can be dropped because OnDocumentLoaded sends the current
        // theme anyway.
        if (!_isLoaded)
        {
            return;
        }

        ExecuteScript(TimelineWebTemplate.BuildThemeUpdateScript(HostUtils.RunningInDarkMode));
    }

    private async void OnDocumentLoaded(object sender, WebViewLoadedEventArgs e)
    {
        _isLoaded = true;
        // _isLoaded is already true at this point, so the theme script runs before any queued
        // scripts.
        ExecuteScript(TimelineWebTemplate.BuildThemeUpdateScript(HostUtils.RunningInDarkMode));

        // Each queued action calls ExecuteScript again. Because _isLoaded is now true, it runs at
        // once instead of being queued again, so the loop ends.
        while (_pendingActions.Count > 0)
        {
            _pendingActions.Dequeue()?.Invoke();
        }

        if (_loadedOnce)
        {
            return;
        }

        _loadedOnce = true;
        await RefreshAsync().ConfigureAwait(true);
    }

    private void OnDocumentLoading(object sender, WebViewLoadingEventArgs e)
    {
        // Any URI that is null or does not parse as a callback is left alone, and the navigation
        // proceeds.
        if (e.Uri == null || !TimelineWebSerializer.TryParseCallback(e.Uri, out TimelineWebCallback callback) || callback == null)
        {
            return;
        }

        // Cancelling keeps the page on the template. The handling is posted with AsyncInvoke so
        // this loading handler returns at once, and the returned task is discarded.
        e.Cancel = true;
        Application.Instance.AsyncInvoke(() => { _ = HandleCallbackAsync(callback); });
    }

    private void OnTurnStarted(object sender, Guid turnId)
    {
        // A turn start only re-renders the presenter's current data with the current HasActiveTurn
        // flag, while a turn completion reloads through RefreshAsync.
        Application.Instance.AsyncInvoke(() => RenderTimeline());
    }

    private void OnTurnCompleted(object sender, TurnCompletedEventArgs e)
    {
        Application.Instance.AsyncInvoke(() => { _ = RefreshAsync(); });
    }

    private async Task HandleCallbackAsync(TimelineWebCallback callback)
    {
        // Select and Compare share one path. An action without a case here does nothing.
        switch (callback.Action)
        {
            case TimelineWebAction.Select:
            case TimelineWebAction.Compare:
                await SelectCommitAsync(callback.CommitId).ConfigureAwait(true);
                break;
            case TimelineWebAction.Restore:
                await RestoreCommitAsync(callback.CommitId).ConfigureAwait(true);
                break;
            case TimelineWebAction.Refresh:
                await RefreshAsync().ConfigureAwait(true);
                break;
            case TimelineWebAction.ClearProject:
                await ClearProjectAsync(callback.RepositoryUuid).ConfigureAwait(true);
                break;
            case TimelineWebAction.ExportBundle:
                await ExportBundleAsync().ConfigureAwait(true);
                break;
            case TimelineWebAction.ImportBundle:
                await ImportBundleAsync().ConfigureAwait(true);
                break;
            case TimelineWebAction.DeleteLegacyStore:
                await DeleteLegacyGlobalStoreAsync().ConfigureAwait(true);
                break;
            case TimelineWebAction.CreateBranch:
                await CreateBranchAsync(callback.BranchName, callback.CommitId).ConfigureAwait(true);
                break;
            case TimelineWebAction.Checkout:
                await CheckoutBranchAsync(callback.BranchUuid).ConfigureAwait(true);
                break;
            case TimelineWebAction.Commit:
                await CreateManualCommitAsync(callback.Message).ConfigureAwait(true);
                break;
        }
    }

    /// <summary>
    /// On failure the error text is rendered as the notice, so the page still receives a payload.
    /// </summary>
    private async Task RefreshAsync()
    {
        try
        {
            await _presenter.RefreshAsync(CancellationToken.None).ConfigureAwait(true);
            RenderTimeline();
        }
        catch (Exception ex)
        {
            RenderTimeline("Could not load Timeline: " + ex.Message);
        }
    }

    private async Task SelectCommitAsync(string commitId)
    {
        try
        {
            await _presenter.SelectAsync(commitId, CancellationToken.None).ConfigureAwait(true);
            RenderTimeline();
        }
        catch (Exception ex)
        {
            RenderTimeline("Could not load changes: " + ex.Message);
        }
    }

    private async Task RestoreCommitAsync(string commitId)
    {
        // An unknown commit id returns quietly, without showing a dialog.
        TimelineCommitState state = _presenter.ResolveCommit(commitId);
        if (state == null)
        {
            return;
        }

        DialogResult result = MessageBox.Show(
            this,
            "Restore the selected commit? The current state will be recorded first.",
            "Timeline",
            MessageBoxButtons.YesNo,
            MessageBoxType.Question);

        if (result != DialogResult.Yes)
        {
            return;
        }

        try
        {
            // CaptureCurrentStateFirst is set to match the dialog's promise. A full refresh
            // follows, so the new state shows up.
            await _timelineService.RestoreAsync(new TimelineRestoreRequest(state.CommitUuid, CaptureCurrentStateFirst: true), CancellationToken.None).ConfigureAwait(true);
            await RefreshAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            RenderTimeline("Restore failed: " + ex.Message);
        }
    }

    private async Task ClearProjectAsync(string repositoryUuid)
    {
        // While a turn is running there is no confirmation; the presenter is called with
        // turnActive set to true and its notice is shown.
        if (_agenticService.HasActiveTurn)
        {
            // Command-only clear belongs in Agent UI, not Timeline maintenance.
            string noticeDuringTurn = await _presenter
                .ClearProjectAsync(repositoryUuid, turnActive: true, CancellationToken.None)
                .ConfigureAwait(true);
            RenderTimeline(noticeDuringTurn);
            return;
        }

        TimelineProjectMaintenanceStatus status = _presenter.MaintenanceStatus;
        // CanClear must be exactly true. A null status or a false value returns without a prompt.
        if (status?.CanClear != true)
        {
            return;
        }

        DialogResult result = MessageBox.Show(
            this,
            "Clear all Timeline commits for this project? This cannot be undone.",
            "Timeline",
            MessageBoxButtons.YesNo,
            MessageBoxType.Question);

        if (result != DialogResult.Yes)
        {
            return;
        }

        try
        {
            string notice = await _presenter
                .ClearProjectAsync(repositoryUuid, turnActive: false, CancellationToken.None)
                .ConfigureAwait(true);
            RenderTimeline(notice);
        }
        catch (Exception ex)
        {
            RenderTimeline("Clear failed: " + ex.Message);
        }
    }

    private async Task DeleteLegacyGlobalStoreAsync()
    {
        DialogResult confirm = MessageBox.Show(
            this,
            "Delete the previous global Timeline storage? This cannot be undone.",
            "Timeline",
            MessageBoxButtons.YesNo,
            MessageBoxType.Question);

        if (confirm != DialogResult.Yes)
        {
            return;
        }

        try
        {
            await _presenter.DeleteLegacyGlobalStoreAsync(CancellationToken.None).ConfigureAwait(true);
            await RefreshAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            RenderTimeline("Old Timeline storage delete failed: " + ex.Message);
        }
    }

    private async Task ExportBundleAsync()
    {
        // Try headless export first; show native dialog only when destination is required.
        string preflightNotice = await _presenter.ExportAsync(
            bundlePath: null,
            turnActive: _agenticService.HasActiveTurn,
            CancellationToken.None).ConfigureAwait(true);

        if (preflightNotice != null)
        {
            RenderTimeline(preflightNotice);
            return;
        }

        // Null means the user cancelled the dialog.
        string bundlePath = ShowExportDialog();
        if (bundlePath == null)
        {
            return;
        }

        try
        {
            string notice = await _presenter.ExportAsync(
                bundlePath,
                _agenticService.HasActiveTurn,
                CancellationToken.None).ConfigureAwait(true);

            // A notice from the presenter takes priority; otherwise, for example, a path ending in
            // timeline.xtimeline shows "Timeline exported: timeline.xtimeline".
            RenderTimeline(notice ?? "Timeline exported: " + Path.GetFileName(bundlePath));
        }
        catch (Exception ex)
        {
            RenderTimeline("Export failed: " + ex.Message);
        }
    }

    private async Task ImportBundleAsync()
    {
        // Check first without a bundle path; ask for a file only when none blocks the import.
        string preflightNotice = await _presenter.ImportAsync(
            bundlePath: null,
            turnActive: _agenticService.HasActiveTurn,
            CancellationToken.None).ConfigureAwait(true);

        if (preflightNotice != null)
        {
            RenderTimeline(preflightNotice);
            return;
        }

        string bundlePath = ShowImportDialog();
        // Short-circuiting means the replacement confirmation appears only after a file has been
        // chosen.
        if (bundlePath == null || !ConfirmImportPointerReplacement())
        {
            return;
        }

        try
        {
            string notice = await _presenter.ImportAsync(
                bundlePath,
                _agenticService.HasActiveTurn,
                CancellationToken.None).ConfigureAwait(true);

            RenderTimeline(notice ?? "Timeline imported: " + Path.GetFileName(bundlePath));
        }
        catch (Exception ex)
        {
            RenderTimeline("Import failed: " + ex.Message);
        }
    }

    private string ShowExportDialog()
    {
        SaveFileDialog dialog = new()
        {
            Title = "Export Timeline",
            FileName = "timeline.xtimeline"
        };

        dialog.Filters.Add(new FileFilter("Almetec Timeline", ".xtimeline"));
        if (dialog.ShowDialog(null) != DialogResult.Ok)
        {
            return null;
        }

        // The chosen name is passed through EnsureExtension before it is returned.
        return TimelineBundleFormat.EnsureExtension(dialog.FileName);
    }

    private static string ShowImportDialog()
    {
        OpenFileDialog dialog = new()
        {
            Title = "Import Timeline",
            MultiSelect = false
        };

        dialog.Filters.Add(new FileFilter("Almetec Timeline", ".xtimeline"));
        if (dialog.ShowDialog(null) != DialogResult.Ok)
        {
            return null;
        }

        // MultiSelect is false, so at most one name comes back; FirstOrDefault gives null when
        // there is none.
        return dialog.Filenames.FirstOrDefault();
    }

    private bool ConfirmImportPointerReplacement()
    {
        // With no status or no existing repository UUID there is no pointer to replace, so the
        // import goes ahead without asking.
        if (string.IsNullOrWhiteSpace(_presenter.MaintenanceStatus?.Document.RepositoryUuid))
        {
            return true;
        }

        DialogResult result = MessageBox.Show(
            this,
            "Importing a Timeline replaces this document's Timeline pointer. The existing Timeline file is kept on disk. Continue?",
            "Timeline",
            MessageBoxButtons.YesNo,
            MessageBoxType.Question);

        return result == DialogResult.Yes;
    }

    private async Task CheckoutBranchAsync(string branchUuid)
    {
        try
        {
            // Checkout, branch creation and manual commit all pass HasActiveTurn to the presenter
            // and show its notice, with no confirmation dialog.
            string notice = await _presenter.CheckoutBranchAsync(branchUuid, _agenticService.HasActiveTurn, CancellationToken.None)
                .ConfigureAwait(true);
            RenderTimeline(notice);
        }
        catch (Exception ex)
        {
            RenderTimeline("Checkout failed: " + ex.Message);
        }
    }

    private async Task CreateBranchAsync(string branchName, string fromCommitUuid)
    {
        try
        {
            string notice = await _presenter.CreateBranchAsync(branchName, fromCommitUuid, _agenticService.HasActiveTurn, CancellationToken.None)
                .ConfigureAwait(true);
            RenderTimeline(notice);
        }
        catch (Exception ex)
        {
            RenderTimeline("Branch creation failed: " + ex.Message);
        }
    }

    private async Task CreateManualCommitAsync(string message)
    {
        try
        {
            string notice = await _presenter.CreateManualCommitAsync(message, _agenticService.HasActiveTurn, CancellationToken.None)
                .ConfigureAwait(true);
            RenderTimeline(notice);
        }
        catch (Exception ex)
        {
            RenderTimeline("Commit failed: " + ex.Message);
        }
    }

    private void RenderTimeline(string noticeOverride = null)
    {
        // noticeOverride is null unless a caller has a message or an error to show.
        string payloadJson = _presenter.BuildPayloadJson(noticeOverride, _agenticService.HasActiveTurn);
        ExecuteScript($"renderTimeline({payloadJson});");
    }

    private void ExecuteScript(string script)
    {
        if (_isLoaded)
        {
            // Marshal every eval onto the UI thread: WKWebView.EvaluateScript faults off-thread (SIGSEGV).
            Application.Instance.Invoke(() =>
            {
                try
                {
                    _webView.ExecuteScript(script);
                }
                catch (Exception)
                {
                }
            });
            return;
        }

        // The queued closure calls ExecuteScript again when it is flushed, so it goes through the
        // loaded branch above.
        _pendingActions.Enqueue(() => ExecuteScript(script));
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // ThemeSettings.ThemeChanged is a static event, so this subscription would keep the
            // panel reachable until it is removed.
            ThemeSettings.ThemeChanged -= OnThemeChanged;
            _agenticService.TurnStarted -= OnTurnStarted;
            _agenticService.TurnCompleted -= OnTurnCompleted;
            _webView.DocumentLoaded -= OnDocumentLoaded;
            _webView.DocumentLoading -= OnDocumentLoading;
        }

        base.Dispose(disposing);
    }
}
