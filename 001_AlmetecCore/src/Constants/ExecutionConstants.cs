/*
 * Fixed limits for code execution: timeouts in milliseconds, caps on objects per run, on warning
 * length and count, and on request body size. It also holds the lowercase operation strings used
 * for Grasshopper requests.
 */
namespace Almetec.Core.Constants;

public static class ExecutionConstants
{
    public const int DefaultTimeoutMs = 30000; // 30 seconds
    public const int UserInputTimeoutMs = 300000; // 5 minutes
    public const int MaxObjectsPerExecution = 10000;
    public const int MaxExecutionWarningLength = 4000;
    public const int MaxExecutionWarningCount = 20;
    public const int DefaultGrasshopperTimeoutMs = 300000; // 5 minutes
    public const int MaxGrasshopperTimeoutMs = 600000; // 10 min hard cap
    /// <summary>
    /// 12,000,000 bytes, which is about 11.4 MiB.
    /// </summary>
    public const int MaxRequestBodyBytes = 12000000;

    /// <summary>
    /// Nine lowercase operation strings, in the same order as the nine GrasshopperToolKind members.
    /// </summary>
    public static class GrasshopperWireOps
    {
        public const string Search = "search";
        public const string Create = "create";
        public const string Read = "read";
        public const string Edit = "edit";
        public const string Open = "open";
        public const string Save = "save";
        public const string New = "new";
        public const string Show = "show";
        public const string Hide = "hide";
    }
}
