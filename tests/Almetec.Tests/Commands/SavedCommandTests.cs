/*
 * Drives the saved-commands flow end to end through the resolved command view model, with its
 * save, delete and rename events wired to the alias registrar. Each test first drafts a command by
 * sending a save_command tool line through the chat input and polls until the editor holds the
 * code. It then checks the command store, the alias macro in CommandAliasList and the records the
 * backend stub exposes over HTTP. Tests share the container, the store and the alias list, so each
 * draft gets its own random name to keep them apart.
 */
using System.Text.Json;
using Almetec.Core.DI;
using Almetec.Core.Models;
using Almetec.Core.Services;
using Almetec.Core.ViewModels;
using Almetec.Rhino.Services;
using Rhino;
using Rhino.ApplicationSettings;

namespace Almetec.Tests.Commands;

public class SavedCommandTests
{
    /// <summary>
    /// Every drafted command adds one point, which lets the alias test count exactly one new
    /// document object and lets the record test compare the posted code.
    /// </summary>
    private const string AddPoint = "doc.Objects.AddPoint(new Point3d(4,5,6));";

    // Opens the Commands tab's view model, joined to the alias registrar as CommandView joins them.
    private static async Task<CommandViewModel> OpenCommands()
    {
        await PlugInHost.EnsureLoggedInAsync();
        var vm = ServiceContainer.Instance.Resolve<CommandViewModel>();
        var registrar = ServiceContainer.Instance.Resolve<RhinoCommandRegistrar>();
        // The save completes only when no other command has the name; EditingCommandId excludes
        // the command being edited, so re-saving it under its own name is allowed.
        vm.SaveRequested += () =>
        {
            if (!vm.CommandStore.NameExists(vm.ActiveCommandName, vm.EditingCommandId))
                vm.CompleteSave();
        };
        vm.CommandSaved += registrar.RegisterCommand;
        vm.CommandDeleted += registrar.UnregisterCommand;
        vm.CommandRenamed += registrar.UpdateCommandName;
        return vm;
    }

    // "+ Create" and a chat turn whose save_command draft fills the editor.
    private static async Task<string> Draft(CommandViewModel vm, string code = AddPoint)
    {
        // Eight hex characters of a new Guid keep names unique across tests that share one store
        // and one alias list, for example "Cmd3fa81c0d".
        var name = "Cmd" + Guid.NewGuid().ToString("N")[..8];
        vm.CommandNameInput = name;
        vm.Create.Execute(null);
        // The chat line names the save_command tool and carries the name and code as JSON, so the
        // draft arrives through the same path a chat reply uses.
        vm.InputText = "/tool save_command " + JsonSerializer.Serialize(new { name, code });
        vm.Send.Execute(null);
        // Waiting for both the code and the end of processing keeps Save from running before the
        // draft has filled the editor.
        await Until(() => vm.CurrentCode == code && !vm.IsProcessing);
        return name;
    }

    private static async Task<CommandSummary> CreateAndSave(CommandViewModel vm)
    {
        var name = await Draft(vm);
        vm.Save.Execute(null);
        // Single fails the test if the saved name is missing from the list or appears twice.
        return vm.Commands.Single(c => c.Name == name);
    }

    private static async Task Until(Func<bool> condition)
    {
        // Polls up to 200 times at 50 ms, about ten seconds, then asserts once more so a timeout
        // fails instead of passing silently.
        for (var i = 0; i < 200 && !condition(); i++)
            await Task.Delay(50);
        Assert.True(condition());
    }

    private static async Task<JsonElement[]> Records(string kind, Guid id)
    {
        using var http = new HttpClient();
        var all = JsonSerializer.Deserialize<JsonElement[]>(await http.GetStringAsync(PlugInHost.ApiUrl + "/stub/records"))!;
        // A record matches when its kind is equal and the id appears anywhere in its JSON text, so
        // the id may sit in the body or in a path.
        return all.Where(r => r.GetProperty("kind").GetString() == kind && r.ToString().Contains(id.ToString())).ToArray();
    }

