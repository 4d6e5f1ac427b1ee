/*
 * Checks that loading the plug-in registers its panels, starts the local server and adds the
 * server's port to the registry file, and that shutting down all plug-ins stops the server and
 * removes the port. The second class calls a command's protected RunCommand through reflection to
 * check its result when nothing is saved.
 */
using System.Reflection;
using Almetec.Core.DI;
using Almetec.Core.Services.Execution;
using Almetec.Rhino.Commands;
using Almetec.Rhino.UI;
using Almetec.Rhino.UI.Timeline;
using Rhino;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI;

namespace Almetec.Tests.PlugIn;

/// <summary>
/// ShutdownLastOrderer sorts the collection with this name last, because ShutdownAll stops the
/// server that the other tests need.
/// </summary>
[CollectionDefinition("Shutdown")]
public class ShutdownCollection;

[Collection("Shutdown")]
public class PlugInLifecycleTests
{
    [Fact]
    public async Task LoadRegistersPanelsAndStartsTheLocalServer_ShutdownStopsIt()
    {
        PlugInHost.EnsureLoaded();
        Assert.Equal(MainPanel.PanelId, Panels.FindPanelId("Almetec"));
        Assert.Equal(TimelineWebView.PanelId, Panels.FindPanelId("Timeline"));

        using var http = new HttpClient();
        var ping = $"http://127.0.0.1:{PlugInHost.LocalPort}/ping";
        Assert.True((await http.GetAsync(ping)).IsSuccessStatusCode);
        var registry = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Almetec", "instances.json");
        Assert.Contains(PlugInHost.LocalPort.ToString(), File.ReadAllText(registry));

        // After shutdown, the ping must fail to connect and the port must be gone from the
        // registry.
        global::Rhino.PlugIns.PlugIn.ShutdownAll();
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetAsync(ping));
        Assert.DoesNotContain(PlugInHost.LocalPort.ToString(), File.ReadAllText(registry));
    }
}

public class AlmetecRunCommandTests
{
    [Fact]
    public void WithNoSavedCommand_EndsWithNothing()
    {
        PlugInHost.EnsureLoaded();
        var store = ServiceContainer.Instance.Resolve<SavedCommandExecutor>().Store;
        // Every saved command is deleted first, so the command has nothing to run.
        foreach (var command in store.LoadAll())
            store.Delete(command.Id);

        // RunCommand is non-public on Command, so it is found by reflection and invoked with the
        // active document in scripted mode.
        var run = typeof(Command).GetMethod("RunCommand", BindingFlags.Instance | BindingFlags.NonPublic)!;
        Assert.Equal(Result.Nothing, run.Invoke(new AlmetecRunCommand(), [RhinoDoc.ActiveDoc, RunMode.Scripted]));
    }
}
