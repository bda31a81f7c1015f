/*
 * Declares the native calls behind raw drive access. CreateFileW yields a SafeDeviceHandle, which
 * ReadFile, WriteFile, SetFilePointerEx, FlushFileBuffers and the byte-array DeviceIoControl
 * overload all take. Volume enumeration uses a raw IntPtr search handle: it comes from
 * FindFirstVolume, is advanced by FindNextVolume and must be closed with FindVolumeClose. The
 * Restart Manager calls run in order: start a session, register resources, get the list, end the
 * session. They return their error codes directly, which is why they do not set SetLastError.
 * Shell32 supplies the administrator check.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace RawCopy.Win32.Interop;

/// <summary>
/// kernel32 declarations for drives and volumes: opening them, their storage, geometry and extent
/// queries, sector I/O and volume enumeration.
/// </summary>
internal static partial class Kernel32
{
    /// <summary>
    /// The move method for SetFilePointerEx that counts the distance from the start of the file or
    /// device.
    /// </summary>
    public const uint FileBegin = 0;
    /// <summary>
    /// Control codes passed as ioControlCode to the byte-array DeviceIoControl overload below.
    /// </summary>
    public const uint IoctlStorageQueryProperty = 0x002D1400;
    public const uint IoctlStorageGetDeviceNumber = 0x002D1080;
    public const uint IoctlDiskGetDriveGeometryEx = 0x000700A0;
    public const uint IoctlVolumeGetVolumeDiskExtents = 0x00560000;

    /// <summary>
    /// This is the same CreateFileW entry point as Kernel32.CreateFile, but it returns a
    /// SafeDeviceHandle, which closes through CloseHandle.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern SafeDeviceHandle CreateDeviceFile(
        string fileName,
        uint desiredAccess,
        uint shareMode,
        IntPtr securityAttributes,
        uint creationDisposition,
        uint flagsAndAttributes,
        IntPtr templateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CloseHandle(IntPtr handle);

    /// <summary>
    /// Uses managed byte buffers. inBuffer may be null with a size of 0, and bytesReturned reports
    /// how much of outBuffer was filled. It differs from the SafeFileHandle overload only in its
    /// parameter types.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool DeviceIoControl(
        SafeDeviceHandle device,
        uint ioControlCode,
        byte[]? inBuffer,
        int inBufferSize,
        [Out] byte[] outBuffer,
        int outBufferSize,
        out int bytesReturned,
        IntPtr overlapped);

    /// <summary>
    /// Passing IntPtr.Zero as overlapped makes the read synchronous; bytesRead can be less than
    /// count.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool ReadFile(SafeDeviceHandle file, [Out] byte[] buffer, int count, out int bytesRead, IntPtr overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool WriteFile(SafeDeviceHandle file, byte[] buffer, int count, out int bytesWritten, IntPtr overlapped);

    /// <summary>
    /// newPosition receives the absolute position after the move; FileBegin makes distance an
    /// absolute offset.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetFilePointerEx(SafeDeviceHandle file, long distance, out long newPosition, uint moveMethod);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool FlushFileBuffers(SafeDeviceHandle file);

    /// <summary>
    /// On failure this returns INVALID_HANDLE_VALUE rather than zero. The StringBuilder must have
    /// at least length characters of capacity.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "FindFirstVolumeW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern IntPtr FindFirstVolume(StringBuilder volumeName, int length);

    [DllImport("kernel32.dll", EntryPoint = "FindNextVolumeW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool FindNextVolume(IntPtr find, StringBuilder volumeName, int length);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool FindVolumeClose(IntPtr find);

    /// <summary>
    /// pathNames receives a list of paths separated by nulls and ended by a double null. If the
    /// array is too small, returnLength gives the size needed.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetVolumePathNamesForVolumeNameW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetVolumePathNamesForVolumeName(string volumeName, [Out] char[] pathNames, int length, out int returnLength);

    [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformationW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetVolumeInformation(
        string rootPathName,
        StringBuilder volumeName,
        int volumeNameSize,
        out uint serialNumber,
        out uint maximumComponentLength,
        out uint fileSystemFlags,
        StringBuilder fileSystemName,
        int fileSystemNameSize);
}

/// <summary>Restart Manager: which processes hold a file or volume open.</summary>
internal static class Rstrtmgr
{
    /// <summary>
    /// Returned by RmGetList when the array is too small; needed then holds the required count, and
    /// the call is repeated with a larger array.
    /// </summary>
    public const int ErrorMoreData = 234;

    /// <summary>
    /// The field order and fixed string sizes must match the native layout exactly, since the array
    /// is marshalled element by element.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct RmProcessInfo
    {
        public int ProcessId;
        public System.Runtime.InteropServices.ComTypes.FILETIME ProcessStartTime;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string AppName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string ServiceShortName;
        public int ApplicationType;
        public uint AppStatus;
        public uint TsSessionId;
        [MarshalAs(UnmanagedType.Bool)]
        public bool Restartable;
    }

    /// <summary>
    /// sessionKey must have room for the key text the call writes back.
    /// </summary>
    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    public static extern int RmStartSession(out uint session, int flags, StringBuilder sessionKey);

    [DllImport("rstrtmgr.dll", CharSet = CharSet.Unicode)]
    public static extern int RmRegisterResources(uint session, uint fileCount, string[] fileNames, uint applicationCount, IntPtr applications, uint serviceCount, string[]? serviceNames);

    /// <summary>
    /// Called once with a count of 0 and a null array to learn needed, then again with an array of
    /// that size.
    /// </summary>
    [DllImport("rstrtmgr.dll")]
    public static extern int RmGetList(uint session, out uint needed, ref uint count, [In, Out] RmProcessInfo[]? processes, out uint rebootReasons);

    /// <summary>
    /// Every session that RmStartSession opened has to be ended here.
    /// </summary>
    [DllImport("rstrtmgr.dll")]
    public static extern int RmEndSession(uint session);
}

/// <summary>
/// IsUserAnAdmin takes no arguments and returns whether the process runs with administrator rights.
/// </summary>
internal static class Shell32
{
    [DllImport("shell32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool IsUserAnAdmin();
}
