namespace Almetec.Core.Timeline;

/// <summary>
/// Contains an immutable store-native container to persist after the
/// corresponding commit succeeds.
/// </summary>
/// <param name="Format">Container format identifier.</param>
/// <param name="Data">Immutable container bytes.</param>
public sealed record TimelineContainer(string Format, byte[] Data);
