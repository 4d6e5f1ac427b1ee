namespace Almetec.Core.Timeline;

/// <summary>
/// Identifies a Timeline repository in the .NET API.
/// </summary>
/// <param name="Uuid">Canonical lowercase UUID.</param>
public sealed record TimelineRepository(string Uuid);
