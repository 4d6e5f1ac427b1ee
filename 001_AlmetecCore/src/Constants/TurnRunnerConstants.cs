/*
 * Fixed strings and numbers shared by the turn loop: completion reasons, error codes, user-facing
 * status and system texts, thinking-stage tags, timing and depth limits, and the snake-case tool
 * names. All are const, so their values are copied into each calling assembly at compile time, and
 * every caller must be rebuilt to see a change.
 */
namespace Almetec.Core.Constants;

public static class TurnRunnerConstants
{
    /// <summary>
    /// Caps and the marker prefix for work that runs beside the turn; the batch delay for their
    /// notifications sits in Timing.
    /// </summary>
    public static class BackgroundTasks
    {
        public const int MaxConcurrentTasks = 5;
        public const string NotificationPrefix = "[task-notification]";
    }

    /// <summary>
    /// Lowercase, snake-case reasons for how a turn ended; MaxSteps and MaxRetries are separate
    /// from the MaxIterations error code.
    /// </summary>
    public static class CompletionReasons
    {
        public const string Completed = "completed";
        public const string Cancelled = "cancelled";
        public const string Error = "error";
        public const string MaxSteps = "max_steps";
        public const string MaxRetries = "max_retries";
        public const string LoopDetected = "loop_detected";
    }

    /// <summary>
    /// Two naming styles live here: upper snake-case codes and three lowercase ones. String
    /// comparison is case-sensitive by default, so match them exactly.
    /// </summary>
    public static class ErrorCodes
    {
        public const string UsageLimitExceeded = "USAGE_LIMIT_EXCEEDED";
        public const string EmailVerificationRequired = "EMAIL_VERIFICATION_REQUIRED";
        public const string LlmTimeout = "LLM_TIMEOUT";
        public const string LlmCancelled = "LLM_CANCELLED";
        public const string LlmProviderError = "LLM_PROVIDER_ERROR";
        public const string MaxIterations = "MAX_ITERATIONS";
        public const string InvalidRequest = "INVALID_REQUEST";
        public const string InternalError = "INTERNAL_ERROR";
        public const string ChunkTimeout = "chunk_timeout";
        public const string StreamEnded = "stream_ended";
        public const string AuthFailed = "auth_failed";
    }

    public static class MessagePrefixes
    {
        /// <summary>
        /// Ends in a colon and a space so the guidance text can be appended directly.
        /// </summary>
        public const string UserGuidance = "[User Guidance]: ";
    }

    /// <summary>
    /// Texts shown as progress; unlike the other groups, they are plain sentence-case words.
    /// </summary>
    public static class StatusMessages
    {
        public const string Connecting = "Connecting";
        public const string Thinking = "Thinking";
        public const string Executing = "Executing";
        public const string Analyzing = "Analyzing";
        public const string Adjusting = "Adjusting";
        public const string WaitingForCode = "Waiting for code";
        public const string PreparingNextStep = "Preparing next step";
        public const string WaitingForUserInput = "Waiting for your input";
        public const string SearchingApi = "Searching API";
        public const string WebSearch = "Web search";
        public const string UsingTool = "Using tool";
        public const string ToolCallProgress = "Tool call...";
    }

    public static class SystemMessages
    {
        public const string RequestCancelled = "Request cancelled";
        public const string Retrying = "Retrying...";
        public const string MaxDelegateDepthReached = "Delegate execution error: maximum delegate depth reached";
        public const string NoCodeProvided = "Response contained no code. You must provide executable code.";
        /// <summary>
        /// This text and the next end in a colon, leaving room for the failure detail to follow.
        /// </summary>
        public const string TimelineCheckpointFailed = "Timeline checkpoint could not be recorded:";
        public const string TimelineCommitFailed = "Timeline could not record this turn:";
    }

    /// <summary>
    /// The three subagent tags mark the start, update and end of a block, matching the three
    /// SubagentBlock events on IAgenticService.
    /// </summary>
    public static class ThinkingStages
    {
        public const string Analyzing = "analyzing";
        public const string SubagentBlockStart = "subagent_block_start";
        public const string SubagentBlockUpdate = "subagent_block_update";
        public const string SubagentBlockEnd = "subagent_block_end";
    }

    /// <summary>
    /// Values ending in Ms are milliseconds; MaxTurns and MaxDelegateDepth are plain counts.
    /// </summary>
    public static class Timing
    {
        public const int MinTurnGapMs = 200;
        public const int MaxTurns = 500;
        public const int BackgroundNotificationBatchDelayMs = 250;
        public const int MaxDelegateDepth = 4;
    }

    /// <summary>
    /// Seventeen tool names. The ToolName enum has members for only nine of them, so the rest have
    /// no enum counterpart.
    /// </summary>
    public static class ToolNames
    {
        public const string ExecuteCode = "execute_code";
        public const string ListFiles = "list_files";
        public const string ReadFile = "read_file";
        public const string SearchApi = "search_api";
        public const string WebSearch = "web_search";
        public const string SaveCommand = "save_command";
        public const string AskUser = "ask_user";
        public const string Delegate = "delegate";
        public const string SendToSubagent = "send_to_subagent";
        public const string ListInstances = "list_instances";
        public const string SearchGhComponents = "search_gh_components";
        public const string CreateGrasshopperDefinition = "create_grasshopper_definition";
        public const string ReadGrasshopperCanvas = "read_grasshopper_canvas";
        public const string EditGrasshopperDefinition = "edit_grasshopper_definition";
        public const string TimelineLog = "timeline_log";
        public const string TimelineDiff = "timeline_diff";
        public const string TimelineRestore = "timeline_restore";
    }
}
