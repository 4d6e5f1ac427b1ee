/*
 * Produces image attachments from three sources: the active Rhino viewport, the Grasshopper canvas
 * and files on disk. Viewport captures are rendered directly at a size fitted within 1000 pixels.
 * Canvas captures go through a reflection call that renders the canvas as tile files in a
 * throwaway temp folder; the tiles are then stitched into one bitmap and shrunk. Image files are
 * decoded and shrunk the same way, while PDFs pass through as raw bytes. Every image result is
 * re-encoded as base64 PNG; the capture methods return null on failure, while file loading returns
 * an error message instead.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using Almetec.Core.Enums;
using Almetec.Core.Models.Api;
using Almetec.Core.Services;

namespace Almetec.Rhino.Services;

/// <summary>
/// Rhino-specific implementation of IImageServices.
/// </summary>
public class RhinoImageServices : IImageServices
{
    /// <summary>
    /// Longest allowed edge in pixels for every image result; CalculateFitSize and ResizeImage
    /// scale the longer side down to this and keep the aspect ratio.
    /// </summary>
    private const int MaxImageDimension = 1000;
    /// <summary>
    /// Checked against the file length before decoding, so oversized files are rejected without
    /// being read; the error message divides it back to whole megabytes.
    /// </summary>
    private const long MaxImageSizeBytes = 10 * 1024 * 1024; // 10MB
    private const long MaxPdfSizeBytes = 30 * 1024 * 1024;   // 30MB
    /// <summary>
    /// Added on every side of the canvas bounding box, so the captured region grows by twice this,
    /// 40 pixels, in both width and height.
    /// </summary>
    private const int CanvasCapturePadding = 20;             // Pixel padding around objects in screenshot

    #region IImageServices Implementation

    /// <inheritdoc/>
    public ImageAttachment? CaptureActiveViewport()
    {
        var doc = global::Rhino.RhinoDoc.ActiveDoc;
        // No open document or no active view means there is nothing to capture, and the method
        // returns null rather than throwing.
        if (doc == null) return null;

        var rhinoView = doc.Views.ActiveView;
        if (rhinoView == null) return null;

        try
        {
            var viewportSize = rhinoView.ActiveViewport.Size;
            // The viewport is rendered straight at the fitted size, so no resize pass follows; a
            // 1600x900 viewport is rendered at 1000x562.
            var targetSize = CalculateFitSize(viewportSize.Width, viewportSize.Height, MaxImageDimension);

            using var bitmap = rhinoView.CaptureToBitmap(targetSize);
            if (bitmap == null) return null;

            return new ImageAttachment
            {
                Data = ConvertToBase64Png(bitmap),
                MediaType = "image/png",
                Source = AttachmentSource.Viewport
            };
        }
        catch
        {
            // Any failure while rendering or encoding gives the same null result as having no
            // view.
            return null;
        }
    }

    /// <inheritdoc/>
    public ImageAttachment? CaptureGrasshopperCanvas()
    {
        var ghCanvas = global::Grasshopper.Instances.ActiveCanvas;
        var ghDocument = ghCanvas?.Document;

        if (ghCanvas == null || ghDocument == null)
            return null;

        var bounds = ghDocument.BoundingBox(false);
        // An empty canvas has no bounds worth capturing, and zero-sized bounds would produce an
        // unusable region.
        if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0)
            return null;

        // Bounds at (10,10) sized 100x50 become (-10,-10) sized 140x90 before rounding to whole
        // pixels.
        var region = Rectangle.Round(RectangleF.Inflate(bounds, CanvasCapturePadding, CanvasCapturePadding));
        // A fresh GUID-named folder per call keeps tiles from separate captures apart; the finally
        // block deletes it.
        var tempFolder = Path.Combine(Path.GetTempPath(), $"almetec_gh_canvas_{Guid.NewGuid():N}");

        try
        {
            Directory.CreateDirectory(tempFolder);

            // totalSize comes back through the reflected out parameter and helps StitchTiles pick
            // the column count.
            var tilePaths = GenerateHiResImageTiles(ghCanvas, region, tempFolder, out var totalSize);
            // No tiles, whether from a failed reflection lookup or a missing file, is treated as a
            // failed capture.
            if (tilePaths.Count == 0) return null;

            using var stitched = StitchTiles(tilePaths, region, totalSize);
            if (stitched == null) return null;

            // ResizeImage always returns a new bitmap, so both the stitched and resized images are
            // disposed independently.
            using var resized = ResizeImage(stitched, MaxImageDimension);

            return new ImageAttachment
            {
                Data = ConvertToBase64Png(resized),
                MediaType = "image/png",
                Source = AttachmentSource.Canvas
            };
        }
        catch
        {
            return null;
        }
        finally
        {
            try
            {
                // This runs on early null returns too; the recursive delete removes all tile
                // files, and any error is swallowed so cleanup never replaces the method's result.
                if (Directory.Exists(tempFolder))
                    Directory.Delete(tempFolder, true);
            }
            catch
            {
                // Ignore cleanup errors
            }
        }
    }

    #endregion

    #region Grasshopper Tile Capture

    /// <summary>
    /// Invokes GH_Canvas.GenerateHiResImage(Rectangle, GH_ImageSettings, out Size) via reflection.
    /// </summary>
    private static List<string> GenerateHiResImageTiles(object canvas, Rectangle region, string tempFolder, out Size totalSize)
    {
        // Left empty unless the call reports a size, in which case StitchTiles falls back to the
        // region's aspect ratio.
        totalSize = Size.Empty;
        var tilePaths = new List<string>();
        var canvasType = canvas.GetType();
        // Both the nested settings type and the method are resolved by name on the runtime canvas
        // type; if either is absent, an empty list comes back, which the caller reads as failure.
        var imageSettingsType = canvasType.GetNestedType("GH_ImageSettings");
        if (imageSettingsType == null) return tilePaths;

        // The settings object is built from the temp folder, a base name and a file extension,
        // matching a three-string constructor on that type.
        var settings = Activator.CreateInstance(
            imageSettingsType,
            tempFolder,
            "canvas",
            ".png");

        if (settings == null) return tilePaths;

        // The lookup needs the exact parameter list, including the by-ref Size for the out
        // parameter, or it returns null.
        var method = canvasType.GetMethod(
            "GenerateHiResImage",
            new[]
            {
                typeof(Rectangle),
                imageSettingsType,
                typeof(Size).MakeByRefType()
            });
        if (method == null) return tilePaths;

        // The out Size argument has to be present in the array for Invoke; its returned value
        // is the size of the whole image.
        var args = new object[] { region, settings, default(Size) };
        var result = method.Invoke(canvas, args);
        // Invoke writes the out value back into the argument array, which is why it is read from
        // args[2] after the call.
        if (args[2] is Size returnedSize) totalSize = returnedSize;
        // A result that is not a list yields no tiles.
        if (result is not System.Collections.IList returnedTiles) return tilePaths;

        tilePaths.Capacity = returnedTiles.Count;
        foreach (var item in returnedTiles)
        {
            // Only string entries naming existing files are kept, in the order returned;
            // StitchTiles places tiles in that order.
            if (item is string tilePath && File.Exists(tilePath))
            {
                tilePaths.Add(tilePath);
            }
        }

        return tilePaths;
    }

    /// <summary>
    /// Stitches multiple tile images into one bitmap using the source tile dimensions directly.
    /// </summary>
    private static Bitmap? StitchTiles(List<string> tilePaths, Rectangle region, Size totalSize)
    {
        var bitmaps = new List<Bitmap>(tilePaths.Count);

        try
        {
            foreach (var tilePath in tilePaths)
            {
                // Each file-backed Bitmap keeps its file open until disposed; the finally block
                // disposes every one, which lets the temp folder be deleted afterwards.
                bitmaps.Add(new Bitmap(tilePath));
            }

            if (bitmaps.Count == 0) return null;
            // A single tile is copied because the loaded bitmap is disposed in the finally block
            // before the caller uses the result.
            if (bitmaps.Count == 1) return new Bitmap(bitmaps[0]);

            // The largest tile width and height define one uniform grid cell, so smaller edge
            // tiles fit inside their cells.
            var tileWidth = bitmaps.Max(t => t.Width);
            var tileHeight = bitmaps.Max(t => t.Height);

            // The fallback ratio of 1.0 avoids dividing by zero height.
            var aspectRatio = region.Height > 0 ? (double)region.Width / region.Height : 1.0;
            // The column count is the number of tiles across the image's reported width. Without
            // that width it follows the region's aspect ratio; for 6 tiles in a 2:1 region,
            // sqrt(12) rounds to 3 columns and gives 2 rows.
            var columns = totalSize.Width > 0
                ? (int)Math.Ceiling(totalSize.Width / (double)tileWidth)
                : (int)Math.Round(Math.Sqrt(bitmaps.Count * aspectRatio));
            // Keeps at least one column and never more columns than tiles; 3 tiles with a reported
            // width of 5000 and 1000-wide tiles would otherwise get 5.
            columns = Math.Clamp(columns, 1, bitmaps.Count);

            // For 7 tiles in 3 columns, ceil(7/3) gives 3 rows, leaving two empty cells.
            var rows = (int)Math.Ceiling(bitmaps.Count / (double)columns);

            var stitched = new Bitmap(tileWidth * columns, tileHeight * rows);
            using var graphics = Graphics.FromImage(stitched);
            // The white fill shows through empty cells and around tiles smaller than a cell.
            graphics.Clear(Color.White);

            for (var i = 0; i < bitmaps.Count; i++)
            {
                // Tiles are placed row by row; with 3 columns, tile index 4 goes to column 1, row
                // 1.
                var col = i % columns;
                var row = i / columns;
                graphics.DrawImage(bitmaps[i], col * tileWidth, row * tileHeight);
            }

            return stitched;
        }
        finally
        {
            foreach (var bitmap in bitmaps)
            {
                bitmap.Dispose();
            }
        }
    }

    #endregion

    #region File Loading

    /// <inheritdoc/>
    public (ImageAttachment? attachment, string? error) LoadFile(string filePath)
    {
        // The extension is lowercased so ".PNG" is accepted; a path with no extension falls to the
        // unsupported-format branch.
        var ext = Path.GetExtension(filePath)?.ToLowerInvariant();

        return ext switch
        {
            ".pdf" => LoadPdfFile(filePath),
            ".png" or ".jpg" or ".jpeg" => LoadImageFile(filePath),
            _ => (null, "Unsupported file format. Use PNG, JPG, or PDF.")
        };
    }

    /// <inheritdoc/>
    public bool IsSupportedFile(string filePath)
    {
        var ext = Path.GetExtension(filePath)?.ToLowerInvariant();
        // Accepts the same extensions that LoadFile dispatches on; the two lists have to be
        // changed together.
        return ext is ".png" or ".jpg" or ".jpeg" or ".pdf";
    }

    private static (ImageAttachment? attachment, string? error) LoadImageFile(string filePath)
    {
        if (!File.Exists(filePath))
            return (null, "File not found.");

        var fileInfo = new FileInfo(filePath);
        if (fileInfo.Length > MaxImageSizeBytes)
            return (null, $"Image file exceeds {MaxImageSizeBytes / 1024 / 1024}MB limit.");

        try
        {
            using var originalBitmap = new Bitmap(filePath);
            // JPEG input is re-encoded as PNG too, so the media type below holds for every loaded
            // image.
            using var resized = ResizeImage(originalBitmap, MaxImageDimension);

            return (new ImageAttachment
            {
                Data = ConvertToBase64Png(resized),
                MediaType = "image/png",
                FileName = Path.GetFileName(filePath),
                Source = AttachmentSource.File
            }, null);
        }
        catch (Exception ex)
        {
            // Decoding errors come back as a message in the tuple instead of being thrown.
            return (null, $"Failed to load image: {ex.Message}");
        }
    }

    private static (ImageAttachment? attachment, string? error) LoadPdfFile(string filePath)
    {
        if (!File.Exists(filePath))
            return (null, "File not found.");

        var fileInfo = new FileInfo(filePath);
        if (fileInfo.Length > MaxPdfSizeBytes)
            return (null, $"PDF file exceeds {MaxPdfSizeBytes / 1024 / 1024}MB limit.");

        try
        {
            // The PDF is sent as its raw bytes, with no resizing or re-encoding, which is why its
            // limit is separate and larger.
            var pdfBytes = File.ReadAllBytes(filePath);
            var base64 = Convert.ToBase64String(pdfBytes);

            return (new ImageAttachment
            {
                Data = base64,
                MediaType = "application/pdf",
                FileName = Path.GetFileName(filePath),
                Source = AttachmentSource.File
            }, null);
        }
        catch (Exception ex)
        {
            return (null, $"Failed to load PDF: {ex.Message}");
        }
    }

    #endregion

    #region Image Processing Helpers

    private static Size CalculateFitSize(int width, int height, int maxDimension)
    {
        // Images within the limit keep their size; smaller images are never enlarged.
        if (width <= maxDimension && height <= maxDimension)
            return new Size(width, height);

        // Square images take the else branch, so 1200x1200 becomes 1000x1000.
        if (width > height)
        {
            var newWidth = maxDimension;
            // The scaled side is truncated: 1600x900 gives 900 * 0.625 = 562.5, stored as 562.
            var newHeight = (int)(height * ((float)maxDimension / width));
            return new Size(newWidth, newHeight);
        }
        else
        {
            var newHeight = maxDimension;
            var newWidth = (int)(width * ((float)maxDimension / height));
            return new Size(newWidth, newHeight);
        }
    }

    private static Bitmap ResizeImage(Bitmap original, int maxDimension)
    {
        // An image within the limit is still copied, so the caller always owns a separate bitmap
        // and can dispose both.
        if (original.Width <= maxDimension && original.Height <= maxDimension)
            return new Bitmap(original);

        var newSize = CalculateFitSize(original.Width, original.Height, maxDimension);
        var resized = new Bitmap(newSize.Width, newSize.Height);
        using var graphics = Graphics.FromImage(resized);
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        graphics.DrawImage(original, 0, 0, newSize.Width, newSize.Height);
        return resized;
    }

    private static string ConvertToBase64Png(Bitmap bitmap)
    {
        using var ms = new System.IO.MemoryStream();
        // The image is always saved as PNG, whatever format the source had.
        bitmap.Save(ms, ImageFormat.Png);
        return Convert.ToBase64String(ms.ToArray());
    }

    #endregion
}
