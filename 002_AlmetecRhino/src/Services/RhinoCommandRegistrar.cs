namespace Almetec.Rhino.Services;

using global::Rhino;
using global::Rhino.ApplicationSettings;
using Almetec.Core.Models;
using Almetec.Core.Services;

/// <summary>
/// Saved commands are exposed as aliases whose macro runs "_AlmetecRun" with the command's id;
/// alias names are the command names with spaces, hyphens and underscores removed.
/// </summary>
public class RhinoCommandRegistrar(ICommandStore commandStorage)
{
    public void RegisterCommand(CommandSummary cmd)
    {
        if (string.IsNullOrEmpty(cmd.Name)) return;

        RegisterAlias(cmd);
        RhinoApp.WriteLine($"Almetec: Command '{cmd.Name}' registered as alias.");
    }

    public void UnregisterCommand(CommandSummary cmd)
    {
        if (string.IsNullOrEmpty(cmd.Name)) return;

        var alias = ToAliasName(cmd.Name);
        try
        {
            CommandAliasList.Delete(alias);
        }
        catch
        {
            // Alias may not exist
        }
    }

    public void UpdateCommandName(CommandSummary cmd, string oldName)
    {
        if (string.IsNullOrEmpty(cmd.Name) || string.IsNullOrEmpty(oldName)) return;

        // An ordinal comparison means that a change of letter case alone still re-registers the
        // alias.
        if (cmd.Name.Equals(oldName, StringComparison.Ordinal)) return;

        var oldAlias = ToAliasName(oldName);
        try
        {
            CommandAliasList.Delete(oldAlias);
        }
        catch
        {
            // Alias may not exist
        }

        // RegisterAlias replaces any existing alias of the new name, including one that belongs to
        // another command.
        RegisterAlias(cmd);
        RhinoApp.WriteLine($"Almetec: Alias updated '{oldName}' -> '{cmd.Name}'.");
    }

    public void RegisterAllCommands()
    {
        var commands = commandStorage.LoadAll();
        foreach (var cmd in commands)
        {
            // Commands with a null or empty name are not skipped here, unlike in RegisterCommand.
            RegisterAlias(cmd);
        }

        if (commands.Count > 0)
            RhinoApp.WriteLine($"Almetec: Registered {commands.Count} command aliases.");
    }

    /// <summary>
    /// Returns true if the given command name can be safely registered as a Rhino alias.
    /// Checks against built-in Rhino commands and existing Almetec aliases.
    /// </summary>
    public bool IsCommandNameAvailable(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        // The name is checked in its alias form, so "My-Cmd" and "MyCmd" compete for the same
        // alias.
        var alias = ToAliasName(name);

        // Check if the alias matches an existing Rhino command
        var cmdId = global::Rhino.Commands.Command.LookupCommandId(alias, true);
        if (cmdId != Guid.Empty) return false;

        // Check if an alias already exists for a different command
        var existingMacro = CommandAliasList.GetMacro(alias);
        // An existing alias counts as available only if its macro runs one of this plugin's
        // commands.
        if (existingMacro != null && !existingMacro.Contains("_AlmetecRun"))
            return false;

        return true;
    }

    private static void RegisterAlias(CommandSummary cmd)
    {
        var alias = ToAliasName(cmd.Name!);
        var macro = $"!_AlmetecRun \"{cmd.Id}\"";
        try
        {
            // The old alias is deleted before adding, so re-registering a command updates its
            // macro to the current id.
            if (CommandAliasList.GetMacro(alias) != null)
            {
                CommandAliasList.Delete(alias);
            }
            CommandAliasList.Add(alias, macro);
        }
        catch
        {
            // Alias names may not contain spaces; sanitised above
        }
    }

    private static string ToAliasName(string commandName) =>
        commandName.Replace(" ", "").Replace("-", "").Replace("_", "");
}
