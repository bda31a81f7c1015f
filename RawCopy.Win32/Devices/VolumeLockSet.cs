/*
 * Locks, dismounts and flushes raw volumes through handles opened with CreateFile and
 * DeviceIoControl. VolumeLockSet keeps every successfully locked handle open, because the lock
 * lasts only while its handle stays open. Disposing the set closes all of those handles and clears
 * the recorded paths. VolumeLockException carries the device, the volume, whether it was the
 * source, and the candidate locking processes, so callers can report them.
 */
using System.Runtime.InteropServices;
using RawCopy.Win32.Interop;

namespace RawCopy.Win32.Devices;

public sealed class VolumeLockException : InvalidOperationException
{
    public VolumeLockException(
        string devicePath,
        string volumePath,
        bool isSource,
        IReadOnlyList<LockingProcessInfo> candidateProcesses,
        string message)
        : base(message)
    {
        DevicePath = devicePath;
        VolumePath = volumePath;
        IsSource = isSource;
        CandidateProcesses = candidateProcesses;
    }

    public string DevicePath { get; }

    public string VolumePath { get; }

    public bool IsSource { get; }

    public IReadOnlyList<LockingProcessInfo> CandidateProcesses { get; }
}

public sealed class VolumeLockSet : IAsyncDisposable, IDisposable
{
    private const uint FsctlLockVolume = 0x00090018;
    private const uint FsctlDismountVolume = 0x00090020;
    private const uint FsctlAllowExtendedDasdIo = 0x00090083;

    private readonly List<Microsoft.Win32.SafeHandles.SafeFileHandle> handles = new();
    private readonly List<string> lockedVolumes = new();

    public IReadOnlyList<string> LockedVolumes => lockedVolumes;

    public bool TryLockVolume(string volumePath)
    {
        // Callers may pass "E:" or "E:\\"; both become "\\\\.\\E:".
        volumePath = NormalizeVolumePath(volumePath);
        var handle = Kernel32.CreateFile(
            volumePath,
            Kernel32.GenericRead,
            Kernel32.FileShareRead | Kernel32.FileShareWrite,
            IntPtr.Zero,
            Kernel32.OpenExisting,
            0,
            IntPtr.Zero);

        if (handle.IsInvalid)
        {
            return false;
        }

        // The lock must succeed before the dismount. If either step fails, the handle is closed
        // and nothing is recorded, so the set holds only volumes that are both locked and
        // dismounted.
        if (!IssueControl(handle, FsctlLockVolume))
        {
            handle.Dispose();
            return false;
        }

        if (!IssueControl(handle, FsctlDismountVolume))
        {
            handle.Dispose();
            return false;
        }

        // The result is ignored, so a volume still counts as locked even if extended DASD access
        // is refused.
        IssueControl(handle, FsctlAllowExtendedDasdIo);
        // The handle and the path are added together, so the two lists stay the same length.
        handles.Add(handle);
        lockedVolumes.Add(volumePath);
        return true;
    }

    public bool TryFlushVolume(string volumePath)
    {
        volumePath = NormalizeVolumePath(volumePath);
        // Write access is requested because FlushFileBuffers needs it. The using declaration
        // closes this handle on return, so it never joins the set.
        using var handle = Kernel32.CreateFile(
            volumePath,
            Kernel32.GenericRead | Kernel32.GenericWrite,
            Kernel32.FileShareRead | Kernel32.FileShareWrite,
            IntPtr.Zero,
            Kernel32.OpenExisting,
            0,
            IntPtr.Zero);

        if (handle.IsInvalid)
        {
            return false;
        }

        return Kernel32.FlushFileBuffers(handle);
    }

    /// <summary>
    /// Closing each handle releases its volume lock. Calling this again is harmless because both
    /// lists are cleared.
    /// </summary>
    public void Dispose()
    {
        foreach (var handle in handles)
        {
            handle.Dispose();
        }

        handles.Clear();
        lockedVolumes.Clear();
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }

    private static bool IssueControl(Microsoft.Win32.SafeHandles.SafeFileHandle handle, uint controlCode)
    {
        return Kernel32.DeviceIoControl(handle, controlCode, IntPtr.Zero, 0, IntPtr.Zero, 0, out _, IntPtr.Zero);
    }

    private static string NormalizeVolumePath(string volumePath)
    {
        // Blank input is returned unchanged rather than being prefixed.
        if (string.IsNullOrWhiteSpace(volumePath))
        {
            return volumePath;
        }

        // For example, " E:\\ " trims to "E:" and becomes "\\\\.\\E:". A path that already has a
        // device prefix keeps it and only loses its trailing backslash.
        var trimmed = volumePath.Trim().TrimEnd('\\');
        if (trimmed.StartsWith(@"\\.\", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase))
        {
            return trimmed;
        }

        return @"\\.\" + trimmed;
    }
}
