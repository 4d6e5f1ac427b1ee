namespace Almetec.Core.Timeline;

/// <summary>
/// Identifies a Timeline branch in the .NET API.
/// </summary>
/// <param name="Uuid">Canonical lowercase UUID.</param>
/// <param name="Name">Human-readable branch name.</param>
/// <param name="HeadUuid">Current head commit UUID.</param>
public sealed record TimelineBranch(string Uuid, string Name, string HeadUuid);
