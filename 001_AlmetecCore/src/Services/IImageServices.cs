using Almetec.Core.Models.Api;

namespace Almetec.Core.Services;

public interface IImageServices
{
    /// <summary>Capture the active viewport/document window.</summary>
    ImageAttachment CaptureActiveViewport();

    /// <summary>Capture the Grasshopper canvas.</summary>
    ImageAttachment? CaptureGrasshopperCanvas();

    /// <summary>Load an image or PDF file from disk, returning the attachment or an error message.</summary>
    (ImageAttachment? attachment, string? error) LoadFile(string filePath);

    /// <summary>Return true if the file is one of the supported image formats.</summary>
    bool IsSupportedFile(string filePath);
}
