/*
 * Holds fallback geometry as a format label, raw bytes and an optional limitation note.
 */
namespace Almetec.Core.Services.Timeline;

public sealed record ElementGeometryFallback(string Format, byte[] Payload, string? Limitation = null);
