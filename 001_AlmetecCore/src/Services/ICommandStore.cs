using System;
using System.Collections.Generic;
using Almetec.Core.Models;

namespace Almetec.Core.Services;

public interface ICommandStore
{
    List<CommandSummary> LoadAll();
    CommandSummary? Load(Guid id);
    string? LoadState(Guid id);
    /// <summary>
    /// Stores the command's state as JSON. Returns false when saving fails.
    /// </summary>
    bool Save(Guid id, string stateJson);
    bool Delete(Guid id);
    bool Rename(Guid id, string newName);
    bool ToggleFavorite(Guid id);
    /// <summary>
    /// Check whether a command name is already taken by another command.
    /// Pass <paramref name="excludeId"/> to ignore a specific command.
    /// </summary>
    bool NameExists(string name, Guid? excludeId = null);
    /// <summary>
    /// Return a name derived from <paramref name="baseName"/> that isn't taken yet.
    /// </summary>
    string GenerateUniqueName(string baseName);
}
