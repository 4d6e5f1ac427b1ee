using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Almetec.Rhino;
using Rhino;

using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("Almetec.Tests.ShutdownLastOrderer", "Almetec.Tests")]

namespace Almetec.Tests;

/// <summary>
/// Starts the plug-in as the host does (the Grasshopper and Almetec plug-ins loaded on an active
/// stand-in document), pointed at the backend stand-in started here. The test run gets its own
/// home folder, so settings, commands, caches and timelines stay out of the user's.
/// </summary>
public static class PlugInHost
{
    public const string Email = "user@example.com";
    public const string Password = "secret";
    public const string UnpaidEmail = "unpaid@example.com";
    private static readonly object Sync = new();
    private static Process? _server;

    public static string ApiUrl { get; private set; } = "";
    public static int LocalPort { get; private set; }

    /// <summary>
    /// Agent runs begun and not yet unwound. A run reports "Connecting" as it begins and a null
    /// status as it ends, after TurnCompleted; a run begun in between shares its turn state.
    /// </summary>
    public static int OpenRuns;

    [ModuleInitializer]
    internal static void UseOwnHome()
    {
        var home = Path.Combine(Path.GetTempPath(), "almetec-tests-" + Environment.ProcessId);
        if (Directory.Exists(home))
            Directory.Delete(home, recursive: true);
        SetEnv("HOME", home);
        SetEnv("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(home, ".config")).FullName);
        SetEnv("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(home, ".local", "share")).FullName);
    }

    public static void EnsureLoaded()
    {
        lock (Sync)
        {
            if (_server != null)
                return;
            _server = StartBackend(out var url);
            ApiUrl = url;
            using (var http = new HttpClient())
                http.PostAsync(url + "/stub/usage", new StringContent($"{{\"email\":\"{Email}\",\"credit_balance\":1000}}")).Wait();
            SetEnv("ALMETEC_API_URL", url);
            LocalPort = FreePort();
            SetEnv("ALMETEC_SERVER_PORT", LocalPort.ToString());
            RhinoDoc.Create(null);
            global::Rhino.PlugIns.PlugIn.LoadPlugIn(new global::Grasshopper.Plugin.GrasshopperPlugIn(), out _);
            global::Rhino.PlugIns.PlugIn.LoadPlugIn(new AlmetecPlugIn(), out _);
            Almetec.Core.DI.ServiceContainer.Instance.Resolve<Almetec.Core.Services.Execution.IAgenticService>().StatusChanged +=
                (_, status) => Interlocked.Add(ref OpenRuns, status == "Connecting" ? 1 : status == null ? -1 : 0);
            AppDomain.CurrentDomain.ProcessExit += (_, _) => _server.Kill();
        }
    }

    public static async Task EnsureLoggedInAsync()
    {
        EnsureLoaded();
        var auth = Almetec.Core.DI.ServiceContainer.Instance.Resolve<Almetec.Core.Services.IAuthService>();
        if (!auth.IsLoggedIn)
            await auth.LoginAsync(Email, Password);
    }

    private static Process StartBackend(out string url)
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Almetec.sln")))
            root = Path.GetDirectoryName(root)!;
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var info = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(root, "stubs", "AlmetecServer", "bin", configuration, "net8.0", "AlmetecServer.dll"), "0" },
            RedirectStandardOutput = true,
            Environment = { ["ALMETEC_STUB_ACCOUNTS"] = $"{Email}:{Password};{UnpaidEmail}:{Password}", ["ALMETEC_STUB_COMPACT_CHARS"] = "20000" },
        };
        var process = Process.Start(info)!;
        var line = process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("backend stand-in did not start");
        url = line[line.IndexOf("http", StringComparison.Ordinal)..].Trim();
        return process;
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static void SetEnv(string name, string value)
    {
        Environment.SetEnvironmentVariable(name, value);
        setenv(name, value, 1);
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);
}

/// <summary>
/// Runs the plug-in shutdown collection last, since the host shuts a plug-in down only once.
/// </summary>
public sealed class ShutdownLastOrderer : ITestCollectionOrderer
{
    public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections) =>
        testCollections.OrderBy(c => c.DisplayName == "Shutdown" ? 1 : 0);
}
