namespace Almetec.Core.Timeline;

/// <summary>
/// Contains one immutable NewObject payload.
/// </summary>
/// <param name="IdentityId">Object ID for the new object.</param>
/// <param name="Format">Payload format identifier.</param>
/// <param name="Payload">Immutable payload bytes.</param>
public sealed record TimelineNewObject(
    string IdentityId,
    string Format,
    byte[] Payload);
