/*
 * Pins every string as UTF-8, then pins an array of their slices so native code receives one
 * pointer and a count of string slices.
 */
namespace Almetec.Core.Timeline;

/// <summary>
/// Pins a UTF-8 string array and all strings together.
/// </summary>
internal sealed class PinnedUtf8StringArray : IDisposable
{
    private readonly PinnedArray<NativeByteSlice> _slices;
    /// <summary>
    /// Each string holder is kept until disposal because the slice array only stores their
    /// addresses.
    /// </summary>
    private readonly List<PinnedUtf8String> _strings = new();

    public PinnedUtf8StringArray(IReadOnlyList<string> values)
    {
        foreach (var value in values)
        {
            _strings.Add(new PinnedUtf8String(value));
        }

        _slices = new PinnedArray<NativeByteSlice>(
            _strings.Select(static value => value.Slice).ToArray());
    }

    public nint Pointer => _slices.Pointer;

    public nuint Length => _slices.Length;

    public void Dispose()
    {
        _slices.Dispose();
        foreach (var value in _strings)
        {
            value.Dispose();
        }
    }
}
