/*
 * Runs a saved command chosen from the Rhino command line. The executor comes from the shared
 * service container, and its store supplies the saved list. Each saved name becomes a clickable
 * option, and free text is accepted too. The input is matched against names and ids, and the match
 * runs synchronously; its output or error is echoed to the command line.
 */
using System;
using System.Linq;
using System.Threading;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Almetec.Core.DI;
using Almetec.Core.Models;
using Almetec.Core.Services.Execution;
using System.Runtime.InteropServices;

namespace Almetec.Rhino.Commands;

[Guid("B2C3D4E5-F6A7-8901-2345-6789ABCDEF01")]
public class AlmetecRunCommand : Command
{
    public override string EnglishName => "AlmetecRun";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var executor = ServiceContainer.Instance.Resolve<SavedCommandExecutor>();
        var saved = executor.Store.LoadAll();

        // With nothing saved there is nothing to pick, so the command ends before prompting.
        if (saved.Count == 0)
        {
            RhinoApp.WriteLine("No saved commands found.");
            return Result.Nothing;
        }

        // ─── GET: command name ───────────────────────────────────────────────
        var gs = new GetString();
        gs.SetCommandPrompt("Command name");
        // Pressing Enter alone then returns a non-string result, which falls through to the cancel
        // branch below.
        gs.AcceptNothing(true);
        // Option names cannot hold spaces, so underscores stand in for them here and the picked
        // option is mapped back to its saved name once the user picks one.
        foreach (var c in saved.OrderBy(c => c.Name))
            gs.AddOption(c.Name.Replace(" ", "_"));

        var result = gs.Get();

        string? input = null;
        if (result == GetResult.Option)
        {
            var picked = gs.Option()?.EnglishName;
            // An option that maps back to no saved name leaves input null, which cancels just
            // below.
            input = saved.FirstOrDefault(c => string.Equals(c.Name.Replace(" ", "_"), picked, StringComparison.Ordinal))?.Name;
        }
        else if (result == GetResult.String)
            input = gs.StringResult()?.Trim().Trim('"');
        else
            return Result.Cancel;

        if (string.IsNullOrEmpty(input))
            return Result.Cancel;

        // ─── RESOLVE: match by name or GUID ──────────────────────────────────
        var command = saved.Find(c =>
            c.Name.Equals(input, StringComparison.OrdinalIgnoreCase) ||
            c.Id.ToString().Equals(input, StringComparison.OrdinalIgnoreCase));

        if (command is null)
        {
            RhinoApp.WriteLine($"Command not found: {input}");
            return Result.Failure;
        }

        // ─── EXECUTE ─────────────────────────────────────────────────────────
        RhinoApp.WriteLine($"Running command: {command.Name}...");
        // Blocks until the asynchronous run finishes, because RunCommand has to return its Result
        // synchronously.
        var res = executor.ExecuteByIdAsync(command.Id, CancellationToken.None).GetAwaiter().GetResult();

        if (res.Success)
        {
            if (!string.IsNullOrEmpty(res.Stdout))
                RhinoApp.WriteLine(res.Stdout);

            RhinoApp.WriteLine($"Command '{command.Name}' completed.");
            return Result.Success;
        }
        else
        {
            // A null error is shown as a generic message.
            RhinoApp.WriteLine($"Command '{command.Name}' failed: {res.Error ?? "Unknown error"}");
            return Result.Failure;
        }
    }
}
