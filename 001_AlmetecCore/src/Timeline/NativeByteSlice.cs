/*
 * Sequential pointer-and-length pair passed by value to native entry points; Empty sets both
 * fields to zero.
 */
using System.Runtime.InteropServices;

namespace Almetec.Core.Timeline;

[StructLayout(LayoutKind.Sequential)]
internal struct NativeByteSlice
{
    public nint Data;

    public nuint Length;

    public NativeByteSlice(nint data, nuint length)
    {
        Data = data;
        Length = length;
    }

    public static NativeByteSlice Empty => new(nint.Zero, nuint.Zero);
}
