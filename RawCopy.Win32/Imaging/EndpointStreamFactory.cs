/*
 * Opens the streams a copy reads from and writes to, and wraps each run in a session that owns its
 * target. PrepareAsync first checks an image-file target: whether it must or must not already
 * exist, and whether the volume has enough free space. It then acquires the drive volume locks and
 * returns a CopySession that holds them. The session opens the target when asked: Stream.Null for
 * a read-only run, a positioned raw stream for a drive or raw image, or an Imgcv2Target over an
 * Imgcv2WriteStream for a compressed image. Log entries that arrive before the .imgcv2 writer
 * exists are buffered and moved into it once it opens. DisposeAsync releases the writer, then the
 * file, then the locks.
 */
using RawCopy.Core;
using RawCopy.Core.Imgcv2;
using RawCopy.Core.LegacyImgc;
using RawCopy.Win32.Devices;

namespace RawCopy.Win32.Imaging;

/// <summary>
/// Opens the streams of a copy: image-file sources (raw, .imgcv2, legacy .imgc), raw and .imgcv2
/// image targets and the read-only target. The session of the last run leaves its completion in
/// <see cref="LastCompletionInfo"/>.
/// </summary>
public class EndpointStreamFactory : IEndpointStreamFactory
{
    /// <summary>
    /// One 1 MiB buffer size shared by every FileStream opened here: raw sources, hash replay, the
    /// legacy decode temp file, its input, and raw and .imgcv2 targets.
    /// </summary>
    private const int FileBufferBytes = 1024 * 1024;

    /// <summary>
    /// Stays null until some session's CompleteAsync runs; after that it holds the completion of
    /// the session that completed last, because PrepareAsync never clears it.
    /// </summary>
    public CopyCompletionInfo? LastCompletionInfo { get; set; }

    public Task<ICopyExecutionSession> PrepareAsync(
        CopyPlan plan,
        long totalBytes,
        IProgress<CopyLogEntry>? logProgress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);
        cancellationToken.ThrowIfCancellationRequested();
        // Only image-file targets are checked before the run; read-only targets and any other kind
        // pass through unchecked.
        switch (plan.Target.Kind)
        {
            case EndpointKind.ReadOnlyTarget:
                break;
            case EndpointKind.ImageFile:
                CheckImageTarget(plan, totalBytes);
                break;
        }

