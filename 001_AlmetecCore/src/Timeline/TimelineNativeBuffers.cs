/*
 * Copies native byte buffers from the Timeline library into managed strings or arrays and releases
 * them through the library's own free function. The Take methods copy first and free in a finally
 * block, so native memory is released even when the copy throws. The plain To methods leave
 * freeing to the caller.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Almetec.Core.Timeline;

internal static class TimelineNativeBuffers
{
    public static string ToUtf8String(NativeByteBuffer buffer)
    {
        byte[] bytes = ToByteArray(buffer);
        return Encoding.UTF8.GetString(bytes);
    }

    public static byte[] ToByteArray(NativeByteBuffer buffer)
    {
        // A zero length returns an empty array without reading Data, so a null pointer is accepted
        // in that case.
        if (buffer.Length == UIntPtr.Zero)
        {
            return Array.Empty<byte>();
        }

        if (buffer.Data == IntPtr.Zero)
        {
            throw new InvalidOperationException("Native buffer has a non-zero length and null data pointer.");
        }

        // checked makes a length above int.MaxValue throw OverflowException instead of wrapping to
        // a negative size.
        int length = checked((int)buffer.Length);
        byte[] bytes = new byte[length];
        Marshal.Copy(buffer.Data, bytes, 0, length);
        return bytes;
    }

    public static void Free(NativeByteBuffer buffer)
    {
        TimelineNativeErrorCode code = TimelineNativeMethods.BufferFree(buffer);
        if (code != TimelineNativeErrorCode.Ok)
        {
            throw new TimelineNativeException(code, GetLastErrorMessageWithoutThrow());
        }
    }

    public static string TakeUtf8String(NativeByteBuffer buffer)
    {
        try
        {
            return ToUtf8String(buffer);
        }
        finally
        {
            Free(buffer);
        }
    }

    public static byte[] TakeByteArray(NativeByteBuffer buffer)
    {
        try
        {
            return ToByteArray(buffer);
        }
        finally
        {
            Free(buffer);
        }
    }

    public static string GetLastErrorMessageWithoutThrow()
    {
        TimelineNativeErrorCode code =
            TimelineNativeMethods.LastErrorMessage(out NativeByteBuffer buffer);
        if (code != TimelineNativeErrorCode.Ok)
        {
            return $"Unable to read Timeline native error message: {code}";
        }

        try
        {
            return ToUtf8String(buffer);
        }
        finally
        {
            // The free result is ignored because Free calls back into this method on failure and
            // would throw from inside an error path.
            TimelineNativeMethods.BufferFree(buffer);
        }
    }
}
