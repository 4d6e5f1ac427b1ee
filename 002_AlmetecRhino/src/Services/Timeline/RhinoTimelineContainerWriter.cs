/*
 * Produces a copy of a Rhino document that keeps its layer and file metadata but has no objects,
 * and returns it as bytes. CaptureContainer writes the live document to a temporary .3dm file and
 * reads it back as a File3dm. It then empties the object table with ClearObjectsForContainer,
 * writes the result to a second temporary file and returns that file's bytes. Both temporary files
 * are removed afterwards, whether the capture succeeds or throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Rhino.FileIO;

namespace Almetec.Rhino.Services.Timeline;

internal static class RhinoTimelineContainerWriter
{
    /// <summary>
    /// Used for both the document export and the container rewrite, so the two files share one
    /// format version.
    /// </summary>
    private const int RhinoFileVersion = 8;

    public static byte[] CaptureContainer(global::Rhino.RhinoDoc doc)
    {
        // Each path gets its own GUID, so concurrent captures never share temporary files.
        var rawPath = Path.Combine(
            Path.GetTempPath(),
            $"almetec_timeline_raw_{Guid.NewGuid():N}.3dm");
        var containerPath = Path.Combine(
            Path.GetTempPath(),
            $"almetec_timeline_container_{Guid.NewGuid():N}.3dm");

        try
        {
            // UpdateDocumentPath = false leaves the live document pointing at its own file rather
            // than at this temporary copy.
            var writeOptions = new FileWriteOptions
            {
                FileVersion = RhinoFileVersion,
                WriteUserData = true,
                SuppressDialogBoxes = true,
                SuppressAllInput = true,
                UpdateDocumentPath = false,
            };
            if (!doc.Write3dmFile(rawPath, writeOptions))
            {
                throw new InvalidOperationException(
                    "Failed to write Rhino document for Timeline container capture.");
            }

            var file = File3dm.Read(rawPath)
                ?? throw new InvalidOperationException(
                    "Failed to read Rhino document for Timeline container capture.");
            using (file)
            {
                ClearObjectsForContainer(file);
                if (!file.Write(containerPath, RhinoFileVersion))
                {
                    throw new InvalidOperationException(
                        "Failed to write geometry-free Rhino Timeline container.");
                }

                // The bytes are read here, before the finally block deletes the container file.
                return File.ReadAllBytes(containerPath);
            }
        }
        finally
        {
            // Runs on success and on every failure path, including when a file was never created.
            DeleteTempFile(rawPath);
            DeleteTempFile(containerPath);
        }
    }

    private static void ClearObjectsForContainer(File3dm file)
    {
        // The container only needs layer metadata, so unlock the layers, clear
        // object geometry and restore any temporary lock immediately.
        var layerLockStates = new List<RhinoLayerLockState>();
        foreach (var layer in file.AllLayers)
        {
            layerLockStates.Add(new RhinoLayerLockState(layer.Id, layer.IsLocked));
            if (layer.IsLocked)
            {
                layer.IsLocked = false;
            }
        }

        try
        {
            foreach (var obj in file.Objects)
            {
                // Each object is switched to Normal mode before the table is cleared; the change
                // is dropped along with the objects.
                obj.Attributes.Mode = global::Rhino.DocObjects.ObjectMode.Normal;
            }

            file.Objects.Clear();
        }
        finally
        {
            // Restores each layer's original lock state; a layer that FindId can no longer find is
            // skipped.
            foreach (var state in layerLockStates)
            {
                var layer = file.AllLayers.FindId(state.LayerId);
                if (layer is not null)
                {
                    layer.IsLocked = state.IsLocked;
                }
            }
        }
    }

    /// <summary>
    /// Swallows every exception so that a failed delete cannot replace the exception or result of
    /// CaptureContainer.
    /// </summary>
    private static void DeleteTempFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Cleanup only.
        }
    }

    private readonly record struct RhinoLayerLockState(Guid LayerId, bool IsLocked);
}
