/*
 * Exception that pairs a native error code with the library's last error message; ThrowIfFailed
 * and buffer freeing raise it for any code other than Ok.
 */
namespace Almetec.Core.Timeline;

public sealed class TimelineNativeException : Exception
{
    public TimelineNativeException(TimelineNativeErrorCode errorCode, string message)
        : base(message)
    {
        ErrorCode = errorCode;
    }

    public TimelineNativeErrorCode ErrorCode { get; }

    internal static void ThrowIfFailed(TimelineNativeErrorCode code)
    {
        if (code == TimelineNativeErrorCode.Ok)
        {
            return;
        }

        throw new TimelineNativeException(code, TimelineNativeBuffers.GetLastErrorMessageWithoutThrow());
    }
}
