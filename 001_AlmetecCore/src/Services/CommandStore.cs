/*
 * Persists command conversation states as one JSON file per command id, in a per-platform folder
 * under the user's application data, and keeps an in-memory list of their summaries. LoadAll fills
 * that cache on its first call by scanning the folder. Save and Delete then patch the cache, but
 * only once it exists, so it mirrors the folder only while every write goes through this instance.
 * ReadFile returns null instead of throwing, and Save and Delete report failure as false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Almetec.Core.Enums;
using Almetec.Core.Models;

namespace Almetec.Core.Services;

public class CommandStore : ICommandStore
{
    private readonly string _commandsDirectory;
    private List<CommandSummary>? _cache;
    private readonly object _cacheLock = new object();

    public CommandStore(Platform platform)
    {
        // Every platform other than Revit maps to the rhino folder. For example, Revit uses
        // ApplicationData/Almetec/commands/revit.
        string subDir = platform == Platform.Revit ? "revit" : "rhino";
        _commandsDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Almetec",
            "commands",
            subDir
        );
    }

    /// <summary>
    /// Takes the folder directly and skips the platform mapping.
    /// </summary>
    internal CommandStore(string commandsDirectory)
    {
        _commandsDirectory = commandsDirectory;
    }

    public List<CommandSummary> LoadAll()
    {
        lock (_cacheLock)
        {
            // A copy is returned so callers cannot change the cache. The lock is released before
            // the disk scan, so two concurrent first calls may both scan, and whichever caches
            // last wins.
            if (_cache != null)
                return new List<CommandSummary>(_cache);
        }

        var results = new List<CommandSummary>();
        try
        {
            if (!Directory.Exists(_commandsDirectory))
                return CacheAndReturn(results);

            foreach (string file in Directory.GetFiles(_commandsDirectory, "*.json"))
            {
                string? json = ReadFile(file);
                if (json == null) continue;

                // Files that cannot be read, or whose summary cannot be extracted, are skipped.
                // Any exception during the scan stops it, and whatever was gathered so far is
                // cached.
                var summary = CommandConversationState.ExtractSummary(json);
                if (summary != null)
                    results.Add(summary);
            }
        }
        catch (Exception)
        {
        }

        return CacheAndReturn(results);
    }

    public CommandSummary? Load(Guid id)
    {
        lock (_cacheLock)
        {
            // Only a cache hit avoids the disk. A miss, or having no cache yet, reads the file and
            // does not add the result to the cache.
            var cached = _cache?.Find(c => c.Id == id);
            if (cached != null)
                return cached;
        }

        string? json = ReadFile(GetCommandPath(id));
        if (json == null)
            return null;

        return CommandConversationState.ExtractSummary(json);
    }

    public string? LoadState(Guid id)
    {
        return ReadFile(GetCommandPath(id));
    }

    public bool Save(Guid id, string stateJson)
    {
        try
        {
            WriteFile(id, stateJson);

            var summary = CommandConversationState.ExtractSummary(stateJson);
            if (summary != null)
            {
                lock (_cacheLock)
                {
                    // If LoadAll has not run yet, the cache stays null, and the next LoadAll picks
                    // this file up from disk.
                    if (_cache != null)
                    {
                        int idx = _cache.FindIndex(c => c.Id == id);
                        if (idx >= 0)
                            _cache[idx] = summary;
                        else
                            _cache.Add(summary);
                    }
                }
            }

            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public bool Delete(Guid id)
    {
        try
        {
            string path = GetCommandPath(id);
            if (File.Exists(path))
                File.Delete(path);

            lock (_cacheLock)
            {
                _cache?.RemoveAll(c => c.Id == id);
            }

            return true;
        }
        catch
        {
            return false;
        }
    }

    public bool Rename(Guid id, string newName)
    {
        string? json = ReadFile(GetCommandPath(id));
        if (json == null)
            return false;

        var state = CommandConversationState.Deserialize(json);
        state.CommandName = newName;
        state.UpdatedAt = DateTime.UtcNow;
        return Save(id, state.Serialize());
    }

    public bool NameExists(string name, Guid? excludeId = null)
    {
        return LoadAll().Exists(c =>
            c.Name.Equals(name, StringComparison.OrdinalIgnoreCase) &&
            (!excludeId.HasValue || c.Id != excludeId.Value));
    }

    public bool ToggleFavorite(Guid id)
    {
        string? json = ReadFile(GetCommandPath(id));
        if (json == null)
            return false;

        var state = CommandConversationState.Deserialize(json);
        state.Favorite = !state.Favorite;
        state.UpdatedAt = DateTime.UtcNow;
        return Save(id, state.Serialize());
    }

    public string GenerateUniqueName(string baseName)
    {
        if (!NameExists(baseName))
            return baseName;

        // Tries suffixes (2) through (999). For example, if "Wall" is taken the result is "Wall
        // (2)". Each try checks the cached copy from LoadAll. Past 999, the first eight hex
        // characters of a new Guid are used.
        for (int i = 2; i < 1000; i++)
        {
            string candidate = $"{baseName} ({i})";
            if (!NameExists(candidate))
                return candidate;
        }

        return $"{baseName} ({Guid.NewGuid().ToString("N").Substring(0, 8)})";
    }

    private string GetCommandPath(Guid id) => Path.Combine(_commandsDirectory, $"{id:N}.json");

    private List<CommandSummary> CacheAndReturn(List<CommandSummary> results)
    {
        lock (_cacheLock)
        {
            _cache = new List<CommandSummary>(results);
        }
        return results;
    }

    private static string? ReadFile(string path)
    {
        if (!File.Exists(path))
            return null;

        try
        {
            return File.ReadAllText(path);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void WriteFile(Guid id, string json)
    {
        Directory.CreateDirectory(_commandsDirectory);
        string path = GetCommandPath(id);
        // The text goes to a .tmp file first and is then moved over the target, so the target is
        // replaced only after the full text has been written.
        string tempPath = path + ".tmp";
        File.WriteAllText(tempPath, json);
        File.Move(tempPath, path, overwrite: true);
    }
}
