/*
 * Holds the other half of Kernel32: generic access and share flags, a CreateFileW that returns a
 * SafeFileHandle, a DeviceIoControl over unmanaged pointers, FlushFileBuffers on that handle, and
 * free-space queries. The two halves are merged by the partial class.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace RawCopy.Win32.Interop;

/// <summary>
/// kernel32 declarations. The W entry points take UTF-16 strings, so every string call is
/// CharSet.Unicode with an explicit entry point.
/// </summary>
internal static partial class Kernel32
{
    public const uint GenericRead = 0x80000000;
    public const uint GenericWrite = 0x40000000;
    public const uint FileShareRead = 0x00000001;
    public const uint FileShareWrite = 0x00000002;
    /// <summary>
    /// The creation disposition that only opens an existing file or device and never creates one.
    /// </summary>
    public const uint OpenExisting = 3;

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern SafeFileHandle CreateFile(
        string fileName,
        uint desiredAccess,
        uint shareMode,
        IntPtr securityAttributes,
        uint creationDisposition,
        uint flagsAndAttributes,
        IntPtr templateFile);

    /// <summary>
    /// The caller allocates the buffers behind these pointers and passes their sizes in bytes.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DeviceIoControl(
        SafeFileHandle device,
        uint ioControlCode,
        IntPtr inBuffer,
        uint inBufferSize,
        IntPtr outBuffer,
        uint outBufferSize,
        out uint bytesReturned,
        IntPtr overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool FlushFileBuffers(SafeFileHandle file);

    /// <summary>
    /// freeBytesAvailableToCaller respects per-user quotas, so it can be smaller than
    /// totalNumberOfFreeBytes.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetDiskFreeSpaceExW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetDiskFreeSpaceEx(
        string directoryName,
        out ulong freeBytesAvailableToCaller,
        out ulong totalNumberOfBytes,
        out ulong totalNumberOfFreeBytes);
}
