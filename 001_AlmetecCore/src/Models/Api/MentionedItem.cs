/*
 * Items a user can mention, each exposing an id, display name and category through the abstract
 * base, which JSON ignores. Subclasses serialize their own fields and derive the shared ones from
 * them.
 */
using System.Text.Json.Serialization;
using System.Text.Json;
using Almetec.Core.Constants;

namespace Almetec.Core.Models.Api;

public abstract class MentionedItem
{
    [JsonIgnore] public abstract string Id { get; }
    [JsonIgnore] public abstract string DisplayName { get; }
    [JsonIgnore] public abstract string Category { get; }
}

public sealed class MentionedElement : MentionedItem
{
    [JsonPropertyName("unique_id")] public string UniqueId { get; set; } = string.Empty;
    [JsonPropertyName("family_name")] public string? FamilyName { get; set; }
    [JsonPropertyName("type_name")] public string? TypeName { get; set; }
    [JsonPropertyName("category")] public string? CategoryName { get; set; }

    [JsonIgnore] public override string Id => UniqueId;
    /// <summary>
    /// Without a family name the label uses the last eight characters of UniqueId, so the id needs
    /// at least eight; e.g. "abcdefghijkl" gives "Element efghijkl". A null TypeName leaves the
    /// text after the colon empty.
    /// </summary>
    [JsonIgnore] public override string DisplayName => FamilyName is null ? $"Element {UniqueId[^8..]}" : $"{FamilyName}: {TypeName}";
    [JsonIgnore] public override string Category => CategoryName ?? "Unknown";
}

public sealed class MentionedObject : MentionedItem
{
    [JsonPropertyName("guid")] public string Guid { get; set; } = string.Empty;
    [JsonPropertyName("type")] public string Type { get; set; } = string.Empty;
    [JsonPropertyName("layer")] public string? Layer { get; set; }

    [JsonIgnore] public override string Id => Guid;
    /// <summary>
    /// Type alone when Layer is null, otherwise the type followed by the layer in parentheses.
    /// </summary>
    [JsonIgnore] public override string DisplayName => Layer is null ? Type : $"{Type} ({Layer})";
    [JsonIgnore] public override string Category => Type;
}
