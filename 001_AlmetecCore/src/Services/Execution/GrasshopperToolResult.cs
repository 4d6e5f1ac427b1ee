/*
 * Carries a tool call's text output with an error flag and a failure category; each factory pairs
 * a category with the flag, so Ok is the only factory that yields a non-error result.
 */
namespace Almetec.Core.Services.Execution;

public readonly record struct GrasshopperToolResult(string Content, bool IsError)
{
    /// <summary>
    /// Defaults to None when the positional constructor is used directly, even if IsError is true,
    /// so only the factories guarantee a category that matches the flag.
    /// </summary>
    public GrasshopperFailureKind FailureKind { get; init; } = GrasshopperFailureKind.None;

    public static GrasshopperToolResult Ok(string content) => new(content, false) { FailureKind = GrasshopperFailureKind.None };
    public static GrasshopperToolResult Protocol(string content) => new(content, true) { FailureKind = GrasshopperFailureKind.Protocol };
    public static GrasshopperToolResult Unsupported(string content) => new(content, true) { FailureKind = GrasshopperFailureKind.Unsupported };
    public static GrasshopperToolResult Execution(string content) => new(content, true) { FailureKind = GrasshopperFailureKind.Execution };
    public static GrasshopperToolResult Busy(string content) => new(content, true) { FailureKind = GrasshopperFailureKind.Busy };
}
