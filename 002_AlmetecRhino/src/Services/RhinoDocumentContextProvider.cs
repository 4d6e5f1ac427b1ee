/*
 * Describes the active Rhino document in two forms: a two-number summary of object and
 * selected-object counts, and a JSON element holding the version, document settings, statistics,
 * layers, selection and view. Each part is built by its own static method as anonymous objects,
 * then serialized once with the shared options. Listed items are capped by the limits below, while
 * the reported totals are uncapped counts.
 */
namespace Almetec.Rhino.Services;

using global::Rhino;
using global::Rhino.DocObjects;
using System.Text.Json;
using Almetec.Core.Constants;
using Almetec.Core.Models;
using Almetec.Core.Services;

public class RhinoDocumentContextProvider : IDocumentContextProvider
{
    /// <summary>
    /// These cap the layers listed, the objects tallied by type and the selected objects listed,
    /// which keeps the JSON bounded on large models.
    /// </summary>
    private const int MaxLayers = 10000;
    private const int MaxObjects = 1000;
    private const int MaxSelectedObjects = 200;

    public Task<DocumentSummary> GetSummaryAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        return Task.FromResult(CaptureSummaryOrDefault(CaptureSummary));
    }

    private static DocumentSummary CaptureSummary()
    {
        var doc = RhinoDoc.ActiveDoc;
        return doc is null
            ? new DocumentSummary(0, 0)
            : new DocumentSummary(doc.Objects?.Count ?? 0, doc.Objects?.GetSelectedObjects(false, false)?.Count() ?? 0);
    }

    /// <summary>
    /// Cancellation still propagates, but any other failure while reading the document yields a
    /// zero summary instead of an exception.
    /// </summary>
    internal static DocumentSummary CaptureSummaryOrDefault(Func<DocumentSummary> capture)
    {
        try
        {
            return capture();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return new DocumentSummary(0, 0);
        }
    }

    public Task<JsonElement?> BuildContextAsync(CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();

        var doc = RhinoDoc.ActiveDoc;
        // With no open document the result is null rather than an empty object.
        if (doc is null)
            return Task.FromResult<JsonElement?>(null);

        var context = new
        {
            rhinoVersion = RhinoApp.Version.ToString(),
            document = BuildDocumentInfo(doc),
            statistics = BuildStatistics(doc),
            layers = BuildLayerInfo(doc),
            selectedObjects = BuildSelectedObjectsInfo(doc),
            view = BuildViewInfo(doc)
        };

        // The layer and selection sequences are lazy, so the document is actually read here,
        // during serialization.
        return Task.FromResult<JsonElement?>(JsonSerializer.SerializeToElement(context, JsonDefaults.Options));
    }

    private static object BuildDocumentInfo(RhinoDoc doc)
    {
        return new
        {
            name = doc.Name ?? "Untitled",
            units = doc.ModelUnitSystem.ToString(),
            toleranceAbsolute = doc.ModelAbsoluteTolerance,
            toleranceAngularDegrees = doc.ModelAngleToleranceDegrees
        };
    }

    private static object BuildStatistics(RhinoDoc doc)
    {
        var objectTypes = new Dictionary<string, int>();

        if (doc.Objects != null)
        {
            // Only the first 1000 non-deleted objects are tallied, so the per-type counts can sum
            // to less than totalObjects.
            foreach (var obj in doc.Objects.Where(static o => !o.IsDeleted).Take(MaxObjects))
            {
                var typeName = obj.ObjectType.ToString();
                // A missing key reads as 0, so the first curve sets "Curve" to 1 and the next sets
                // it to 2.
                objectTypes[typeName] = objectTypes.GetValueOrDefault(typeName) + 1;
            }
        }

        return new
        {
            totalObjects = doc.Objects?.Count ?? 0,
            layerCount = doc.Layers?.Count ?? 0,
            selectedObjectCount = doc.Objects?.GetSelectedObjects(false, false)?.Count() ?? 0,
            objectTypes
        };
    }

    private static IEnumerable<object> BuildLayerInfo(RhinoDoc doc)
    {
        if (doc.Layers == null)
            return [];

        // Hidden objects are included, so a layer's count also covers objects the user cannot
        // currently see.
        var objectCountsByLayerIndex = doc.Objects is null
            ? new Dictionary<int, int>()
            : CountObjectsByLayerIndex(doc.Objects.GetObjectList(new ObjectEnumeratorSettings { HiddenObjects = true })
                .Select(static o => o.Attributes.LayerIndex));

        return doc.Layers
            .Where(static l => !l.IsDeleted)
            .Take(MaxLayers)
            .Select(layer =>
            {
                // Color channels become two-digit hex, so red 255, green 128 and blue 0 give
                // "#FF8000". Layers absent from the count dictionary report 0 objects.
                return new
                {
                    name = layer.Name,
                    fullPath = layer.FullPath,
                    color = $"#{layer.Color.R:X2}{layer.Color.G:X2}{layer.Color.B:X2}",
                    isCurrent = layer.Index == doc.Layers.CurrentLayerIndex,
                    objectCount = objectCountsByLayerIndex.GetValueOrDefault(layer.Index)
                };
            });
    }

    /// <summary>
    /// Tallies how often each layer index occurs. For indexes 2, 2, 5 it returns {2: 2, 5: 1}, and
    /// an empty input gives an empty dictionary.
    /// </summary>
    internal static IReadOnlyDictionary<int, int> CountObjectsByLayerIndex(IEnumerable<int> layerIndexes)
    {
        var counts = new Dictionary<int, int>();
        foreach (var layerIndex in layerIndexes)
            counts[layerIndex] = counts.GetValueOrDefault(layerIndex) + 1;

        return counts;
    }

    private static IEnumerable<object> BuildSelectedObjectsInfo(RhinoDoc doc)
    {
        var selectedObjects = doc.Objects?.GetSelectedObjects(false, false);
        if (selectedObjects == null)
            return [];

        // Only the first 200 selected objects are listed. A negative layer index gives a null
        // layer name instead of an indexer lookup.
        return selectedObjects
            .Take(MaxSelectedObjects)
            .Select(obj => new
            {
                id = obj.Id.ToString(),
                type = obj.ObjectType.ToString(),
                layer = obj.Attributes.LayerIndex >= 0
                    ? doc.Layers[obj.Attributes.LayerIndex]?.Name
                    : null
            });
    }

    private static object? BuildViewInfo(RhinoDoc doc)
    {
        var activeView = doc.Views.ActiveView;
        // Without an active view, the view entry is serialized as null.
        if (activeView == null)
            return null;

        var viewport = activeView.ActiveViewport;
        return new
        {
            name = viewport.Name,
            projection = viewport.IsParallelProjection ? "parallel" : "perspective",
            displayMode = viewport.DisplayMode?.EnglishName
        };
    }
}