    [Fact]
    public async Task Save_StoresTheCommandRegistersItsAliasAndPostsIt()
    {
        var vm = await OpenCommands();
        var saved = await CreateAndSave(vm);

        Assert.False(vm.IsInChatMode);
        Assert.Contains(AddPoint, vm.CommandStore.LoadState(saved.Id));
        Assert.Equal($"!_AlmetecRun \"{saved.Id}\"", CommandAliasList.GetMacro(saved.Name));
        // Posting happens in the background, hence the polling; .Result blocks because Until takes
        // a synchronous condition.
        await Until(() => Records("command", saved.Id).Result.Length == 1);
        var body = Records("command", saved.Id).Result[0].GetProperty("body");
        Assert.Equal(saved.Name, body.GetProperty("name").GetString());
        Assert.Equal(AddPoint, body.GetProperty("code").GetString());
    }

    [Fact]
    public async Task RenameBeforeTheFirstSaveKeepsTheNewName_RenameOfASavedCommandMovesItsAlias()
    {
        var vm = await OpenCommands();
        // Renaming before the first save must carry into the stored name, which the next lines
        // check.
        var name = await Draft(vm) + "New";
        vm.CompleteRename(name);
        vm.Save.Execute(null);
        var saved = vm.Commands.Single(c => c.Name == name);
        Assert.Equal(name, vm.CommandStore.Load(saved.Id)!.Name);

        vm.EditCommand(saved);
        // Renaming a saved command must move its alias: the old name loses its macro and the new
        // one runs the same id.
        vm.CompleteRename(name + "X");

        Assert.Null(CommandAliasList.GetMacro(name));
        Assert.Equal($"!_AlmetecRun \"{saved.Id}\"", CommandAliasList.GetMacro(name + "X"));
        Assert.Equal(name + "X", vm.CommandStore.Load(saved.Id)!.Name);
    }

    [Fact]
    public async Task Delete_RemovesTheFileTheAliasAndTheBackendCopy()
    {
        var vm = await OpenCommands();
        var saved = await CreateAndSave(vm);
        await Until(() => Records("command", saved.Id).Result.Length == 1);
        vm.SelectedCommand = saved;
        vm.Delete.Execute(null);

        Assert.Null(vm.CommandStore.LoadState(saved.Id));
        Assert.Null(CommandAliasList.GetMacro(saved.Name));
        await Until(() => Records("command-delete", saved.Id).Result.Length == 1);
        // The delete record carries the HTTP status the backend returned, which must be 200.
        Assert.Equal(200, Records("command-delete", saved.Id).Result[0].GetProperty("status").GetInt32());
    }

    [Fact]
    public async Task AliasTypedOnTheUiThreadRunsTheCommandByIdOnTheDocument()
    {
        var saved = await CreateAndSave(await OpenCommands());
        var before = RhinoDoc.ActiveDoc.Objects.Count();

        // The host runs typed lines on its UI thread, whose context runs nothing while a command blocks.
        var typed = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new BlockedUiContext());
            RhinoApp.RunScript(saved.Name, false);
        }) { IsBackground = true };
        typed.Start();

        // If the command waited on work posted to the blocked context, the thread would never
        // finish and the 20-second join would fail.
        Assert.True(typed.Join(TimeSpan.FromSeconds(20)));
        Assert.Equal(before + 1, RhinoDoc.ActiveDoc.Objects.Count());
    }

    [Fact]
    public async Task AlmetecRunOfAPickedNameWithAnUnderscore_RunsIt_OfAnUnknownName_SaysSo()
    {
        var vm = await OpenCommands();
        // The "_v2" suffix puts an underscore in the name handed to AlmetecRun.
        var name = await Draft(vm) + "_v2";
        vm.CompleteRename(name);
        vm.Save.Execute(null);
        // Only the history written after this point is searched, so output from earlier tests
        // cannot satisfy the asserts.
        var start = RhinoApp.CommandHistoryWindowText.Length;

        RhinoApp.RunScript("AlmetecRun " + name, false);
        RhinoApp.RunScript("AlmetecRun NoSuchCommand", false);

        Assert.Contains($"Command '{name}' completed.", RhinoApp.CommandHistoryWindowText[start..]);
        Assert.Contains("Command not found: NoSuchCommand", RhinoApp.CommandHistoryWindowText[start..]);
    }

    private sealed class BlockedUiContext : SynchronizationContext
    {
        /// <summary>
        /// Every posted callback is dropped, so any continuation that depends on this context never
        /// runs.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) { }
    }
}
