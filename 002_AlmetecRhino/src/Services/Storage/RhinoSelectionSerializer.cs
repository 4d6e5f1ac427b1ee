/*
 * Moves Rhino selections into and out of a portable form. SerializeCurrentSelection takes the
 * active document's selected objects through SerializeSelected into GeometryEntry records. It
 * packs them as gzip-compressed JSON with ToCompressedBytes and base64-encodes that into a
 * SelectionContextPayload. In the other direction, FromCompressedBytes unpacks the bytes and
 * DeserializeAndCreate rebuilds each geometry, recreating its layer path through EnsureLayer.
 * Objects that fail either way are logged to the Rhino command line and skipped, so a partial
 * result is possible.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Runtime;
using Almetec.Core.Constants;
using Almetec.Core.Models.Api;
using Almetec.Core.Services;

namespace Almetec.Rhino.Services.Storage;

/// <summary>
/// Serializable wrapper for Rhino selection data.
/// </summary>
public class RhinoSelectionData
{
    [JsonPropertyName("geometries")]
    public List<GeometryEntry> Geometries { get; set; } = [];
}

/// <summary>
/// Single geometry entry in selection data.
/// </summary>
public class GeometryEntry
{
    [JsonPropertyName("guid")]
    public string Guid { get; set; } = "";

    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("layer")]
    public string Layer { get; set; } = "";

    /// <summary>
    /// JSON-serialized geometry using Rhino's GeometryBase.ToJSON()
    /// </summary>
    [JsonPropertyName("geometry_json")]
    public string GeometryJson { get; set; } = "";
}

/// <summary>
/// Serializer for Rhino selections. Serializes selected geometry to compressed
/// bytes and can deserialize bytes back into Rhino geometry.
/// </summary>
public class RhinoSelectionSerializer : ISelectionSerializer
{
    public SelectionContextPayload? SerializeCurrentSelection()
    {
        var doc = RhinoDoc.ActiveDoc;
        if (doc is null)
        {
            return null;
        }

        var data = SerializeSelected(doc);
        // No open document and a selection that yields no usable geometry both return null, so
        // callers get no payload at all rather than an empty one.
        if (data.Geometries.Count == 0)
        {
            return null;
        }

        var compressedBase64 = Convert.ToBase64String(ToCompressedBytes(data));
        return new SelectionContextPayload
        {
            GeometryData = compressedBase64,
        };
    }

    /// <summary>
    /// Serializes the current selection from a Rhino document.
    /// </summary>
    public static RhinoSelectionData SerializeSelected(RhinoDoc doc)
    {
        var selectedObjects = doc.Objects.GetSelectedObjects(false, false);
        var data = new RhinoSelectionData();

        // This includes each object's user data in its geometry JSON.
        var serOptions = new SerializationOptions { WriteUserData = true };
        foreach (var obj in selectedObjects)
        {
            try
            {
                var geom = obj.Geometry;
                // Missing or invalid geometry, and geometry that serializes to an empty string,
                // are skipped without a message; only exceptions are logged.
                if (geom is null || !geom.IsValid)
                {
                    continue;
                }

                var json = geom.ToJSON(serOptions);
                if (string.IsNullOrEmpty(json))
                {
                    continue;
                }

                var entry = new GeometryEntry
                {
                    Guid = obj.Id.ToString(),
                    Type = obj.ObjectType.ToString(),
                    Layer = GetLayerFullPath(doc, obj),
                    GeometryJson = json,
                };
                data.Geometries.Add(entry);
            }
            catch (Exception ex)
            {
                // The catch is per object, so one failure does not discard the rest of the
                // selection.
                RhinoApp.WriteLine($"[Almetec] SelectionSerializer: Failed to serialize {obj.Id}: {ex.Message}");
            }
        }

        return data;
    }

    /// <summary>
    /// Deserializes and adds geometry to a Rhino document.
    /// Returns the GUIDs of the created objects.
    /// </summary>
    public static List<Guid> DeserializeAndCreate(RhinoDoc doc, RhinoSelectionData data)
    {
        var createdIds = new List<Guid>();

        foreach (var entry in data.Geometries)
        {
            try
            {
                // The stored Guid appears only in log messages, because the rebuilt object gets a
                // new id from Objects.Add.
                var geometry = DeserializeGeometry(entry.Type, entry.GeometryJson);
                if (geometry is null)
                {
                    RhinoApp.WriteLine($"[Almetec] SelectionSerializer: Failed to deserialize {entry.Guid}");
                    continue;
                }

                // Ensure layer exists
                var layerIndex = EnsureLayer(doc, entry.Layer);
                // Only the layer is restored from the entry; all other attributes take their
                // defaults.
                var attributes = new ObjectAttributes { LayerIndex = layerIndex };

                var guid = doc.Objects.Add(geometry, attributes);
                // Guid.Empty means the add produced no object, so that entry is left out of the
                // returned list.
                if (guid != Guid.Empty)
                {
                    createdIds.Add(guid);
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"[Almetec] SelectionSerializer: Failed to create {entry.Guid}: {ex.Message}");
            }
        }

        // The views redraw once after all entries, not per object, and they redraw even when
        // nothing was created.
        doc.Views.Redraw();
        return createdIds;
    }

    /// <summary>
    /// Serializes RhinoSelectionData to gzip-compressed JSON bytes.
    /// </summary>
    public static byte[] ToCompressedBytes(RhinoSelectionData data)
    {
        var json = JsonSerializer.Serialize(data, JsonDefaults.Options);
        var jsonBytes = Encoding.UTF8.GetBytes(json);

        using var output = new MemoryStream();
        // The GZipStream is disposed in its own block so the compressed tail is written before
        // ToArray reads the buffer; ToArray still works after the MemoryStream is closed.
        using (var gzip = new GZipStream(output, CompressionLevel.Optimal))
        {
            gzip.Write(jsonBytes, 0, jsonBytes.Length);
        }

        return output.ToArray();
    }

    /// <summary>
    /// Deserializes gzip-compressed JSON bytes into RhinoSelectionData.
    /// </summary>
    public static RhinoSelectionData FromCompressedBytes(byte[] compressedBytes)
    {
        using var input = new MemoryStream(compressedBytes);
        using var gzip = new GZipStream(input, CompressionMode.Decompress);
        using var output = new MemoryStream();
        gzip.CopyTo(output);

        var json = Encoding.UTF8.GetString(output.ToArray());
        // A JSON null yields an empty RhinoSelectionData, while corrupt gzip or JSON is not caught
        // here and throws to the caller.
        return JsonSerializer.Deserialize<RhinoSelectionData>(json, JsonDefaults.Options)
            ?? new RhinoSelectionData();
    }

    private static string GetLayerFullPath(RhinoDoc doc, RhinoObject obj)
    {
        // An out-of-range layer index or a null layer is recorded as Default, which EnsureLayer
        // maps to the current layer on the way back.
        if (obj.Attributes.LayerIndex >= 0 && obj.Attributes.LayerIndex < doc.Layers.Count)
        {
            return doc.Layers[obj.Attributes.LayerIndex]?.FullPath ?? "Default";
        }

        return "Default";
    }

    private static GeometryBase? DeserializeGeometry(string type, string json)
    {
        // Every branch, including the fallback, calls CommonObject.FromJSON, so the type string
        // does not change how the JSON is parsed.
        CommonObject? obj = type switch
        {
            "Brep" => CommonObject.FromJSON(json),
            "Mesh" => CommonObject.FromJSON(json),
            "Curve" or "LineCurve" or "PolyCurve" or "ArcCurve"
                or "PolylineCurve" or "NurbsCurve" => CommonObject.FromJSON(json),
            "RevSurface" or "Surface" or "NurbsSurface" or "PlaneSurface" => CommonObject.FromJSON(json),
            "Extrusion" => CommonObject.FromJSON(json),
            "Point" or "PointCloud" => CommonObject.FromJSON(json),
            "TextDot" => CommonObject.FromJSON(json),
            "Hatch" => CommonObject.FromJSON(json),
            "SubD" => CommonObject.FromJSON(json),
            _ => CommonObject.FromJSON(json),
        };

        // A parsed object that is not geometry yields null, which DeserializeAndCreate logs and
        // skips.
        return obj as GeometryBase;
    }

    private static int EnsureLayer(RhinoDoc doc, string layerPath)
    {
        // An empty path or Default puts the object on whatever layer is current in the target
        // document.
        if (string.IsNullOrEmpty(layerPath) || layerPath == "Default")
        {
            return doc.Layers.CurrentLayerIndex;
        }

        // Check if layer already exists
        var existingIndex = doc.Layers.FindByFullPath(layerPath, -1);
        if (existingIndex >= 0)
        {
            return existingIndex;
        }

        // Create layer chain: Parent::Child::GrandChild
        var parts = layerPath.Split(["::"], StringSplitOptions.RemoveEmptyEntries);
        var parentIndex = -1;
        var cumulative = "";

        // Take A::B::C where only A exists: A is found, B is added under A, then C is added under
        // B, and C's index is returned. Empty segments from doubled separators are dropped, and a
        // path made only of separators returns -1.
        foreach (var part in parts)
        {
            cumulative = string.IsNullOrEmpty(cumulative) ? part : cumulative + "::" + part;
            var idx = doc.Layers.FindByFullPath(cumulative, -1);
            if (idx < 0)
            {
                // Only the name and parent are set, so new layers otherwise take Layer defaults.
                var newLayer = new Layer { Name = part };
                if (parentIndex >= 0)
                {
                    newLayer.ParentLayerId = doc.Layers[parentIndex].Id;
                }

                idx = doc.Layers.Add(newLayer);
            }

            // Each level, whether found or created, becomes the parent of the next one.
            parentIndex = idx;
        }

        return parentIndex;
    }
}
