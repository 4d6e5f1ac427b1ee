/*
 * Loads .3dm, .dwg and .dxf model files into a live Rhino document, and removes them again. A link
 * becomes one embedded block definition with one placed instance; an import becomes free objects
 * under a new root layer. Each load first reads the file into a separate headless RhinoDoc. .3dm
 * files are rebuilt from File3dm by hand, DWG/DXF go through FileDwg.Read with an $INSUNITS
 * overlay, and any other case falls back to headless Import. LinkModel and ImportModel then copy
 * objects into the target, remapping layer indexes, scaling by the ratio between the two unit
 * systems and recreating nested block definitions through a per-call context. Unload deletes one
 * object or block, or a whole layer subtree, together with the nested definition trees it depends
 * on.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using ACadSharp;
using ACadSharp.IO;
using ACadSharp.Types.Units;
using Rhino;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Almetec.Core.Dwg;

namespace Almetec.Rhino.Services.Loading
{
    // Block link / import host primitive.
    // Loads .3dm/.dwg/.dxf either as an embedded block (InstanceDefinition + InstanceObject)
    // or as an unencapsulated import (free objects on a dedicated layer). DWG/DXF come in via
    // RhinoCommon's headless FileIO importer — no interactive Eto command, no BakeUnattended
    // (that command has no DWG/DXF importer and errors “No importer available for [.dwg]”).
    public static class RhinoModelLoadHost
    {
        // --- Pure helpers (unit-testable) ---

        private static readonly HashSet<string> HeadlessExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".dwg",
            ".dxf",
            ".3dm",
        };

        /// <summary>
        /// Only the extension is checked, case-insensitively, so "Part.DWG" passes and a name with
        /// no extension (GetExtension gives "") fails; the file itself is not opened.
        /// </summary>
        public static bool IsHeadlessReadSupported(string filePath)
        {
            var extension = Path.GetExtension(filePath);
            return HeadlessExtensions.Contains(extension);
        }

        /// <summary>
        /// Returns the factor that turns source-unit coordinates into target-unit coordinates. For
        /// example, millimeters into meters gives 0.001 and inches into millimeters gives 25.4.
        /// </summary>
        public static double ComputeUnitScale(UnitSystem source, UnitSystem target)
        {
            // A None or Unset unit on either side means the ratio is unknown, so the geometry is
            // left unscaled instead of guessing.
            if (source == UnitSystem.None || source == UnitSystem.Unset) return 1.0;
            if (target == UnitSystem.None || target == UnitSystem.Unset) return 1.0;
            if (source == target) return 1.0;

            try
            {
                // RhinoCommon native: scale that converts source-unit coords into target-unit coords.
                return RhinoMath.UnitScale(source, target);
            }
            catch (DllNotFoundException)
            {
                // rhino_1 native runtime not loadable? Same math in pure managed code.
                // Without this fallback, any host that hits this statement without the
                // native binding fails at type-init and tears down the MCP server.
                return ManagedUnitScale(source, target);
            }
        }

        /// <summary>
        /// Divides the source unit's length in meters by the target's. For example, Feet to Inches
        /// is 0.3048 / 0.0254 = 12.
        /// </summary>
        private static double ManagedUnitScale(UnitSystem source, UnitSystem target)
        {
            var sourceMeters = UnitSystemMeters(source);
            var targetMeters = UnitSystemMeters(target);
            // An enum value missing from UnitSystemMeters yields 0, and this guard returns 1.0
            // instead of dividing by zero or returning zero.
            if (sourceMeters <= 0.0 || targetMeters <= 0.0) return 1.0;
            return sourceMeters / targetMeters;
        }

        /// <summary>
        /// Length of one unit in meters. Any enum value not listed here maps to 0.0, which
        /// ManagedUnitScale treats as unknown.
        /// </summary>
        private static double UnitSystemMeters(UnitSystem unitSystem) => unitSystem switch
        {
            UnitSystem.Angstroms => 1e-10,
            UnitSystem.Nanometers => 1e-9,
            UnitSystem.Microns => 1e-6,
            UnitSystem.Millimeters => 1e-3,
            UnitSystem.Centimeters => 1e-2,
            UnitSystem.Decimeters => 1e-1,
            UnitSystem.Meters => 1.0,
            UnitSystem.Dekameters => 1e1,
            UnitSystem.Hectometers => 1e2,
            UnitSystem.Kilometers => 1e3,
            UnitSystem.Megameters => 1e6,
            UnitSystem.Gigameters => 1e9,
            UnitSystem.Microinches => 2.54e-8,
            UnitSystem.Mils => 2.54e-5,
            UnitSystem.Inches => 0.0254,
            UnitSystem.Feet => 0.3048,
            UnitSystem.Yards => 0.9144,
            UnitSystem.Miles => 1609.344,
            UnitSystem.PrinterPoints => 0.0254 / 72.0,
            UnitSystem.PrinterPicas => 0.0254 / 6.0,
            UnitSystem.NauticalMiles => 1852.0,
            UnitSystem.Astronomical => 149_597_870_700.0,
            UnitSystem.LightYears => 9_460_730_472_580_800.0,
            UnitSystem.Parsecs => 30_856_775_814_913_670.0,
            _ => 0.0,
        };

        // When a load argument the MCP tool sends doesn't survive plugin -> GH_IO -> Almetec, the
        // headless reader fails without any cause. Surface why directly (missing file, unsupported
        // extension) so the failure isn't silent; otherwise fall through to the generic read error.
        public static string GetHeadlessReadError(string filePath)
        {
            // The checks run in order, so the extension message is only reached for a file that
            // exists. An empty path never reaches GetFullPath.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return "file_path is empty";
            }

            var full = Path.GetFullPath(filePath);
            if (!File.Exists(full))
            {
                return $"File not found: {full}";
            }

            // Checks the caller's path instead of the resolved one; both carry the same extension.
            if (!IsHeadlessReadSupported(filePath))
            {
                var ext = Path.GetExtension(full);
                // A path without an extension would otherwise print an empty name in the message.
                if (string.IsNullOrEmpty(ext)) ext = "this extension";
                return $"Headless preview for {ext} is not supported; use load_model first, then call analyze_model on the live document";
            }

            // Reached when the file exists and its extension is supported, so the reader itself
            // must have rejected the content.
            return $"Failed to read: {full}";
        }

        // Read a Rhino-natively-supported file (DWG/DXF/3DM) into a headless document, copying
        // the source's ModelUnitSystem onto the returned doc so downstream unit-aware code
        // (RhinoScriptGeometry, fast-path readers, etc.) sees the correct unit. For DWG/DXF,
        // we also read $INSUNITS directly from the file header so files with unset RhinoCommon
        // units still round-trip to their declared unit. On read/import failure the returned
        // doc is disposed and null is returned — never leak an unfinished doc to a caller.
        public static RhinoDoc ReadHeadless(string fullPath)
        {
            // Missing files and unsupported extensions return null before any headless document is
            // created.
            if (!File.Exists(fullPath)) return null;
            if (!IsHeadlessReadSupported(fullPath)) return null;
            // The extension was already validated, so anything that is not .3dm here is .dwg or
            // .dxf.
            return Path.GetExtension(fullPath).ToLowerInvariant() == ".3dm"
                ? Read3dmHeadless(fullPath)
                : ReadDwgHeadless(fullPath);
        }

        /// <summary>
        /// Entry point for both load modes. Validation problems and exceptions come back as Failed
        /// results instead of propagating.
        /// </summary>
        public static RhinoModelLoadResult Load(RhinoDoc doc, string filePath, bool link)
        {
            if (doc == null) return RhinoModelLoadResult.Failed("No active Rhino document");
            if (string.IsNullOrWhiteSpace(filePath)) return RhinoModelLoadResult.Failed("file_path is empty");

            // A relative path is resolved against the process's current directory, and the
            // resolved form is what appears in every later message and result.
            var fullPath = Path.GetFullPath(filePath);
            if (!File.Exists(fullPath)) return RhinoModelLoadResult.Failed("File not found: " + fullPath);

            try
            {
                return link ? LinkModel(doc, fullPath) : ImportModel(doc, fullPath);
            }
            catch (Exception ex)
            {
                // The message is prefixed with the exception type name, for example "IOException:
                // ...", so the caller can tell failure kinds apart from the text alone.
                return RhinoModelLoadResult.Failed(ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// When both arguments are given, objectId wins and layerName is ignored.
        /// </summary>
        public static RhinoModelLoadResult Unload(RhinoDoc doc, string objectId, string layerName)
        {
            if (doc == null) return RhinoModelLoadResult.Failed("No active Rhino document");

            try
            {
                if (!string.IsNullOrWhiteSpace(objectId)) return UnloadObject(doc, objectId);
                if (!string.IsNullOrWhiteSpace(layerName)) return UnloadLayer(doc, layerName);
                return RhinoModelLoadResult.Failed("object_id or layer_name must be provided");
            }
            catch (Exception ex)
            {
                return RhinoModelLoadResult.Failed(ex.GetType().Name + ": " + ex.Message);
            }
        }

        // Force-copy $INSUNITS from the DWG/DXF onto hdoc when the file declares a real unit.
        // RhinoCommon's FileDwg.Read isn't 100% reliable about mapping $INSUNITS, and when hdoc
        // started with unset units it stays unset; this read-only overlay fills that gap
        // without ever overriding a meaningful Rhino-applied unit.
        private static RhinoDoc ReadDwgHeadless(string fullPath)
        {
            var hdoc = RhinoDoc.CreateHeadless(null);
            if (hdoc == null) return null;

            var options = new FileDwgReadOptions();
            // If the DWG/DXF read fails, the headless doc is disposed before returning null, so
            // the caller never receives a partly filled document.
            if (!FileDwg.Read(fullPath, hdoc, options))
            {
                hdoc.Dispose();
                return null;
            }

            // Runs after FileDwg.Read, so whenever the header maps to a real unit that unit
            // replaces whatever the read assigned.
            ApplyDwgUnits(fullPath, hdoc);
            return hdoc;
        }

        /// <summary>
        /// Best-effort unit overlay shared by ReadDwgHeadless and the Import path in ReadForLoad;
        /// any failure leaves the document's units as they were.
        /// </summary>
        private static void ApplyDwgUnits(string fullPath, RhinoDoc hdoc)
        {
            try
            {
                var insUnits = DwgUnitsReader.ReadInsUnits(fullPath);
                var units = MapDwgUnits(insUnits);
                // Unitless or unmapped header values come back as None and leave the document's
                // units unchanged.
                if (units != UnitSystem.None && units != UnitSystem.Unset)
                {
                    hdoc.ModelUnitSystem = units;
                }
            }
            catch
            {
                // Partial DWG without $INSUNITS or ACadSharp failure → overlay is best-effort.
            }
        }

        /// <summary>
        /// Maps ACadSharp header units onto RhinoCommon units. US survey units collapse onto their
        /// international counterparts, so the tiny survey-foot difference is not kept. Any other
        /// value, including unitless, becomes None.
        /// </summary>
        internal static UnitSystem MapDwgUnits(UnitsType insUnits) => insUnits switch
        {
            UnitsType.Inches => UnitSystem.Inches,
            UnitsType.Feet => UnitSystem.Feet,
            UnitsType.Miles => UnitSystem.Miles,
            UnitsType.Millimeters => UnitSystem.Millimeters,
            UnitsType.Centimeters => UnitSystem.Centimeters,
            UnitsType.Meters => UnitSystem.Meters,
            UnitsType.Kilometers => UnitSystem.Kilometers,
            UnitsType.Microinches => UnitSystem.Microinches,
            UnitsType.Mils => UnitSystem.Mils,
            UnitsType.Yards => UnitSystem.Yards,
            UnitsType.Angstroms => UnitSystem.Angstroms,
            UnitsType.Nanometers => UnitSystem.Nanometers,
            UnitsType.Microns => UnitSystem.Microns,
            UnitsType.Decimeters => UnitSystem.Decimeters,
            UnitsType.Dekameters => UnitSystem.Dekameters,
            UnitsType.Hectometers => UnitSystem.Hectometers,
            UnitsType.Gigameters => UnitSystem.Gigameters,
            UnitsType.Astronomical => UnitSystem.Astronomical,
            UnitsType.Lightyears => UnitSystem.LightYears,
            UnitsType.Parsecs => UnitSystem.Parsecs,
            UnitsType.USSurveyFeet => UnitSystem.Feet,
            UnitsType.USSurveyInch => UnitSystem.Inches,
            UnitsType.USSurveyYard => UnitSystem.Yards,
            UnitsType.USSurveyMile => UnitSystem.Miles,
            _ => UnitSystem.None,
        };

        /// <summary>
        /// Rebuilds a headless document from a File3dm. The order is units, then layers so
        /// attributes can be remapped, then block definitions, then top-level objects. Returns null
        /// (disposing the doc) when nothing at all was added.
        /// </summary>
        private static RhinoDoc Read3dmHeadless(string fullPath)
        {
            var model = File3dm.Read(fullPath);
            // An unreadable file returns here before any headless doc exists, so there is nothing
            // to dispose.
            if (model == null) return null;

            var hdoc = RhinoDoc.CreateHeadless(null);
            if (hdoc == null) return null;

            ApplyFile3dmSettings(model, hdoc);
            var layerMap = CopyFile3dmLayers(model, hdoc);
            // The headless doc's current layer is the fallback for any object whose source layer
            // has no mapping. The set of definition member ids lets the top-level pass skip block
            // contents.
            var context = new File3dmTransferContext(
                model,
                hdoc,
                layerMap,
                CurrentLayerIndex(hdoc),
                CollectFile3dmDefinitionObjectIds(model));
            var addedCount = 0;

            foreach (var definition in model.AllInstanceDefinitions)
            {
                if (definition.IsDeleted) continue;
                // Definitions count toward addedCount, so a file holding only block definitions
                // and no placed instances still produces a document.
                if (CopyFile3dmInstanceDefinition(context, definition) >= 0) addedCount++;
            }

            foreach (var sourceObject in model.Objects)
            {
                if (sourceObject.IsDeleted || sourceObject.Geometry == null) continue;
                // Objects that belong to a block definition are already inside that definition, so
                // adding them here would duplicate them as loose geometry.
                if (context.DefinitionObjectIds.Contains(sourceObject.Id)) continue;
                if (AddFile3dmTopLevelObject(context, sourceObject) != Guid.Empty) addedCount++;
            }

            if (addedCount == 0)
            {
                hdoc.Dispose();
                return null;
            }

            return hdoc;
        }

        private static void ApplyFile3dmSettings(File3dm model, RhinoDoc hdoc)
        {
            var units = model.Settings.ModelUnitSystem;
            // A file without a real unit keeps the headless doc's default unit instead of being
            // set to None or Unset.
            if (units == UnitSystem.None || units == UnitSystem.Unset) return;
            hdoc.ModelUnitSystem = units;
        }

        /// <summary>
        /// Builds a map from source layer index to headless-doc layer index. The recursion inside
        /// CopyFile3dmLayer creates parents before children whatever order the table lists them in.
        /// </summary>
        private static Dictionary<int, int> CopyFile3dmLayers(File3dm model, RhinoDoc hdoc)
        {
            var map = new Dictionary<int, int>();
            foreach (var sourceLayer in model.AllLayers)
            {
                if (sourceLayer.IsDeleted) continue;
                CopyFile3dmLayer(model, hdoc, sourceLayer, map);
            }
            return map;
        }

        private static int CopyFile3dmLayer(File3dm model, RhinoDoc hdoc, Layer sourceLayer, Dictionary<int, int> layerMap)
        {
            // Memoized, so a parent already created through a child's recursion is not created
            // twice.
            if (layerMap.TryGetValue(sourceLayer.Index, out var mapped)) return mapped;

            var targetParentId = Guid.Empty;
            var fallback = -1;
            // When the parent is missing or deleted, the layer is created at root level and there
            // is no parent index to fall back on.
            if (sourceLayer.ParentLayerId != Guid.Empty)
            {
                var sourceParent = model.AllLayers.FindId(sourceLayer.ParentLayerId);
                if (sourceParent != null && !sourceParent.IsDeleted)
                {
                    fallback = CopyFile3dmLayer(model, hdoc, sourceParent, layerMap);
                    // The parent's index doubles as the fallback if this layer itself cannot be
                    // added.
                    if (fallback >= 0) targetParentId = hdoc.Layers[fallback].Id;
                }
            }

            var preferredName = string.IsNullOrWhiteSpace(sourceLayer.Name) ? "Layer" : sourceLayer.Name;
            // A layer with the same name under the same parent is reused instead of duplicated.
            // Two source layers sharing name and parent therefore merge into one target layer.
            var existing = FindLayerByParentAndName(hdoc, targetParentId, preferredName);
            if (existing != null)
            {
                layerMap[sourceLayer.Index] = existing.Index;
                return existing.Index;
            }

            var layer = NewLayer(preferredName, sourceLayer.Color, sourceLayer.IsVisible, sourceLayer.IsLocked);
            layer.ParentLayerId = targetParentId;
            // If Add rejects the layer (negative index), it is retried once under a sibling-unique
            // name such as "Walls_2".
            var index = hdoc.Layers.Add(layer);
            if (index < 0)
            {
                layer = NewLayer(
                    UniqueChildLayerName(hdoc, targetParentId, preferredName),
                    sourceLayer.Color,
                    sourceLayer.IsVisible,
                    sourceLayer.IsLocked);
                layer.ParentLayerId = targetParentId;
                index = hdoc.Layers.Add(layer);
            }
            // The map never receives a negative value: it falls back to the parent's index,
            // otherwise to the current layer, which CurrentLayerIndex clamps to at least 0.
            if (index < 0) index = fallback >= 0 ? fallback : CurrentLayerIndex(hdoc);
            layerMap[sourceLayer.Index] = index;
            return index;
        }

        /// <summary>
        /// Union of the member ids of every non-deleted definition. A member shared by several
        /// definitions appears once.
        /// </summary>
        private static HashSet<Guid> CollectFile3dmDefinitionObjectIds(File3dm model)
        {
            var ids = new HashSet<Guid>();
            foreach (var definition in model.AllInstanceDefinitions)
            {
                if (definition.IsDeleted) continue;
                foreach (var id in definition.GetObjectIds()) ids.Add(id);
            }
            return ids;
        }

        /// <summary>
        /// Returns the new object's id, or Guid.Empty when the object is skipped. No unit scaling
        /// happens here because the headless doc takes the file's own unit.
        /// </summary>
        private static Guid AddFile3dmTopLevelObject(File3dmTransferContext context, File3dmObject sourceObject)
        {
            var attributes = CopyFile3dmAttributes(context, sourceObject.Attributes);
            if (sourceObject.Geometry is InstanceReferenceGeometry sourceInstance)
            {
                // A reference whose definition is missing or deleted is dropped instead of being
                // added as raw reference geometry.
                if (!TryGetFile3dmInstanceDefinition(context.Model, sourceInstance, out var sourceDefinition))
                {
                    return Guid.Empty;
                }
                // Copies the definition on demand; when the definition pass already copied it,
                // this returns the memoized index.
                var definitionIndex = CopyFile3dmInstanceDefinition(context, sourceDefinition);
                return definitionIndex < 0 ? Guid.Empty : context.Target.Objects.AddInstanceObject(definitionIndex, sourceInstance.Xform, attributes);
            }

            var geometry = sourceObject.Geometry?.Duplicate();
            return geometry == null ? Guid.Empty : context.Target.Objects.Add(geometry, attributes);
        }

        /// <summary>
        /// Builds one member geometry for a definition being copied. Nested references are rebuilt
        /// to point at the copied definition's id in the target document.
        /// </summary>
        private static GeometryBase CreateFile3dmDefinitionGeometry(File3dmTransferContext context, File3dmObject sourceObject)
        {
            if (sourceObject.Geometry is InstanceReferenceGeometry sourceInstance)
            {
                if (!TryGetFile3dmInstanceDefinition(context.Model, sourceInstance, out var sourceDefinition))
                {
                    return null;
                }
                var definitionIndex = CopyFile3dmInstanceDefinition(context, sourceDefinition);
                if (definitionIndex < 0) return null;
                return new InstanceReferenceGeometry(context.Target.InstanceDefinitions[definitionIndex].Id, sourceInstance.Xform);
            }

            return sourceObject.Geometry?.Duplicate();
        }

        /// <summary>
        /// Copies a File3dm block definition into the target and returns its index, or -1. Results
        /// are memoized by source id, and DefinitionsInProgress breaks cycles.
        /// </summary>
        private static int CopyFile3dmInstanceDefinition(File3dmTransferContext context, InstanceDefinitionGeometry sourceDefinition)
        {
            if (sourceDefinition.IsDeleted || sourceDefinition.Id == Guid.Empty) return -1;
            if (context.DefinitionMap.TryGetValue(sourceDefinition.Id, out var mapped)) return mapped;
            // Cycle guard: if A contains B and B contains A, the inner visit to A returns -1. B is
            // then built without its reference to A, and A is built after it.
            if (!context.DefinitionsInProgress.Add(sourceDefinition.Id)) return -1;

            try
            {
                var geometry = new List<GeometryBase>();
                var attributes = new List<ObjectAttributes>();
                foreach (var objectId in sourceDefinition.GetObjectIds())
                {
                    // Member ids that no longer resolve to a live object with geometry are skipped
                    // instead of failing the whole definition.
                    var sourceObject = context.Model.Objects.FindId(objectId) as File3dmObject;
                    if (sourceObject == null || sourceObject.IsDeleted || sourceObject.Geometry == null) continue;
                    var definitionGeometry = CreateFile3dmDefinitionGeometry(context, sourceObject);
                    if (definitionGeometry == null) continue;
                    geometry.Add(definitionGeometry);
                    attributes.Add(CopyFile3dmAttributes(context, sourceObject.Attributes));
                }
                // A definition with no copyable members is neither created nor memoized, so every
                // later reference to it also returns -1.
                if (geometry.Count == 0) return -1;

                // The name is sanitized and made unique in the target; for example, "Door Frame"
                // becomes "Door_Frame", or "Door_Frame_2" if that name is taken.
                var name = UniqueDefinitionNameFromBase(context.Target, sourceDefinition.Name);
                // Every copied definition gets Point3d.Origin as its base point. Null description
                // and URL fields become empty strings.
                var index = context.Target.InstanceDefinitions.Add(
                    name,
                    sourceDefinition.Description ?? "",
                    sourceDefinition.Url ?? "",
                    sourceDefinition.UrlDescription ?? "",
                    Point3d.Origin,
                    geometry,
                    attributes);
                // Only successful adds are memoized, so a failed Add is attempted again on the
                // next reference.
                if (index >= 0) context.DefinitionMap[sourceDefinition.Id] = index;
                return index;
            }
            finally
            {
                // Runs even when an exception escapes, so a failure cannot leave the id marked in
                // progress and block every later copy of it.
                context.DefinitionsInProgress.Remove(sourceDefinition.Id);
            }
        }

        private static bool TryGetFile3dmInstanceDefinition(
            File3dm model,
            InstanceReferenceGeometry instanceGeometry,
            out InstanceDefinitionGeometry sourceDefinition)
        {
            // Resolves the reference through its parent definition id; a missing or deleted
            // definition yields false and a null out value.
            var definition = model.AllInstanceDefinitions.FindId(instanceGeometry.ParentIdefId) as InstanceDefinitionGeometry;
            if (definition != null && !definition.IsDeleted)
            {
                sourceDefinition = definition;
                return true;
            }
            sourceDefinition = null;
            return false;
        }

        private static ObjectAttributes CopyFile3dmAttributes(File3dmTransferContext context, ObjectAttributes sourceAttributes)
        {
            // Null source attributes become a fresh ObjectAttributes. An object on a deleted
            // source layer has no map entry and lands on the fallback layer.
            var attributes = sourceAttributes?.Duplicate() ?? new ObjectAttributes();
            attributes.LayerIndex = context.LayerMap.TryGetValue(attributes.LayerIndex, out var mapped)
                ? mapped
                : context.FallbackLayerIndex;
            return attributes;
        }

        // Reads $source into a headless doc. Native formats get unit overlay from ReadHeadless;
        // others use Rhino's headless Import when available. If neither succeeds, null is returned.
        private static RhinoDoc ReadForLoad(string fullPath)
        {
            // The headless reader is tried first for every file. If it returns null, including a
            // .3dm that produced no objects, a fresh document attempts Rhino's general Import.
            var headless = ReadHeadless(fullPath);
            if (headless != null) return headless;

            var hdoc = RhinoDoc.CreateHeadless(null);
            if (hdoc == null) return null;
            if (hdoc.Import(fullPath))
            {
                var ext = Path.GetExtension(fullPath).ToLowerInvariant();
                if (ext == ".dwg" || ext == ".dxf")
                {
                    // The Import path bypasses ReadDwgHeadless, so the $INSUNITS overlay is
                    // applied here as well.
                    ApplyDwgUnits(fullPath, hdoc);
                }
                return hdoc;
            }

            hdoc.Dispose();
            return null;
        }

        /// <summary>
        /// Wraps the whole file as one new block definition and places a single instance of it. The
        /// using declaration disposes the headless source on every return path.
        /// </summary>
        private static RhinoModelLoadResult LinkModel(RhinoDoc doc, string fullPath)
        {
            using var source = ReadForLoad(fullPath);
            if (source == null) return RhinoModelLoadResult.Failed("Failed to read for block load: " + fullPath);

            // The unit scale goes only on the placed instance's transform; the definition geometry
            // stays in source units.
            var sourceToTarget = UnitScaleTransform(ComputeUnitScale(source.ModelUnitSystem, doc.ModelUnitSystem));
            // The layer map is empty, so every member is remapped to the target's current layer.
            var context = new TransferContext(source, doc, new Dictionary<int, int>(), CurrentLayerIndex(doc));
            var geometry = new List<GeometryBase>();
            var attributes = new List<ObjectAttributes>();
            foreach (var sourceObject in source.Objects)
            {
                // Nested blocks become separate copied definitions referenced from inside the new
                // one, instead of being flattened.
                var definitionGeometry = CreateTransferredDefinitionGeometry(context, sourceObject);
                if (definitionGeometry == null) continue;
                geometry.Add(definitionGeometry);
                attributes.Add(CopyAttributes(context, sourceObject.Attributes));
            }
            if (geometry.Count == 0) return RhinoModelLoadResult.Failed("No loadable geometry found: " + fullPath);

            // The name has the form "Almetec_Link_<sanitized file name>", with _2, _3 and so on
            // appended when it is already taken.
            var definitionName = UniqueDefinitionName(doc, fullPath);
            var definitionIndex = doc.InstanceDefinitions.Add(
                definitionName,
                "",
                Point3d.Origin,
                geometry,
                attributes);
            if (definitionIndex < 0) return RhinoModelLoadResult.Failed("Failed to create embedded block definition: " + definitionName);

            // For a millimeter file linked into a meter document, this transform is a uniform
            // 0.001 scale about the world origin.
            var instanceId = doc.Objects.AddInstanceObject(definitionIndex, sourceToTarget);
            if (instanceId == Guid.Empty)
            {
                // Removes the definition just created, so a failed placement does not leave an
                // unused top-level definition behind.
                doc.InstanceDefinitions.Delete(definitionIndex, true, true);
                return RhinoModelLoadResult.Failed("Failed to place block instance: " + definitionName);
            }

            return new RhinoModelLoadResult
            {
                Success = true,
                Mode = "link",
                FilePath = fullPath,
                ObjectId = instanceId.ToString(),
                DefinitionName = definitionName,
                LoadedObjectCount = geometry.Count,
            };
        }

        /// <summary>
        /// Recreates the source's layer tree under a fresh root layer and adds each top-level
        /// object with unit scaling applied.
        /// </summary>
        private static RhinoModelLoadResult ImportModel(RhinoDoc doc, string fullPath)
        {
            using var source = ReadForLoad(fullPath);
            if (source == null) return RhinoModelLoadResult.Failed("Failed to read for import: " + fullPath);

            // The same factor drives both paths: plain geometry is transformed directly, and block
            // instances get it premultiplied onto their own transform.
            var scale = ComputeUnitScale(source.ModelUnitSystem, doc.ModelUnitSystem);
            var sourceToTarget = UnitScaleTransform(scale);

            var rootLayerName = UniqueRootLayerName(doc, fullPath);
            var rootLayerIndex = doc.Layers.Add(NewLayer(rootLayerName, Color.DarkSlateGray, true, false));
            // A failure to create the root layer aborts the import before any object is added.
            if (rootLayerIndex < 0) return RhinoModelLoadResult.Failed("Failed to create parent layer for import: " + rootLayerName);

            var rootLayer = doc.Layers[rootLayerIndex];
            // Every source layer, roots included, ends up beneath the new root layer, and the map
            // links source indexes to those new layers.
            var layerMap = CopySourceLayersUnderParent(source, doc, rootLayer.Id, rootLayerIndex);
            // The root layer is the fallback, so an object whose source layer was not copied still
            // lands inside the import's layer tree.
            var context = new TransferContext(source, doc, layerMap, rootLayerIndex);
            var addedCount = 0;

            foreach (var sourceObject in source.Objects)
            {
                var targetObject = AddTransferredTopLevelObject(context, sourceObject, scale, sourceToTarget);
                if (targetObject != Guid.Empty) addedCount++;
            }

            // On an empty result the root layer and its new children are removed through
            // UnloadLayer, so a failed import leaves no empty layers behind.
            if (addedCount == 0)
            {
                UnloadLayer(doc, rootLayer.FullPath);
                return RhinoModelLoadResult.Failed("No loadable geometry found: " + fullPath);
            }

            return new RhinoModelLoadResult
            {
                Success = true,
                Mode = "import",
                FilePath = fullPath,
                LayerName = rootLayer.FullPath,
                LoadedObjectCount = addedCount,
            };
        }

        /// <summary>
        /// Block instances are handled as a whole link: the definition and its nested tree are
        /// deleted. Any other object is deleted by id.
        /// </summary>
        private static RhinoModelLoadResult UnloadObject(RhinoDoc doc, string objectId)
        {
            // Non-GUID text fails here, before any document lookup.
            if (!Guid.TryParse(objectId, out var id)) return RhinoModelLoadResult.Failed("Invalid object_id: " + objectId);

            var obj = doc.Objects.Find(id);
            if (obj == null) return RhinoModelLoadResult.Failed("Object not found: " + objectId);

            if (obj is InstanceObject instance && instance.InstanceDefinition != null)
            {
                var name = instance.InstanceDefinition.Name;
                // The nested tree is gathered before the root definition is deleted, while its
                // member objects can still be walked.
                var definitionTree = InstanceDefinitionTreeIds(doc, instance.InstanceDefinition);
                // Rhino deletes direct child instances and unused definitions; nested definitions
                // can remain visible/findable until their transitive dependency tree is cleaned up.
                if (!doc.InstanceDefinitions.Delete(instance.InstanceDefinition.Index, true, true))
                {
                    return RhinoModelLoadResult.Failed("Failed to delete block definition: " + name);
                }
                // Skip(1) drops the root, which CollectInstanceDefinitionTreeIds always places
                // first and which was just deleted.
                DeleteInstanceDefinitions(doc, definitionTree.Skip(1));
                return new RhinoModelLoadResult
                {
                    Success = true,
                    Mode = "unload_link",
                    ObjectId = objectId,
                    DefinitionName = name,
                    DeletedCount = 1,
                };
            }

            var deleted = doc.Objects.Delete(id, true) ? 1 : 0;
            return deleted == 0
                ? RhinoModelLoadResult.Failed("Failed to delete object: " + objectId)
                : new RhinoModelLoadResult { Success = true, Mode = "unload_object", ObjectId = objectId, DeletedCount = deleted };
        }

        /// <summary>
        /// Removes every object on the named layer and its descendants, then the block trees those
        /// objects used, then the layers themselves.
        /// </summary>
        private static RhinoModelLoadResult UnloadLayer(RhinoDoc doc, string layerName)
        {
            // The full-path lookup comes first. A plain name is tried after it, so a bare "Walls"
            // resolves to whichever layer FindName returns.
            var layerIndex = doc.Layers.FindByFullPath(layerName, -1);
            if (layerIndex < 0) layerIndex = doc.Layers.FindName(layerName)?.Index ?? -1;
            if (layerIndex < 0) return RhinoModelLoadResult.Failed("Layer not found: " + layerName);

            var layer = doc.Layers[layerIndex];
            // The root and all its descendants are collected in one pass over the layer table by
            // full-path prefix.
            var layerIndexes = DescendantLayerIndexes(doc, layer.FullPath).ToHashSet();
            var definitionIds = new List<Guid>();
            var deleted = 0;
            // The object table is copied to a list first, so deleting objects cannot disturb the
            // enumeration.
            foreach (var obj in doc.Objects.ToList())
            {
                if (!layerIndexes.Contains(obj.Attributes.LayerIndex)) continue;
                if (obj is InstanceObject instance && instance.InstanceDefinition != null)
                {
                    // Trees from several instances may repeat ids; DeleteInstanceDefinitions skips
                    // any that are already gone.
                    definitionIds.AddRange(InstanceDefinitionTreeIds(doc, instance.InstanceDefinition));
                }
                if (doc.Objects.Delete(obj.Id, true)) deleted++;
            }
            DeleteInstanceDefinitions(doc, definitionIds);

            // Deepest paths go first: "Root::A::B" (10 characters) before "Root::A" (7) before
            // "Root" (4), so children are removed before their parents. When Purge fails, a plain
            // Delete is tried.
            foreach (var index in layerIndexes.OrderByDescending(i => doc.Layers[i].FullPath.Length))
            {
                if (!doc.Layers.Purge(index, true)) doc.Layers.Delete(index, true);
            }

            // Success is reported even when no objects were deleted, for example when the layer
            // was empty.
            return new RhinoModelLoadResult
            {
                Success = true,
                Mode = "unload_import",
                LayerName = layerName,
                DeletedCount = deleted,
            };
        }

        /// <summary>
        /// Returns the definition's id followed by every definition it references directly or
        /// indirectly, in depth-first order, each id once.
        /// </summary>
        private static List<Guid> InstanceDefinitionTreeIds(RhinoDoc doc, InstanceDefinition rootDefinition)
        {
            var ids = new List<Guid>();
            var seen = new HashSet<Guid>();
            CollectInstanceDefinitionTreeIds(doc, rootDefinition, ids, seen);
            return ids;
        }

        private static void CollectInstanceDefinitionTreeIds(
            RhinoDoc doc,
            InstanceDefinition definition,
            List<Guid> ids,
            HashSet<Guid> seen)
        {
            // The seen set stops both repeats (a child used twice) and reference cycles.
            if (!seen.Add(definition.Id)) return;
            ids.Add(definition.Id);
            foreach (var child in definition.GetObjects())
            {
                // Only block references recurse; ordinary member geometry has no definition to
                // follow.
                if (child.Geometry is not InstanceReferenceGeometry instance) continue;
                var childDefinition = doc.InstanceDefinitions.Find(instance.ParentIdefId, true);
                if (childDefinition != null && !childDefinition.IsDeleted)
                {
                    CollectInstanceDefinitionTreeIds(doc, childDefinition, ids, seen);
                }
            }
        }

        private static void DeleteInstanceDefinitions(RhinoDoc doc, IEnumerable<Guid> definitionIds)
        {
            // A later direct-child instance deletion may remove nested definitions first; if so,
            // stale IDs are intentionally no-ops and the tree closure still follows live defs.
            foreach (var id in definitionIds)
            {
                // Each id is looked up again because deleting an earlier definition may already
                // have removed this one.
                var definition = doc.InstanceDefinitions.Find(id, true);
                if (definition == null || definition.IsDeleted) continue;
                try
                {
                    doc.InstanceDefinitions.Delete(definition.Index, true, true);
                }
                catch
                {
                    // Already removed by another delete operation.
                }
            }
        }

        /// <summary>
        /// Copies one top-level object into the target during an import and returns its new id, or
        /// Guid.Empty when it is skipped.
        /// </summary>
        private static Guid AddTransferredTopLevelObject(
            TransferContext context,
            RhinoObject sourceObject,
            double scale,
            Transform scaleTransform)
        {
            var attributes = CopyAttributes(context, sourceObject.Attributes);
            if (TryGetInstanceReference(context.Source, sourceObject, out var sourceDefinition, out var xform))
            {
                var definitionIndex = CopyInstanceDefinition(context, sourceDefinition);
                if (definitionIndex < 0) return Guid.Empty;
                // The scale is applied after the instance's own transform. With a scale of 0.001
                // and a translation to (1000,0,0), the instance ends up at (1,0,0).
                var targetXform = scale == 1.0 ? xform : scaleTransform * xform;
                return context.Target.Objects.AddInstanceObject(definitionIndex, targetXform, attributes);
            }

            // A raw reference whose definition could not be found is skipped instead of being
            // added as a bare reference geometry.
            if (sourceObject.Geometry is InstanceReferenceGeometry) return Guid.Empty;
            var geometry = sourceObject.Geometry?.Duplicate();
            if (geometry == null) return Guid.Empty;
            // The duplicate is scaled before it is added, so the source document's geometry is
            // never changed.
            if (scale != 1.0) geometry.Transform(scaleTransform);
            return context.Target.Objects.Add(geometry, attributes);
        }

        /// <summary>
        /// Same as AddTransferredTopLevelObject but with no scaling. Used for definition members
        /// and for link contents, where the scale goes on the outer instance.
        /// </summary>
        private static GeometryBase CreateTransferredDefinitionGeometry(TransferContext context, RhinoObject sourceObject)
        {
            if (TryGetInstanceReference(context.Source, sourceObject, out var sourceDefinition, out var xform))
            {
                var definitionIndex = CopyInstanceDefinition(context, sourceDefinition);
                if (definitionIndex < 0) return null;
                return new InstanceReferenceGeometry(context.Target.InstanceDefinitions[definitionIndex].Id, xform);
            }

            if (sourceObject.Geometry is InstanceReferenceGeometry) return null;
            return sourceObject.Geometry?.Duplicate();
        }

        /// <summary>
        /// Live-document version of CopyFile3dmInstanceDefinition. It is memoized and cycle-guarded
        /// by the source definition's index instead of its id.
        /// </summary>
        private static int CopyInstanceDefinition(TransferContext context, InstanceDefinition sourceDefinition)
        {
            if (sourceDefinition.IsDeleted) return -1;
            if (context.DefinitionMap.TryGetValue(sourceDefinition.Index, out var mapped)) return mapped;
            // The same cycle rule applies: a definition re-entered while it is still being built
            // returns -1, and that reference is left out.
            if (!context.DefinitionsInProgress.Add(sourceDefinition.Index)) return -1;

            try
            {
                var geometry = new List<GeometryBase>();
                var attributes = new List<ObjectAttributes>();
                foreach (var sourceObject in sourceDefinition.GetObjects())
                {
                    var definitionGeometry = CreateTransferredDefinitionGeometry(context, sourceObject);
                    if (definitionGeometry == null) continue;
                    geometry.Add(definitionGeometry);
                    attributes.Add(CopyAttributes(context, sourceObject.Attributes));
                }
                if (geometry.Count == 0) return -1;

                // The target gets a sanitized, unique form of the source definition's name, with
                // Point3d.Origin as base point and no description.
                var name = UniqueDefinitionNameFromBase(context.Target, sourceDefinition.Name);
                var index = context.Target.InstanceDefinitions.Add(
                    name,
                    "",
                    Point3d.Origin,
                    geometry,
                    attributes);
                if (index >= 0) context.DefinitionMap[sourceDefinition.Index] = index;
                return index;
            }
            finally
            {
                context.DefinitionsInProgress.Remove(sourceDefinition.Index);
            }
        }

        /// <summary>
        /// Accepts either a placed InstanceObject or a bare InstanceReferenceGeometry whose parent
        /// definition can be found. Anything else yields false with a null definition and Identity.
        /// </summary>
        private static bool TryGetInstanceReference(
            RhinoDoc source,
            RhinoObject sourceObject,
            out InstanceDefinition sourceDefinition,
            out Transform xform)
        {
            if (sourceObject is InstanceObject instance && instance.InstanceDefinition != null)
            {
                sourceDefinition = instance.InstanceDefinition;
                xform = instance.InstanceXform;
                return true;
            }

            if (sourceObject.Geometry is InstanceReferenceGeometry geometry)
            {
                var definition = source.InstanceDefinitions.Find(geometry.ParentIdefId, true);
                if (definition != null)
                {
                    sourceDefinition = definition;
                    xform = geometry.Xform;
                    return true;
                }
            }

            sourceDefinition = null;
            xform = Transform.Identity;
            return false;
        }

        /// <summary>
        /// Duplicates the attributes and swaps the source layer index for its mapped target index,
        /// falling back to the context's fallback layer.
        /// </summary>
        private static ObjectAttributes CopyAttributes(TransferContext context, ObjectAttributes sourceAttributes)
        {
            var attributes = sourceAttributes.Duplicate();
            attributes.LayerIndex = context.LayerMap.TryGetValue(attributes.LayerIndex, out var mapped)
                ? mapped
                : context.FallbackLayerIndex;
            return attributes;
        }

        /// <summary>
        /// Exactly 1.0 gives Identity, so unscaled loads apply no transform; any other value gives
        /// a uniform scale about the world origin.
        /// </summary>
        private static Transform UnitScaleTransform(double scale) =>
            scale == 1.0 ? Transform.Identity : Transform.Scale(Point3d.Origin, scale);

        private static int CurrentLayerIndex(RhinoDoc doc)
        {
            var index = doc.Layers.CurrentLayerIndex;
            // A negative current-layer index is clamped to 0, so callers always get a usable
            // index.
            return index >= 0 ? index : 0;
        }

        /// <summary>
        /// Copies every non-deleted source layer into the target under the given import root. The
        /// returned map is keyed by source layer index.
        /// </summary>
        private static Dictionary<int, int> CopySourceLayersUnderParent(
            RhinoDoc source,
            RhinoDoc target,
            Guid importRootId,
            int importRootIndex)
        {
            var map = new Dictionary<int, int>();
            foreach (var sourceLayer in source.Layers)
            {
                if (sourceLayer.IsDeleted) continue;
                CopySourceLayer(source, target, sourceLayer, importRootId, importRootIndex, map);
            }
            return map;
        }

        private static int CopySourceLayer(
            RhinoDoc source,
            RhinoDoc target,
            Layer sourceLayer,
            Guid importRootId,
            int importRootIndex,
            Dictionary<int, int> layerMap)
        {
            // Memoized, so a parent created earlier through a child's recursion is reused.
            if (layerMap.TryGetValue(sourceLayer.Index, out var mapped)) return mapped;

            var parentId = importRootId;
            var parentIndex = importRootIndex;
            if (sourceLayer.ParentLayerId != Guid.Empty)
            {
                // When the parent is missing or deleted, the layer hangs directly under the import
                // root.
                var sourceParent = FindLayerById(source, sourceLayer.ParentLayerId);
                if (sourceParent != null && !sourceParent.IsDeleted)
                {
                    parentIndex = CopySourceLayer(source, target, sourceParent, importRootId, importRootIndex, layerMap);
                    parentId = target.Layers[parentIndex].Id;
                }
            }

            // Unlike CopyFile3dmLayer, an existing sibling is never reused: a clash produces a
            // new, suffixed layer instead.
            var layer = NewLayer(
                UniqueChildLayerName(target, parentId, sourceLayer.Name),
                sourceLayer.Color,
                sourceLayer.IsVisible,
                sourceLayer.IsLocked);
            layer.ParentLayerId = parentId;
            var index = target.Layers.Add(layer);
            // If Add fails, objects on this source layer go to the parent layer, which is the
            // import root for top-level layers.
            if (index < 0) index = parentIndex;
            layerMap[sourceLayer.Index] = index;
            return index;
        }

        /// <summary>
        /// Linear scan of the layer table by id; returns null when no layer has the id.
        /// </summary>
        private static Layer FindLayerById(RhinoDoc doc, Guid layerId)
        {
            foreach (var layer in doc.Layers)
            {
                if (layer.Id == layerId) return layer;
            }
            return null;
        }

        /// <summary>
        /// The first clash gives "_2" because the suffix is incremented before use; names are
        /// compared only among siblings of the same parent.
        /// </summary>
        private static string UniqueChildLayerName(RhinoDoc doc, Guid parentLayerId, string name)
        {
            var preferred = string.IsNullOrWhiteSpace(name) ? "Layer" : name;
            var candidate = preferred;
            var suffix = 1;
            while (LayerNameExists(doc, parentLayerId, candidate))
            {
                suffix++;
                candidate = preferred + "_" + suffix;
            }
            return candidate;
        }

        private static bool LayerNameExists(RhinoDoc doc, Guid parentLayerId, string name)
            => FindLayerByParentAndName(doc, parentLayerId, name) != null;

        /// <summary>
        /// Exact, case-sensitive match on name and parent id, ignoring deleted layers. An empty
        /// parent id matches root-level layers.
        /// </summary>
        private static Layer FindLayerByParentAndName(RhinoDoc doc, Guid parentLayerId, string name)
        {
            foreach (var layer in doc.Layers)
            {
                if (!layer.IsDeleted && layer.ParentLayerId == parentLayerId && layer.Name == name)
                    return layer;
            }
            return null;
        }

        private static IEnumerable<int> DescendantLayerIndexes(RhinoDoc doc, string rootFullPath)
        {
            foreach (var layer in doc.Layers)
            {
                if (layer.IsDeleted) continue;
                // The "::" separator keeps "Root2" from matching as a descendant of "Root".
                if (layer.FullPath == rootFullPath || layer.FullPath.StartsWith(rootFullPath + "::", StringComparison.Ordinal))
                {
                    yield return layer.Index;
                }
            }
        }

        /// <summary>
        /// A blank name becomes "Imported"; color, visibility and lock state are copied unchanged.
        /// </summary>
        private static Layer NewLayer(string name, Color color, bool visible, bool locked)
        {
            return new Layer
            {
                Name = string.IsNullOrWhiteSpace(name) ? "Imported" : name,
                Color = color,
                IsVisible = visible,
                IsLocked = locked,
            };
        }

        /// <summary>
        /// Builds a link definition name such as "Almetec_Link_part" from the file name.
        /// </summary>
        private static string UniqueDefinitionName(RhinoDoc doc, string fullPath)
        {
            var baseName = SafeName(Path.GetFileNameWithoutExtension(fullPath));
            return UniqueDefinitionNameFromBase(doc, "Almetec_Link_" + baseName);
        }

        /// <summary>
        /// Sanitizes the name, then appends _2, _3 and so on until no definition with that name
        /// exists.
        /// </summary>
        private static string UniqueDefinitionNameFromBase(RhinoDoc doc, string preferredName)
        {
            var baseName = SafeName(preferredName);
            var candidate = baseName;
            var suffix = 1;
            while (doc.InstanceDefinitions.Find(candidate) != null)
            {
                suffix++;
                candidate = baseName + "_" + suffix;
            }
            return candidate;
        }

        /// <summary>
        /// Checks both full paths and plain names, so a nested layer that happens to share the name
        /// also counts as taken.
        /// </summary>
        private static string UniqueRootLayerName(RhinoDoc doc, string fullPath)
        {
            var baseName = SafeName(Path.GetFileNameWithoutExtension(fullPath));
            var candidate = "Almetec_Import_" + baseName;
            var suffix = 1;
            while (doc.Layers.FindByFullPath(candidate, -1) >= 0 || doc.Layers.FindName(candidate) != null)
            {
                suffix++;
                candidate = "Almetec_Import_" + baseName + "_" + suffix;
            }
            return candidate;
        }

        /// <summary>
        /// Replaces every character except letters, digits, '_' and '-' with '_', then trims '_'
        /// from both ends. For example, "my part (v2)" becomes "my_part__v2", and "()" falls back
        /// to "Model".
        /// </summary>
        private static string SafeName(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "Model";
            var chars = value.Select(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_').ToArray();
            var result = new string(chars).Trim('_');
            return string.IsNullOrWhiteSpace(result) ? "Model" : result;
        }

        /// <summary>
        /// Per-call state shared by the recursive copy from a headless RhinoDoc into the target
        /// document.
        /// </summary>
        private sealed class TransferContext
        {
            public TransferContext(
                RhinoDoc source,
                RhinoDoc target,
                Dictionary<int, int> layerMap,
                int fallbackLayerIndex)
            {
                Source = source;
                Target = target;
                LayerMap = layerMap;
                FallbackLayerIndex = fallbackLayerIndex;
            }

            public RhinoDoc Source { get; }
            public RhinoDoc Target { get; }
            public Dictionary<int, int> LayerMap { get; }
            public int FallbackLayerIndex { get; }
            /// <summary>
            /// Maps a source definition index to the target definition index, so each definition is
            /// copied once per call.
            /// </summary>
            public Dictionary<int, int> DefinitionMap { get; } = new();
            /// <summary>
            /// Indexes of definitions currently being built, used to cut reference cycles.
            /// </summary>
            public HashSet<int> DefinitionsInProgress { get; } = new();
        }

        /// <summary>
        /// Per-call state for rebuilding a File3dm inside a headless document; definitions are
        /// tracked by Guid here.
        /// </summary>
        private sealed class File3dmTransferContext
        {
            public File3dmTransferContext(
                File3dm model,
                RhinoDoc target,
                Dictionary<int, int> layerMap,
                int fallbackLayerIndex,
                HashSet<Guid> definitionObjectIds)
            {
                Model = model;
                Target = target;
                LayerMap = layerMap;
                FallbackLayerIndex = fallbackLayerIndex;
                DefinitionObjectIds = definitionObjectIds;
            }

            public File3dm Model { get; }
            public RhinoDoc Target { get; }
            public Dictionary<int, int> LayerMap { get; }
            public int FallbackLayerIndex { get; }
            public Dictionary<Guid, int> DefinitionMap { get; } = new();
            public HashSet<Guid> DefinitionsInProgress { get; } = new();
            /// <summary>
            /// Ids of objects that belong to some definition; the top-level pass in Read3dmHeadless
            /// skips them.
            /// </summary>
            public HashSet<Guid> DefinitionObjectIds { get; }
        }
    }
}
