using Microsoft.Win32.SafeHandles;

namespace RawCopy.Win32.Interop;

/// <summary>
/// A drive or volume handle that closes through kernel32's CloseHandle. Under Mono a SafeFileHandle
/// closes through Mono's own file table, which never sees handles that kernel32 hands out.
/// </summary>
internal sealed class SafeDeviceHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    private SafeDeviceHandle()
        : base(true)
    {
    }

    protected override bool ReleaseHandle()
    {
        return Kernel32.CloseHandle(handle);
    }
}
