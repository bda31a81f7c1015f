/*
 * Resolves any path to its volume root and asks GetDiskFreeSpaceEx how many bytes the calling user
 * may write there, returning the root together with that count.
 */
using System.Runtime.InteropServices;
using System.ComponentModel;
using RawCopy.Win32.Interop;

namespace RawCopy.Win32.Devices;

public static class VolumeFreeSpace
{
    public static (string VolumePath, long AvailableBytes) QueryAvailableBytes(string path)
    {
        // The path is made absolute first, so a relative path such as "img\\disk.bin" resolves
        // against the current directory's drive.
        var root = Path.GetPathRoot(Path.GetFullPath(path));
        if (string.IsNullOrWhiteSpace(root))
        {
            throw new InvalidOperationException("Unable to resolve the target image volume.");
        }

        if (!Kernel32.GetDiskFreeSpaceEx(
            root,
            out var availableBytesToCaller,
            out _,
            out _))
        {
            var error = Marshal.GetLastWin32Error();
            // A not-ready volume becomes an IOException rather than a Win32Exception, so callers
            // can tell it apart from other failures.
            if (error == 21)
            {
                throw new IOException($"Target volume '{root}' is not ready.");
            }

            throw new Win32Exception(error, $"Unable to query free space for target volume '{root}'. Win32 {error}: {new Win32Exception(error).Message}");
        }

        // The count is clamped so the cast below cannot wrap to a negative value.
        if (availableBytesToCaller > long.MaxValue)
        {
            return (root, long.MaxValue);
        }

        return (root, (long)availableBytesToCaller);
    }
}
