/*
 * Keeps a shared JSON list of running instances in the user's application-data folder. Each entry
 * records the platform, version, port, process id, secret and start time. Every read-modify-write
 * runs inside WithMutex, a named system-wide mutex, so reading, purging and writing form one
 * critical section across processes. Writes go to a uniquely named temp file created with
 * owner-only permissions, which then replaces the registry through a retried move. Register,
 * GetRunningInstances and FindByPort drop entries whose process id no longer resolves to a running
 * process, and Dispose removes this process's entries.
 */
using Almetec.Core.Constants;
using Almetec.Core.Models;

namespace Almetec.Core.Services.Execution;

/// <summary>
/// Tracks running Almetec MCP instances across all CAD apps via a file-based registry.
/// Each online platform registers here on startup and unregisters on shutdown.
/// </summary>
public sealed class InstanceRegistry : IDisposable
{
    /// <summary>
    /// A blocked move is retried 10 times with a 20 ms sleep between tries, so after 11 attempts
    /// (about 200 ms of waiting) the last error propagates.
    /// </summary>
    private const int RegistryReplaceRetries = 10;
    private const int RegistryReplaceRetryDelayMs = 20;
    /// <summary>
    /// Owner read and write only, i.e. mode 0600.
    /// </summary>
    private const UnixFileMode RegistryUnixMode = UnixFileMode.UserWrite | UnixFileMode.UserRead;

    private static readonly string RegistryPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Almetec", "instances.json");

    /// <summary>
    /// The Global\ prefix puts the mutex in the machine-wide Windows namespace, so processes in
    /// different sessions share it.
    /// </summary>
    private static readonly string MutexName = @"Global\AlmetecInstanceRegistry";

    /// <summary>
    /// Captured once; every entry this instance adds or removes is keyed by it.
    /// </summary>
    private readonly int _pid;
    private bool _disposed;

    public InstanceRegistry()
    {
        _pid = Environment.ProcessId;
    }

    /// <summary>
    /// Register this instance as active. Called by each online platform on startup.
    /// Uses Mutex for cross-process exclusive access.
    /// </summary>
    public void Register(string platform, string platformVersion, int port, string secret)
    {
        WithMutex(() =>
        {
            var entries = ReadEntries();
            // Purging before the add keeps entries of dead processes from piling up.
            PurgeStale(entries);

            // Re-registering the same port replaces the earlier entry instead of duplicating it,
            // while entries for this process on other ports stay.
            entries.RemoveAll(e => e.Pid == _pid && e.Port == port);

            entries.Add(new InstanceEntry
            {
                Platform = platform,
                PlatformVersion = platformVersion,
                Port = port,
                Pid = _pid,
                Secret = secret,
                StartedAt = DateTime.UtcNow,
            });

            WriteEntries(entries);
        });
    }

    public void Unregister()
    {
        WithMutex(() =>
        {
            var entries = ReadEntries();
            // Removes every entry of this process whatever its port; other processes' stale
            // entries are left alone.
            entries.RemoveAll(e => e.Pid == _pid);
            WriteEntries(entries);
        });
    }

    /// <summary>
    /// Get all running instances (excluding the calling one if excludePid > 0).
    /// Purges stale entries (dead processes) automatically.
    /// </summary>
    public static List<InstanceEntry> GetRunningInstances(int excludePid = 0)
    {
        var result = new List<InstanceEntry>();
        // The lambda fills the captured list inside the lock, because WithMutex takes an Action
        // with no return value.
        WithMutex(() =>
        {
            var entries = ReadEntries();
            PurgeStale(entries);
            // An excludePid of zero or less returns all live entries.
            result.AddRange(excludePid > 0 ? entries.Where(e => e.Pid != excludePid) : entries);
        });
        return result;
    }

    public static InstanceEntry? FindByPort(int port)
    {
        InstanceEntry? found = null;
        WithMutex(() =>
        {
            var entries = ReadEntries();
            PurgeStale(entries);
            // Returns the first match in file order if several entries share a port, or null if
            // none does.
            found = entries.FirstOrDefault(e => e.Port == port);
        });
        return found;
    }

    private static void WithMutex(Action action)
    {
        // Each call opens its own handle to the named mutex without owning it, so ownership comes
        // only from WaitOne.
        using var mutex = new Mutex(false, MutexName);
        bool owned;
        try
        {
            owned = mutex.WaitOne(TimeSpan.FromSeconds(5));
        }
        catch (AbandonedMutexException)
        {
            // Previous holder crashed — we own it now, that's fine.
            owned = true;
        }
        // On timeout the action never runs and the file stays untouched.
        if (!owned)
            throw new TimeoutException("Timed out waiting for the instance registry lock.");
        try
        {
            action();
        }
        finally
        {
            mutex.ReleaseMutex();
        }
    }

