/*
 * Watches for known native modal dialogs in the current process after an execution has timed out,
 * and posts WM_CLOSE to them until that execution ends or a time limit passes.
 * StartForTimedOutExecution builds a watchdog on the Win32 window source and closer and runs it in
 * the background. Each poll lists the visible top-level windows of the process, filters them with
 * NativeModalWindowMatcher, and hands matches to the closer. The source and closer sit behind
 * interfaces, so the polling loop can be driven by other implementations and timings through the
 * internal constructor.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Almetec.Core.Services.Execution;

public sealed class NativeModalRecoveryWatchdog
{
    private static readonly TimeSpan DefaultPollInterval = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan DefaultMaxDuration = TimeSpan.FromSeconds(30);

    private readonly INativeModalWindowSource _windowSource;
    private readonly INativeModalWindowCloser _windowCloser;
    private readonly TimeSpan _pollInterval;
    private readonly TimeSpan _maxDuration;

    private NativeModalRecoveryWatchdog()
        : this(
            new Win32NativeModalWindowSource(),
            new Win32NativeModalWindowCloser(),
            DefaultPollInterval,
            DefaultMaxDuration)
    {
    }

    internal NativeModalRecoveryWatchdog(
        INativeModalWindowSource windowSource,
        INativeModalWindowCloser windowCloser,
        TimeSpan pollInterval,
        TimeSpan maxDuration)
    {
        _windowSource = windowSource;
        _windowCloser = windowCloser;
        // A zero or negative interval falls back to the default; a zero poll interval becomes 250
        // ms instead of a delay of nothing between passes.
        _pollInterval = pollInterval > TimeSpan.Zero ? pollInterval : DefaultPollInterval;
        _maxDuration = maxDuration > TimeSpan.Zero ? maxDuration : DefaultMaxDuration;
    }

    public static void StartForTimedOutExecution(
        Task executionTask,
        Action<string>? logger = null)
    {
        var watchdog = new NativeModalRecoveryWatchdog();
        // Fire-and-forget: the caller is not blocked. Failures are logged inside
        // RunForTimedOutExecutionAsync, not thrown back here.
        _ = Task.Run(() => watchdog.RunForTimedOutExecutionAsync(executionTask, logger));
    }

    /// <summary>
    /// Returns the number of windows whose close message was posted. If executionTask has already
    /// completed on entry, the loop never runs and the result is 0.
    /// </summary>
    public async Task<int> CloseKnownModalWindowsUntilAsync(
        Task executionTask,
        CancellationToken ct)
    {
        var closedCount = 0;
        // Remembers handles already closed, so a dialog that stays open for a while is neither
        // counted twice nor sent WM_CLOSE again. A handle whose TryClose failed is not added and
        // is tried again on the next pass.
        var closedHandles = new HashSet<IntPtr>();
        // Uses CancellationToken.None so this deadline keeps running on its own clock even when ct
        // is cancelled.
        var maxDurationTask = Task.Delay(_maxDuration, CancellationToken.None);

        while (!executionTask.IsCompleted && !ct.IsCancellationRequested)
        {
            foreach (var window in _windowSource.GetTopLevelWindowsForCurrentProcess())
            {
                if (!NativeModalWindowMatcher.IsKnownModalWindow(window) ||
                    closedHandles.Contains(window.Handle))
                {
                    continue;
                }

                if (_windowCloser.TryClose(window.Handle))
                {
                    closedHandles.Add(window.Handle);
                    closedCount++;
                }
            }

            // If ct is cancelled, this delay ends early as cancelled. WhenAny does not throw for
            // it, and the loop condition then sees the cancellation and exits. With the defaults,
            // at most about 120 passes fit into the 30 s limit.
            var delayTask = Task.Delay(_pollInterval, ct);
            var completed = await Task.WhenAny(executionTask, maxDurationTask, delayTask)
                .ConfigureAwait(false);
            // Leaves right away when the execution ends or the deadline passes, without one more
            // enumeration pass.
            if (completed == executionTask || completed == maxDurationTask)
                break;
        }

        return closedCount;
    }

    private async Task RunForTimedOutExecutionAsync(Task executionTask, Action<string>? logger)
    {
        try
        {
            // Any exception from the loop or the native calls is caught below and reported through
            // the logger. Because this runs in a detached task, nothing else would observe it.
            var closed = await CloseKnownModalWindowsUntilAsync(executionTask, CancellationToken.None)
                .ConfigureAwait(false);
            // Logs only when at least one dialog was closed; a quiet run writes nothing.
            if (closed > 0)
            {
                logger?.Invoke($"Almetec: Sent WM_CLOSE to {closed} known native modal dialog(s) after timeout.");
            }
        }
        catch (Exception ex)
        {
            logger?.Invoke($"Almetec: Native modal watchdog failed: {ex.Message}");
        }
    }
}

internal readonly record struct NativeModalWindow(
    IntPtr Handle,
    string Title,
    string ClassName);

internal static class NativeModalWindowMatcher
{
    private static readonly string[] KnownTitleFragments =
    [
        "DWG/DXF Import Options",
        "DWG Import Options",
        "DXF Import Options",
        "DGN Import Options",
        "CAD Import Options",
        "Grasshopper IO",
    ];

    private static readonly string[] DialogClassPrefixes =
    [
        "#32770",
        "Afx:",
        "WindowsForms10.",
        "HwndWrapper",
    ];

    /// <summary>
    /// A window matches only if all four hold: a non-zero handle, a non-blank title, a class name
    /// starting with one of the dialog prefixes, and a title containing one of the known fragments,
    /// compared case-insensitively. An empty title, for example from a failed text read, always
    /// fails the match.
    /// </summary>
    public static bool IsKnownModalWindow(NativeModalWindow window)
    {
        if (window.Handle == IntPtr.Zero)
            return false;

        if (string.IsNullOrWhiteSpace(window.Title))
            return false;

        if (!IsDialogLikeClass(window.ClassName))
            return false;

        return KnownTitleFragments.Any(fragment =>
            window.Title.Contains(fragment, StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsDialogLikeClass(string className)
    {
        if (string.IsNullOrWhiteSpace(className))
            return false;

        return DialogClassPrefixes.Any(prefix =>
            className.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }
}

internal sealed class Win32NativeModalWindowSource : INativeModalWindowSource
{
    public IReadOnlyList<NativeModalWindow> GetTopLevelWindowsForCurrentProcess()
    {
        // On other platforms no windows are reported, so the watchdog loop finds nothing to close.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            return Array.Empty<NativeModalWindow>();

        var windows = new List<NativeModalWindow>();
        var currentProcessId = Environment.ProcessId;

        NativeMethods.EnumWindows((handle, _) =>
        {
            NativeMethods.GetWindowThreadProcessId(handle, out var processId);
            // The callback returns true to continue the enumeration. Windows of other processes
            // and hidden windows are skipped rather than ending the walk.
            if (processId != currentProcessId || !NativeMethods.IsWindowVisible(handle))
                return true;

            // Hung windows are skipped before any message is sent to them, so enumeration does not
            // wait on a window that will not answer.
            if (NativeMethods.IsHungAppWindow(handle))
                return true;

            var title = NativeMethods.GetWindowTextTimeout(handle);
            var className = NativeMethods.GetClassName(handle);
            windows.Add(new NativeModalWindow(handle, title, className));
            return true;
        }, IntPtr.Zero);

        return windows;
    }
}

internal sealed class Win32NativeModalWindowCloser : INativeModalWindowCloser
{
    public bool TryClose(IntPtr handle)
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows) || handle == IntPtr.Zero)
            return false;

        // PostMessage only queues WM_CLOSE and returns at once. True means the message was queued,
        // not that the window has closed.
        return NativeMethods.PostMessage(handle, NativeMethods.WmClose, IntPtr.Zero, IntPtr.Zero);
    }
}

internal static class NativeMethods
{
    internal delegate bool EnumWindowsProc(IntPtr handle, IntPtr lParam);

    internal const uint WmClose = 0x0010;

    private const uint WmGetText = 0x000D;
    private const uint MessageTimeoutMs = 200;
    private const int MaxWindowText = 512;
    private const int MaxClassName = 256;

    [Flags]
    private enum SendMessageTimeoutFlags : uint
    {
        AbortIfHung = 0x0002
    }

    [DllImport("user32.dll", SetLastError = false)]
    internal static extern bool EnumWindows(EnumWindowsProc enumFunc, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = false)]
    internal static extern bool IsWindowVisible(IntPtr handle);

    [DllImport("user32.dll", SetLastError = false)]
    internal static extern bool IsHungAppWindow(IntPtr handle);

    [DllImport("user32.dll", SetLastError = false)]
    internal static extern uint GetWindowThreadProcessId(IntPtr handle, out int processId);

    [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)]
    private static extern int GetClassNameNative(IntPtr handle, StringBuilder className, int maxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr SendMessageTimeout(
        IntPtr handle,
        uint message,
        IntPtr wParam,
        StringBuilder lParam,
        SendMessageTimeoutFlags flags,
        uint timeout,
        out IntPtr result);

    [DllImport("user32.dll")]
    internal static extern bool PostMessage(IntPtr handle, uint message, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Reads the title with WM_GETTEXT via SendMessageTimeout (abort if hung, 200 ms) instead of a
    /// call that could block on an unresponsive window. A failed or timed-out call yields an empty
    /// string.
    /// </summary>
    internal static string GetWindowTextTimeout(IntPtr handle)
    {
        var title = new StringBuilder(MaxWindowText);
        var result = SendMessageTimeout(
            handle,
            WmGetText,
            new IntPtr(title.Capacity),
            title,
            SendMessageTimeoutFlags.AbortIfHung,
            MessageTimeoutMs,
            out _);

        return result == IntPtr.Zero ? "" : title.ToString();
    }

    internal static string GetClassName(IntPtr handle)
    {
        var className = new StringBuilder(MaxClassName);
        // The returned length is ignored. On failure the builder stays empty, and
        // IsDialogLikeClass rejects an empty class name.
        _ = GetClassNameNative(handle, className, className.Capacity);
        return className.ToString();
    }
}
