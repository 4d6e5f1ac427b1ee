namespace Almetec.Core.Services.Timeline;

/// <summary>
/// Ground-plane settings.
/// </summary>
public sealed record RhinoGroundPlaneState(
    bool Enabled,
    bool ShadowOnly,
    bool AutoAltitude,
    bool ShowUnderside,
    double Altitude,
    string? MaterialRef = null);

/// <summary>
/// Skylight settings.
/// </summary>
public sealed record RhinoSkylightState(
    bool Enabled,
    double ShadowIntensity);

/// <summary>
/// Background style and colours.
/// </summary>
public sealed record RhinoBackgroundState(
    RhinoBackgroundStyle Style,
    RhinoTimelineColor ColorTop,
    RhinoTimelineColor ColorBottom);

/// <summary>
/// Rendering environment override slot.
/// </summary>
public sealed record RhinoEnvironmentSlot(
    RhinoEnvironmentUsage Usage,
    bool Override,
    string? EnvironmentRef = null);