        // The drives' volumes are locked before any byte moves; a volume that refuses its lock
        // throws VolumeLockException here.
        return Task.FromResult<ICopyExecutionSession>(new CopySession(this, plan, totalBytes, DriveVolumeLocks.Acquire(plan, logProgress)));
    }

    /// <summary>
    /// Drives are recognised by their kind; every other endpoint is treated as a file. The file's
    /// last extension, compared without regard to case, picks the reader, and anything other than
    /// .imgcv2 or .imgc is read as raw bytes.
    /// </summary>
    public virtual async Task<Stream> OpenSourceReadAsync(CopyEndpoint endpoint, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        if (endpoint.Kind == EndpointKind.PhysicalDrive)
        {
            return PhysicalDriveStream.Open(endpoint.Path, writable: false);
        }

        if (HasExtension(endpoint.Path, ".imgcv2"))
        {
            // A damaged container is accepted only when the endpoint's AllowDamagedImageAsSource
            // flag allows it.
            return await Imgcv2ReadStream.OpenAsync(endpoint.Path, endpoint.AllowDamagedImageAsSource, cancellationToken).ConfigureAwait(false);
        }

        if (HasExtension(endpoint.Path, ".imgc"))
        {
            // The whole legacy container is decoded before this returns, so the caller reads a
            // plain raw image.
            return await DecodeLegacyImgcAsync(endpoint.Path, cancellationToken).ConfigureAwait(false);
        }

        return new FileStream(endpoint.Path, FileMode.Open, FileAccess.Read, FileShare.Read, FileBufferBytes, FileOptions.SequentialScan);
    }

    /// <summary>
    /// A compressed target is read back through the .imgcv2 reader, so a second hash covers the
    /// decoded image rather than the container bytes. Here a damaged container is never accepted.
    /// </summary>
    public async Task<Stream> OpenHashReplayAsync(CopyPlan plan, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);
        if (plan.Target.Kind != EndpointKind.ImageFile)
        {
            throw new NotSupportedException("Only an image file target holds committed bytes to hash again.");
        }

        if (plan.Target.IsCompressedImage)
        {
            return await Imgcv2ReadStream.OpenAsync(plan.Target.Path, allowDamaged: false, cancellationToken).ConfigureAwait(false);
        }

        // FileShare.ReadWrite lets this open succeed even while a handle that writes the target is
        // still open.
        return new FileStream(plan.Target.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, FileBufferBytes, FileOptions.SequentialScan);
    }

    /// <summary>
    /// Example of the space rule: a new raw target with a 512 KiB target offset and 4 MiB to copy
    /// needs 4.5 MiB free. A resumed target, or any compressed one, needs only totalBytes.
    /// </summary>
    private static void CheckImageTarget(CopyPlan plan, long totalBytes)
    {
        string path = plan.Target.Path;
        bool exists = File.Exists(path);
        // CreateNew refuses a file that already exists, and Resume needs one. Overwrite passes
        // either way.
        if (plan.ExistingTargetMode == ExistingTargetMode.CreateNew && exists)
        {
            throw new IOException($"The target '{path}' already exists.");
        }

        if (plan.ExistingTargetMode == ExistingTargetMode.Resume && !exists)
        {
            throw new FileNotFoundException($"The target '{path}' to resume does not exist.", path);
        }

        // A resumed target already holds everything before the target offset.
        long requiredBytes = plan.ExistingTargetMode == ExistingTargetMode.Resume || plan.Target.IsCompressedImage
            ? totalBytes
            : plan.TargetOffsetBytes + totalBytes;
        (string volumePath, long availableBytes) = VolumeFreeSpace.QueryAvailableBytes(path);
        // The figures in the message use thousands separators, for example 4,718,592 bytes for the
        // 4.5 MiB case.
        if (availableBytes < requiredBytes)
        {
            throw new IOException($"Not enough free space on '{volumePath}' for '{path}': {requiredBytes:N0} bytes needed, {availableBytes:N0} available.");
        }
    }

    private static async Task<Stream> DecodeLegacyImgcAsync(string path, CancellationToken cancellationToken)
    {
        // The legacy container is decoded once into a temporary raw image that goes away with
        // the stream.
        string decodedPath = Path.Combine(Path.GetTempPath(), "rawcopy-imgc-" + Guid.NewGuid().ToString("N") + ".img");
        // CreateNew with a fresh GUID-based name keeps runs from sharing a temp file.
        // DeleteOnClose removes the file when the returned stream is disposed, and also when the
        // catch below disposes it.
        var decoded = new FileStream(decodedPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, FileBufferBytes, FileOptions.DeleteOnClose);
        try
        {
            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, FileBufferBytes, FileOptions.SequentialScan))
            {
                // The decoder is given the same input stream and the inspection result, so
                // inspection has to run first.
                LegacyImgcInspectionResult inspection = await LegacyImgcContainerReader.InspectAsync(input, path, cancellationToken).ConfigureAwait(false);
                await LegacyImgcDecoder.DecodeToAsync(input, inspection, decoded, cancellationToken).ConfigureAwait(false);
            }

            // The stream is flushed and then rewound, so the caller reads the decoded image from
            // its first byte.
            await decoded.FlushAsync(cancellationToken).ConfigureAwait(false);
            decoded.Seek(0, SeekOrigin.Begin);
            return decoded;
        }
        catch
        {
            // Disposing here deletes the partly decoded temp file before the exception continues
            // to the caller.
            decoded.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Path.GetExtension yields only the last extension, dot included, so "a.IMGCV2" matches
    /// ".imgcv2".
    /// </summary>
    private static bool HasExtension(string path, string extension) =>
        string.Equals(Path.GetExtension(path), extension, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// State for one run. OpenTargetWriteAsync fills the target fields, and DisposeAsync releases
    /// them. The factory reference lets CompleteAsync publish the completion.
    /// </summary>
    private sealed class CopySession : ICopyExecutionSession
    {
        private readonly EndpointStreamFactory factory;
        private readonly CopyPlan plan;
        private readonly long totalBytes;
        private readonly DriveVolumeLocks driveLocks;
        /// <summary>
        /// Holds entries for an .imgcv2 target that arrive before its writer exists. Both places
        /// that touch the list lock on it first.
        /// </summary>
        private readonly List<CopyLogEntry> pendingLog = new();
        /// <summary>
        /// Set by AttachExecutionController. It must be attached before OpenTargetWriteAsync for
        /// the job-context updater to be wired to the writer.
        /// </summary>
        private CopyExecutionController? controller;
        private Stream? file;
        private Imgcv2WriteStream? writer;

        public CopySession(EndpointStreamFactory factory, CopyPlan plan, long totalBytes, DriveVolumeLocks driveLocks)
        {
            this.factory = factory;
            this.plan = plan;
            this.totalBytes = totalBytes;
            this.driveLocks = driveLocks;
        }

        public async Task<Stream> OpenTargetWriteAsync(CancellationToken cancellationToken)
        {
            if (plan.Target.Kind == EndpointKind.ReadOnlyTarget)
            {
                // Stream.Null discards every write, so a read-only run still goes through the same
                // write path.
                return Stream.Null;
            }

            if (plan.Target.Kind == EndpointKind.PhysicalDrive)
            {
                file = PhysicalDriveStream.Open(plan.Target.Path, writable: true);
                // The drive stream starts at the target offset, so the first write lands there.
                file.Seek(plan.TargetOffsetBytes, SeekOrigin.Begin);
                return file;
            }

            // Resume keeps the existing bytes and Overwrite truncates the file or creates it. Any
            // other mode fails if the file exists, which matches the check done in PrepareAsync.
            FileMode mode = plan.ExistingTargetMode switch
            {
                ExistingTargetMode.Resume => FileMode.Open,
                ExistingTargetMode.Overwrite => FileMode.Create,
                _ => FileMode.CreateNew
            };
            if (!plan.Target.IsCompressedImage)
            {
                file = new FileStream(plan.Target.Path, mode, FileAccess.Write, FileShare.Read, FileBufferBytes);
                file.Seek(plan.TargetOffsetBytes, SeekOrigin.Begin);
                return file;
            }

            // Unlike a raw file, the .imgcv2 file is opened for reading and writing and handed to
            // the writer. The writer either resumes the existing container or creates one sized
            // for totalBytes.
            file = new FileStream(plan.Target.Path, mode, FileAccess.ReadWrite, FileShare.Read, FileBufferBytes);
            writer = plan.ExistingTargetMode == ExistingTargetMode.Resume
                ? await Imgcv2WriteStream.ResumeAsync(file, plan, cancellationToken).ConfigureAwait(false)
                : await Imgcv2WriteStream.CreateAsync(file, plan, totalBytes, cancellationToken).ConfigureAwait(false);
            // The order of entries in the container is: the drive locks' session events, then
            // operator notes, then the log entries buffered before the writer opened.
            await driveLocks.RecordSessionEventsAsync(writer, cancellationToken).ConfigureAwait(false);
            // A null OperatorNotes counts as no notes.
            foreach (string note in plan.OperatorNotes ?? Array.Empty<string>())
            {
                writer.AddLogEntry(new CopyLogEntry(DateTimeOffset.UtcNow, "Operator note: " + note));
            }

            lock (pendingLog)
            {
                pendingLog.ForEach(writer.AddLogEntry);
                pendingLog.Clear();
            }

            // DisposeAsync clears this updater again before the writer goes away.
            controller?.SetJobContextUpdater(writer.ApplyJobContextChangeAsync);
            // The engine gets the wrapper, which records pause and resume events, rather than the
            // writer itself.
            return new Imgcv2Target(writer, controller);
        }

        /// <summary>
        /// Entries are kept only when the writer exists or the target is compressed; in every other
        /// case the entry is silently dropped.
        /// </summary>
        public void AddLogEntry(CopyLogEntry entry)
        {
            // A raw image has nowhere to keep its log; an .imgcv2 keeps what came before it opened.
            if (writer is not null)
            {
                writer.AddLogEntry(entry);
            }
            else if (plan.Target.IsCompressedImage)
            {
                lock (pendingLog)
                {
                    pendingLog.Add(entry);
                }
            }
        }

        public void SetTimingSnapshotProvider(Func<CopyTimingSnapshot> provider)
        {
            // The timings reach the session in the completion info.
        }

        public void AttachExecutionController(CopyExecutionController controller)
        {
            this.controller = controller;
        }

        public async Task CompleteAsync(CopyCompletionInfo completion, CancellationToken cancellationToken)
        {
            // The completion is published before finalizing, so LastCompletionInfo is set even if
            // FinalizeAsync throws.
            factory.LastCompletionInfo = completion;
            if (writer is not null)
            {
                await writer.FinalizeAsync(completion, cancellationToken).ConfigureAwait(false);
            }
        }

        public async ValueTask DisposeAsync()
        {
            if (writer is not null)
            {
                // The controller is detached first, so it can no longer push job-context changes
                // into a disposed writer.
                controller?.SetJobContextUpdater(null);
                await writer.DisposeAsync().ConfigureAwait(false);
                writer = null;
            }

            file?.Dispose();
            file = null;
            // The volume locks last until the target is closed.
            driveLocks.Dispose();
        }
    }

    /// <summary>
    /// The .imgcv2 target as the engine sees it: the flush the engine makes before waiting out a
    /// pause records the Paused event (with its checkpoint), and the next write records Resumed.
    /// </summary>
    private sealed class Imgcv2Target(Imgcv2WriteStream writer, CopyExecutionController? controller) : Stream
    {
        /// <summary>
        /// True from the moment a Paused event is recorded until the next write. If the engine
        /// flushes several times during one pause, only one Paused is recorded, and Resumed is
        /// recorded only after a Paused.
        /// </summary>
        private bool pauseRecorded;

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        /// <summary>
        /// The stream has no length or position and cannot seek, so the engine can only write it in
        /// sequence.
        /// </summary>
        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// Only FlushAsync records a pause; this synchronous flush just flushes the writer.
        /// </summary>
        public override void Flush() => writer.Flush();

        public override async Task FlushAsync(CancellationToken cancellationToken)
        {
            await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
            // The Paused event is recorded after the flush, so its checkpoint covers everything
            // written so far.
            if (controller?.IsPaused == true && !pauseRecorded)
            {
                await writer.RecordSessionEventAsync(Imgcv2SessionEventType.Paused, string.Empty, cancellationToken).ConfigureAwait(false);
                pauseRecorded = true;
            }
        }

        /// <summary>
        /// The synchronous write runs the async path, so the Resumed event is recorded whichever
        /// way the engine writes.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count) =>
            WriteAsync(buffer, offset, count, CancellationToken.None).GetAwaiter().GetResult();

        public override async Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            if (pauseRecorded)
            {
                pauseRecorded = false;
                // The flag is cleared before the event is recorded, and Resumed is written ahead
                // of the first bytes after the pause.
                await writer.RecordSessionEventAsync(Imgcv2SessionEventType.Resumed, string.Empty, cancellationToken).ConfigureAwait(false);
            }

            await writer.WriteAsync(buffer, offset, count, cancellationToken).ConfigureAwait(false);
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