    private static List<InstanceEntry> ReadEntries()
    {
        // A missing file, a JSON null, or any read or parse failure all yield an empty list, so
        // the next write overwrites unreadable content.
        if (!File.Exists(RegistryPath))
            return [];
        try
        {
            var json = File.ReadAllText(RegistryPath);
            return System.Text.Json.JsonSerializer.Deserialize<List<InstanceEntry>>(json, JsonDefaults.Options) ?? [];
        }
        catch
        {
            // Corrupt file — start fresh.
            return [];
        }
    }

    private static void WriteEntries(List<InstanceEntry> entries) =>
        WriteEntries(RegistryPath, entries);

    internal static void WriteEntries(string registryPath, List<InstanceEntry> entries)
    {
        // Creates the folder on the first write.
        Directory.CreateDirectory(Path.GetDirectoryName(registryPath)!);

        // Write to temp file then atomic-rename so readers never see a half-written file on
        // either platform. Windows gets an owner-only ACL at creation; Unix keeps mode 0600
        // across every replacement.
        var tmp = $"{registryPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = CreateSecureRegistryFile(tmp))
            {
                System.Text.Json.JsonSerializer.Serialize(stream, entries, JsonDefaults.Options);
                // The data is flushed to disk before the rename, so the replaced file holds
                // complete content.
                stream.Flush(flushToDisk: true);
            }

            ReplaceRegistryFile(tmp, registryPath);
        }
        catch
        {
            // Errors from deleting the temp file are ignored so that the original exception is
            // rethrown.
            try { File.Delete(tmp); } catch { }
            throw;
        }
    }

    private static void ReplaceRegistryFile(string temporaryPath, string registryPath)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                File.Move(temporaryPath, registryPath, overwrite: true);
                return;
            }
            catch (Exception exception) when (attempt < RegistryReplaceRetries && IsTransientReplaceError(exception))
            {
                Thread.Sleep(RegistryReplaceRetryDelayMs);
            }
        }
    }

    /// <summary>
    /// IOException counts as transient everywhere, but UnauthorizedAccessException only on Windows;
    /// any other exception ends the retry loop at once.
    /// </summary>
    private static bool IsTransientReplaceError(Exception exception) =>
        exception is IOException || (OperatingSystem.IsWindows() && exception is UnauthorizedAccessException);

    private static FileStream CreateSecureRegistryFile(string path)
    {
        if (OperatingSystem.IsWindows())
            return CreateSecureWindowsFile(path);

        // CreateNew fails if the path already exists, and the GUID in the name makes a clash
        // unlikely.
        var stream = new FileStream(path, new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            Share = FileShare.None,
            UnixCreateMode = RegistryUnixMode,
        });

        try
        {
            // FileStreamOptions.UnixCreateMode is not a reliable owner-only boundary under a
            // permissive umask. Explicitly reassert the POSIX mode on the actual inode.
            File.SetUnixFileMode(path, RegistryUnixMode);
            return stream;
        }
        catch
        {
            // If setting the mode fails, the stream is closed before rethrowing, and WriteEntries
            // then deletes the temp file.
            stream.Dispose();
            throw;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static FileStream CreateSecureWindowsFile(string path)
    {
        // Creates an empty file and closes it at once, so the ACL is set before any content is
        // written.
        using (new FileStream(
            path,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None))
        {
        }

        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        var owner = identity.User ?? throw new InvalidOperationException("Cannot determine the current Windows user.");
        var acl = new System.Security.AccessControl.FileSecurity();
        acl.SetOwner(owner);
        // Blocks rules inherited from the parent folder, leaving full control for the current user
        // as the only rule.
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        acl.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
            owner,
            System.Security.AccessControl.FileSystemRights.FullControl,
            System.Security.AccessControl.AccessControlType.Allow));
        new FileInfo(path).SetAccessControl(acl);

        return new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None);
    }

    private static void PurgeStale(List<InstanceEntry> entries)
    {
        entries.RemoveAll(e =>
        {
            try
            {
                // Throws when no process has that id; any exception marks the entry as stale.
                System.Diagnostics.Process.GetProcessById(e.Pid);
                return false;
            }
            catch
            {
                return true;
            }
        });
    }

    public void Dispose()
    {
        // A second Dispose does nothing.
        if (_disposed)
            return;

        _disposed = true;
        // Failures such as a lock timeout are swallowed, so Dispose never throws.
        try { Unregister(); } catch { }
    }
}
