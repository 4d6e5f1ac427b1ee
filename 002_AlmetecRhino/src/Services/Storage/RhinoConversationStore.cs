/*
 * Persists conversation JSON in the active Rhino document's string table under one section, so the
 * data is saved with that document. Each conversation's state sits under its own prefixed key, a
 * separate JSON array lists the known ids, and a further key holds the active id. Every method
 * reads RhinoDoc.ActiveDoc on each call. When no document is open, each returns null or an empty
 * result, or does nothing.
 */
using System.Text.Json;
using Rhino;
using Almetec.Core.Constants;
using Almetec.Core.Services;

namespace Almetec.Rhino.Services.Storage;

/// <summary>
/// Conversation store that keeps conversation state in the Rhino document
/// user text block.
/// </summary>
public class RhinoConversationStore : IConversationStore
{
    private const string Section = "Almetec";
    private const string ConversationListKey = "ConversationList";
    private const string ActiveConversationKey = "ActiveConversation";
    private const string StatePrefix = "State_";

    public string? Load(string id)
    {
        var doc = RhinoDoc.ActiveDoc;
        return doc?.Strings.GetValue(Section, StatePrefix + id);
    }

    public Dictionary<string, string> LoadAll()
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc is null)
        {
            return [];
        }

        // LoadAll reaches states only through this id list, so a state key whose id is missing
        // from the list is not returned.
        var listJson = doc.Strings.GetValue(Section, ConversationListKey);
        if (string.IsNullOrEmpty(listJson))
        {
            return [];
        }

        List<string>? ids;
        try
        {
            ids = JsonSerializer.Deserialize<List<string>>(listJson);
        }
        catch
        {
            // A list that fails to parse counts as no conversations and does not throw.
            return [];
        }

        if (ids is null)
        {
            return [];
        }

        var result = new Dictionary<string, string>();
        foreach (var id in ids)
        {
            var json = doc.Strings.GetValue(Section, StatePrefix + id);
            // Ids listed without a stored state are skipped, and a duplicated id just writes the
            // same entry twice.
            if (!string.IsNullOrEmpty(json))
            {
                result[id] = json;
            }
        }
        return result;
    }

    public void Save(string id, string json)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc is null)
        {
            return;
        }

        // The state is written before the list is checked, and the list is rewritten only when the
        // id is new, so re-saving a known conversation changes one key.
        doc.Strings.SetString(Section, StatePrefix + id, json);

        // Update the ID list
        var ids = LoadIdList(doc);
        if (!ids.Contains(id))
        {
            ids.Add(id);
            SaveIdList(doc, ids);
        }
    }

    public void Delete(string id)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc is null)
        {
            return;
        }

        doc.Strings.Delete(Section, StatePrefix + id);

        var ids = LoadIdList(doc);
        // The list is saved even when the id was absent, in which case it is written back
        // unchanged.
        ids.Remove(id);
        SaveIdList(doc, ids);
    }

    public string? GetActiveId()
    {
        var doc = RhinoDoc.ActiveDoc;
        return doc?.Strings.GetValue(Section, ActiveConversationKey);
    }

    public void SetActiveId(string id)
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc is null)
        {
            return;
        }

        doc.Strings.SetString(Section, ActiveConversationKey, id);
    }

    private static List<string> LoadIdList(RhinoDoc doc)
    {
        var listJson = doc.Strings.GetValue(Section, ConversationListKey);
        if (string.IsNullOrEmpty(listJson))
        {
            return [];
        }

        try
        {
            // A JSON null literal deserializes to null and is replaced by an empty list, so
            // callers can always add to the result.
            return JsonSerializer.Deserialize<List<string>>(listJson) ?? [];
        }
        catch
        {
            return [];
        }
    }

    private static void SaveIdList(RhinoDoc doc, List<string> ids)
    {
        var json = JsonSerializer.Serialize(ids, JsonDefaults.Options);
        doc.Strings.SetString(Section, ConversationListKey, json);
    }
}
