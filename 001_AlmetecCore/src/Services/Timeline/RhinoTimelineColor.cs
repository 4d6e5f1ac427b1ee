using System.Text.Json;
using Almetec.Core.Domain.Interfaces;
using Almetec.Core.Domain.ValueObjects;
using Almetec.Core.Execution.Timeline;
using IOFile = System.IO.File;

namespace Almetec.Core.Services.Timeline;

/// <summary>
/// Alpha defaults to 255 when only RGB is supplied.
/// </summary>
public sealed record RhinoTimelineColor(byte Red, byte Green, byte Blue, byte Alpha = 255);
