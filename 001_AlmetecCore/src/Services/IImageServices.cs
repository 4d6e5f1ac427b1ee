using Almetec.Core.Models.Api;

namespace Almetec.Core.Services;

public interface IImageServices
{
    /// <summary>Capture the active viewport/document window.</summary>
    ImageAttachment CaptureActiveViewport();

    /// <summary>Capture the Grasshopper canvas.</summary>
    ImageAttachment? CaptureGrasshopperCanvas();

    /// <summary>Load an image file from disk, returning the image and its display name.</summary>
    (ImageAttachment Image, string DisplayName) LoadFile(string filePath);

    /// <summary>Return true if the file is one of the supported image formats.</summary>
    bool IsSupportedFile(string filePath);
}
