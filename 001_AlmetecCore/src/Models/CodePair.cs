using System;

namespace Almetec.Core.Models;

/// <summary>
/// Pair of code variants: <see cref="ParamCode"/> and <see cref="InteractiveCode"/>.
/// </summary>
public class CodePair
{
    public string ParamCode { get; init; } = string.Empty;
    public string InteractiveCode { get; init; } = string.Empty;

    /// <summary>
    /// Shared instance; safe to share because its properties are init-only strings.
    /// </summary>
    public static readonly CodePair Empty = new();

    /// <summary>
    /// Empty only when both variants are null or empty; one filled variant is enough.
    /// </summary>
    public bool IsEmpty => string.IsNullOrEmpty(ParamCode) && string.IsNullOrEmpty(InteractiveCode);

    /// <summary>
    /// Build a pair where both fields hold the same code.
    /// </summary>
    public static CodePair Single(string code) => new() { ParamCode = code, InteractiveCode = code };
}
