using RawCopy.Core;
using RawCopy.Core.Imgcv2;

namespace RawCopy.Win32.Devices;

/// <summary>
/// The volume locks a copy holds on its drives, taken before anything is read or written: the
/// source drive's volumes are flushed, then locked and dismounted, and so are the target drive's.
/// The session events of the flushes and of a bypassed source lock wait here until the image
/// target that records them exists.
/// </summary>
internal sealed class DriveVolumeLocks : IDisposable
{
    private readonly VolumeLockSet locks = new();
    private readonly List<(Imgcv2SessionEventType Type, string Detail)> sessionEvents = new();

    public static DriveVolumeLocks Acquire(CopyPlan plan, IProgress<CopyLogEntry>? logProgress)
    {
        var result = new DriveVolumeLocks();
        try
        {
            if (plan.Source.Kind == EndpointKind.PhysicalDrive)
            {
                result.LockDrive(plan.Source.Path, isSource: true, plan.AllowUnlockedSourceRead, logProgress);
            }

            if (plan.Target.Kind == EndpointKind.PhysicalDrive)
            {
                result.LockDrive(plan.Target.Path, isSource: false, allowUnlocked: false, logProgress);
            }

            return result;
        }
        catch
        {
            result.Dispose();
            throw;
        }
    }

    /// <summary>Appends the waiting session events to the .imgcv2 target.</summary>
    public async Task RecordSessionEventsAsync(Imgcv2WriteStream target, CancellationToken cancellationToken)
    {
        foreach (var (type, detail) in sessionEvents)
        {
            await target.RecordSessionEventAsync(type, detail, cancellationToken).ConfigureAwait(false);
        }

        sessionEvents.Clear();
    }

    public void Dispose()
    {
        locks.Dispose();
    }

    private void LockDrive(string devicePath, bool isSource, bool allowUnlocked, IProgress<CopyLogEntry>? logProgress)
    {
        // A file presented as a drive (the command line's simulated physical source) has no volumes.
        if (!devicePath.StartsWith(@"\\.\", StringComparison.Ordinal))
        {
            return;
        }

        var volumes = PhysicalDriveCatalog.QueryVolumes(devicePath);
        if (isSource)
        {
            foreach (var volume in volumes)
            {
                AddEvent(Imgcv2SessionEventType.SourceFlushAttempted, $"Flushing source volume {volume.LockPath} on {devicePath}.", logProgress);
                var flushed = locks.TryFlushVolume(volume.VolumeName);
                AddEvent(
                    flushed ? Imgcv2SessionEventType.SourceFlushSucceeded : Imgcv2SessionEventType.SourceFlushFailed,
                    flushed ? $"Flushed source volume {volume.LockPath}." : $"Flushing source volume {volume.LockPath} failed.",
                    logProgress);
            }
        }

        foreach (var volume in volumes)
        {
            if (locks.TryLockVolume(volume.VolumeName))
            {
                Log(logProgress, $"Locked and dismounted volume {volume.LockPath} on {devicePath}.");
                continue;
            }

            if (isSource && allowUnlocked)
            {
                AddEvent(Imgcv2SessionEventType.SourceLockBypassed, $"Source volume {volume.LockPath} on {devicePath} could not be locked; it is read without a lock.", logProgress);
                continue;
            }

            throw new VolumeLockException(
                devicePath,
                volume.LockPath,
                isSource,
                LockingProcessFinder.Find(volume.LockPath),
                $"Unable to lock {(isSource ? "source" : "target")} volume '{volume.LockPath}' on {devicePath}.");
        }
    }

    private void AddEvent(Imgcv2SessionEventType type, string detail, IProgress<CopyLogEntry>? logProgress)
    {
        sessionEvents.Add((type, detail));
        Log(logProgress, detail);
    }

    private static void Log(IProgress<CopyLogEntry>? logProgress, string message)
    {
        logProgress?.Report(new CopyLogEntry(DateTimeOffset.UtcNow, message));
    }
}
