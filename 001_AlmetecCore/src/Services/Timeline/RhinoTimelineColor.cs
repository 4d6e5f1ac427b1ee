/*
 * RGBA color with each channel from 0 to 255; alpha defaults to fully opaque.
 */
using System.Text.Json;
using IOFile = System.IO.File;

namespace Almetec.Core.Services.Timeline;

public sealed record RhinoTimelineColor(byte Red, byte Green, byte Blue, byte Alpha = 255);
