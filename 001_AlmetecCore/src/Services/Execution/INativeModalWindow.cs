/*
 * Splits listing this process's top-level windows and closing one by native handle into two
 * internal interfaces.
 */
namespace Almetec.Core.Services.Execution;

internal interface INativeModalWindowSource
{
    IReadOnlyList<NativeModalWindow> GetTopLevelWindowsForCurrentProcess();
}

internal interface INativeModalWindowCloser
{
    bool TryClose(nint handle);
}
