/*
 * Linear version history with a cursor, in undo/redo style. AddVersion drops every entry after the
 * cursor before appending, so stepping back and then adding discards the forward branch. GoPrev
 * and GoNext move one step and return null at the ends. ExportVersions and FromData let the list
 * and cursor be copied out and rebuilt.
 */
using System;
using System.Collections.Generic;

namespace Almetec.Core.Models;

public class CodeVersionEntry
{
    public required CodePair Code { get; init; }
    public List<string> Usings { get; init; } = [];
    public DateTime Timestamp { get; init; } = DateTime.UtcNow;
}

public class CodeVersionHistory
{
    private readonly List<CodeVersionEntry> _versions = [];
    /// <summary>
    /// A value of -1 means there is no current version, which only occurs while the list is empty.
    /// </summary>
    private int _currentIndex = -1;

    public int Count => _versions.Count;
    public int CurrentIndex => _currentIndex;
    public bool CanGoPrev => _currentIndex > 0;
    public bool CanGoNext => _currentIndex < _versions.Count - 1;

    public CodeVersionEntry? CurrentVersion =>
        _currentIndex >= 0 && _currentIndex < _versions.Count ? _versions[_currentIndex] : null;

    /// <summary>
    /// For example, a cursor at index 1 of 3 entries gives "v2/3".
    /// </summary>
    public string VersionInfo => _versions.Count == 0 ? "" : $"v{_currentIndex + 1}/{_versions.Count}";

    public void AddVersion(CodePair code, List<string> usings)
    {
        // With 4 entries and the cursor at 1, this removes the 2 entries at indexes 2 and 3. The
        // new entry then lands at index 2.
        if (_currentIndex < _versions.Count - 1)
            _versions.RemoveRange(_currentIndex + 1, _versions.Count - _currentIndex - 1);

        // Usings are copied so later edits to the caller's list do not alter the stored version.
        // The CodePair is kept by reference.
        _versions.Add(new CodeVersionEntry
        {
            Code = code,
            Usings = new List<string>(usings),
            Timestamp = DateTime.UtcNow
        });
        _currentIndex = _versions.Count - 1;
    }

    public CodeVersionEntry? GoPrev()
    {
        if (!CanGoPrev) return null;
        _currentIndex--;
        return _versions[_currentIndex];
    }

    public CodeVersionEntry? GoNext()
    {
        if (!CanGoNext) return null;
        _currentIndex++;
        return _versions[_currentIndex];
    }

    /// <summary>
    /// This returns a new list, but the entries inside it are the same objects.
    /// </summary>
    public List<CodeVersionEntry> ExportVersions() => [.. _versions];

    public static CodeVersionHistory FromData(List<CodeVersionEntry> versions, int currentIndex)
    {
        var history = new CodeVersionHistory();
        history._versions.AddRange(versions);
        // The clamp keeps the cursor valid. An index of 7 over 3 entries becomes 2, and an empty
        // list forces -1.
        history._currentIndex = Math.Clamp(currentIndex, -1, versions.Count - 1);
        return history;
    }
}
