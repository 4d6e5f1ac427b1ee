/*
 * Stores conversations as JSON strings keyed by string id, plus one active id that may be null.
 */
using System.Collections.Generic;

namespace Almetec.Core.Services;

public interface IConversationStore
{
    Dictionary<string, string> LoadAll();
    string? Load(string id);
    void Save(string id, string json);
    void Delete(string id);
    string? GetActiveId();
    void SetActiveId(string? id);
}
