/*
 * Copies a byte range from a source endpoint to a target endpoint in chunks, reporting progress,
 * timing and log entries while it goes. ExecuteAsync first gets a session from the factory. When
 * resuming with hashing on, it replays the bytes already on the target into the hashes. It then
 * loops: read a chunk through ReadChunkAsync, write it through RunTargetIoAsync, hash it, and
 * report progress. Stop, cancellation and failure are caught and turned into a status. A
 * completion record is handed to the session before any captured exception is rethrown. The local
 * Log and Snapshot functions share the session, controller and stopwatch state with that loop.
 */
using System.Diagnostics;
using System.Runtime.ExceptionServices;

namespace RawCopy.Core;

/// <summary>
/// Copies the source past SourceOffsetBytes to the session's target in chunks, honouring pause,
/// stop and cancellation at chunk boundaries, and always records how the run ended.
/// </summary>
public sealed class CopyEngine : ICopyEngine
{
    /// <summary>
    /// Buffer size used when the source identity reports no positive maximum transfer size.
    /// </summary>
    private const int DefaultChunkBytes = 1024 * 1024;
    /// <summary>
    /// Size of the pieces used when a failed chunk is read again, and so the smallest run of bytes
    /// that can be zero-filled.
    /// </summary>
    private const int RecoveryPieceBytes = 4096;

    private readonly IEndpointStreamFactory factory;

    public CopyEngine(IEndpointStreamFactory factory)
    {
        ArgumentNullException.ThrowIfNull(factory);
        this.factory = factory;
    }

    public async Task ExecuteAsync(
        CopyPlan plan,
        IProgress<CopyProgress> progress,
        IProgress<CopyLogEntry>? logProgress = null,
        CopyExecutionController? controller = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(progress);
        controller ??= new CopyExecutionController();

        // Example: a 1,000,000-byte source with offset 200,000 gives 800,000. An offset at or past
        // the end gives 0, so the loop never runs and the run still completes after a flush.
        long totalBytes = Math.Max(0, plan.Source.Identity.SizeBytes - plan.SourceOffsetBytes);
        DateTimeOffset startedUtc = DateTimeOffset.UtcNow;
        Stopwatch wallClock = Stopwatch.StartNew();
        // Log tolerates a null session, so entries still reach logProgress if it is ever called
        // before PrepareAsync returns.
        ICopyExecutionSession? session = null;

        void Log(string message)
        {
            var entry = new CopyLogEntry(DateTimeOffset.UtcNow, message);
            session?.AddLogEntry(entry);
            logProgress?.Report(entry);
        }

        CopyTimingSnapshot Snapshot()
        {
            // The time is derived from the start time plus the stopwatch, not read from the clock,
            // so timestamps stay consistent with the measured elapsed times.
            DateTimeOffset now = startedUtc + wallClock.Elapsed;
            TimeSpan paused = controller.GetPausedElapsed(now);
            // Active time is wall time minus paused time, clamped at zero. For example, 10 s of
            // wall time with 3 s paused gives 7 s active.
            TimeSpan active = wallClock.Elapsed - paused;
            return new CopyTimingSnapshot(now, active < TimeSpan.Zero ? TimeSpan.Zero : active, paused);
        }

        // If preparation throws, it propagates from here, because no session exists yet to receive
        // a completion record.
        session = await factory.PrepareAsync(plan, totalBytes, logProgress, cancellationToken).ConfigureAwait(false);
        await using (session.ConfigureAwait(false))
        {
            // The session can query timing and the controller itself, so these are attached before
            // any copying starts.
            session.SetTimingSnapshotProvider(Snapshot);
            session.AttachExecutionController(controller);

            using var hashing = new CopyHashingSession(plan.HashAlgorithms);
            long copied = 0;
            // Starts as Completed and changes only on a stop request, on cancellation, or on a
            // caught failure.
            CopyCompletionStatus status = CopyCompletionStatus.Completed;
            ExceptionDispatchInfo? failure = null;
            Stream? source = null;
            Stream? target = null;
            try
            {
                Log($"Copy started: {plan.Kind}, {totalBytes:N0} bytes from source offset {plan.SourceOffsetBytes:N0} to target offset {plan.TargetOffsetBytes:N0}.");
                if (hashing.Enabled && plan.ExistingTargetMode == ExistingTargetMode.Resume && plan.TargetOffsetBytes > 0)
                {
                    // The digests must cover the whole image, so the bytes committed by the
                    // earlier run are read back from the target before the copy continues.
                    Log($"Hashing {plan.TargetOffsetBytes:N0} already committed bytes ({CopyHashingSession.FormatAlgorithms(plan.HashAlgorithms)}).");
                    // During this phase the committed byte count serves as the progress total, and
                    // the two trailing flags mark the report as the hashing phase.
                    progress.Report(new CopyProgress(0, plan.TargetOffsetBytes, 0, "Hashing committed bytes...", TimeSpan.Zero, null, null, 0, true, true));
                    using (Stream replay = await factory.OpenHashReplayAsync(plan, cancellationToken).ConfigureAwait(false))
                    {
                        await hashing.ReplayCommittedBytesAsync(replay, plan.TargetOffsetBytes, cancellationToken).ConfigureAwait(false);
                    }

                    progress.Report(new CopyProgress(plan.TargetOffsetBytes, plan.TargetOffsetBytes, 0, "Committed bytes hashed.", Snapshot().ActiveCopyElapsed, null, null, plan.TargetOffsetBytes, false, true));
                }

                // The source is opened only after the replay, and it is positioned at
                // SourceOffsetBytes because the loop reads sequentially from there.
                source = await factory.OpenSourceReadAsync(plan.Source, cancellationToken).ConfigureAwait(false);
                if (plan.SourceOffsetBytes > 0)
                {
                    source.Seek(plan.SourceOffsetBytes, SeekOrigin.Begin);
                }

                target = await session.OpenTargetWriteAsync(cancellationToken).ConfigureAwait(false);

                int chunkBytes = plan.Source.Identity.MaximumTransferBytes > 0 ? plan.Source.Identity.MaximumTransferBytes : DefaultChunkBytes;
                // The sector size is used only to report sector numbers. For example, offset
                // 1,048,576 with 512-byte sectors is reported as sector 2048.
                int sectorSize = plan.Source.Identity.SectorSize > 0 ? plan.Source.Identity.SectorSize : 512;
                byte[] buffer = new byte[chunkBytes];
                progress.Report(new CopyProgress(0, totalBytes, 0, "Copying...", TimeSpan.Zero, null, plan.SourceOffsetBytes / sectorSize, 0, true));
                while (copied < totalBytes)
                {
                    // Cancellation is checked once per chunk, before pause and stop, so a
                    // cancelled token wins over both.
                    cancellationToken.ThrowIfCancellationRequested();
                    if (controller.IsPaused)
                    {
                        // The target is flushed before waiting so a paused run has everything
                        // written so far on disk.
                        Log($"Copy paused at byte {plan.SourceOffsetBytes + copied:N0}.");
                        await target.FlushAsync(cancellationToken).ConfigureAwait(false);
                        await controller.WaitIfPausedAsync(cancellationToken).ConfigureAwait(false);
                        // After the wait ends, a stop issued during the pause skips the resume
                        // message and is handled by the check below.
                        if (!controller.IsStopRequested)
                        {
                            Log("Copy resumed.");
                        }
                    }

                    if (controller.IsStopRequested)
                    {
                        // Breaking out still reaches the flush after the loop, so everything
                        // written before the stop is flushed.
                        status = CopyCompletionStatus.Stopped;
                        Log($"Copy stopped at source byte {plan.SourceOffsetBytes + copied:N0}; the target can be resumed.");
                        break;
                    }

                    long sourceOffset = plan.SourceOffsetBytes + copied;
                    // The last chunk is shortened to what remains. For example, 2.5 MiB with 1 MiB
                    // chunks reads 1 MiB, 1 MiB, then 0.5 MiB.
                    int wanted = (int)Math.Min(buffer.Length, totalBytes - copied);
                    int read = await ReadChunkAsync(plan, source, buffer, wanted, sourceOffset, Log, cancellationToken).ConfigureAwait(false);
                    if (read == 0)
                    {
                        // A source that runs out early is caught below as a generic failure, so
                        // the run ends as Failed.
                        throw new EndOfStreamException($"The source ended at byte {sourceOffset:N0}, before the expected {plan.SourceOffsetBytes + totalBytes:N0} bytes.");
                    }

                    // The offset passed here is used only for the details of a wrapped exception;
                    // the write itself goes to the target stream's current position.
                    await RunTargetIoAsync(
                            plan,
                            PhysicalDeviceIoOperation.TargetWrite,
                            plan.TargetOffsetBytes + copied,
                            () => target.WriteAsync(buffer, 0, read, cancellationToken))
                        .ConfigureAwait(false);
                    // Bytes are hashed only after their write succeeded, and in order, so the
                    // digests match what the target holds.
                    hashing.AppendCommittedBytes(buffer.AsSpan(0, read));
                    copied += read;

                    CopyTimingSnapshot timing = Snapshot();
                    double seconds = timing.ActiveCopyElapsed.TotalSeconds;
                    // Speed uses active time, so pauses don't lower it. For example, 500,000,000
                    // bytes in 10 s gives 50,000,000 B/s, and with 300,000,000 bytes left the
                    // estimate is 6 s.
                    double speed = seconds > 0 ? copied / seconds : 0;
                    TimeSpan? remaining = speed > 0 ? TimeSpan.FromSeconds((totalBytes - copied) / speed) : null;
                    progress.Report(new CopyProgress(
                        copied,
                        totalBytes,
                        speed,
                        $"Copied {copied:N0} of {totalBytes:N0} bytes",
                        timing.ActiveCopyElapsed,
                        remaining,
                        (plan.SourceOffsetBytes + copied) / sectorSize,
                        copied));
                }

                // This flush runs after both a finished loop and a stop. It is wrapped the same
                // way as writes so a physical target reports its failing offset.
                await RunTargetIoAsync(
                        plan,
                        PhysicalDeviceIoOperation.TargetFlush,
                        plan.TargetOffsetBytes + copied,
                        () => target.FlushAsync(cancellationToken))
                    .ConfigureAwait(false);
                if (status == CopyCompletionStatus.Completed)
                {
                    Log($"Copy completed: {copied:N0} bytes.");
                }
            }
            catch (OperationCanceledException exception) when (cancellationToken.IsCancellationRequested)
            {
                // Only cancellation of the caller's token counts as Cancelled. Any other
                // OperationCanceledException falls to the next catch and is reported as Failed.
                status = CopyCompletionStatus.Cancelled;
                // The exception is captured rather than rethrown so the completion record is still
                // written. Throw later keeps the original stack trace.
                failure = ExceptionDispatchInfo.Capture(exception);
                Log($"Copy cancelled after {copied:N0} bytes.");
            }
            catch (Exception exception)
            {
                status = CopyCompletionStatus.Failed;
                failure = ExceptionDispatchInfo.Capture(exception);
                // Physical device failures log their own detailed message instead of the generic
                // one.
                Log(exception is PhysicalDeviceIoException physical
                    ? physical.BuildDetailedLogMessage()
                    : $"Copy failed after {copied:N0} bytes: {exception.Message}");
            }
            finally
            {
                source?.Dispose();
            }

            CopyHashSummary? hashSummary = null;
            // Digests are produced only for a completed run; a stopped, cancelled or failed run
            // records a null summary.
            if (hashing.Enabled && status == CopyCompletionStatus.Completed)
            {
                hashSummary = hashing.FinalizeHashes();
                foreach (CopyHashResult result in hashSummary.Results)
                {
                    Log($"{CopyHashingSession.FormatAlgorithms(result.Algorithm)}: {result.HexDigest}");
                }
            }

            CopyTimingSnapshot end = Snapshot();
            TimeSpan wall = wallClock.Elapsed;
            // Two rates are recorded: bytes over wall time, which includes pauses, and bytes over
            // active time.
            var completion = new CopyCompletionInfo(
                status,
                startedUtc,
                end.TimestampUtc,
                wall,
                end.ActiveCopyElapsed,
                end.PausedElapsed,
                copied,
                totalBytes,
                wall.TotalSeconds > 0 ? copied / wall.TotalSeconds : 0,
                end.ActiveCopyElapsed.TotalSeconds > 0 ? copied / end.ActiveCopyElapsed.TotalSeconds : 0,
                hashSummary);
            // CancellationToken.None is used so a cancelled caller token does not prevent the
            // completion from being recorded.
            await session.CompleteAsync(completion, CancellationToken.None).ConfigureAwait(false);
            // Rethrown only after the session has recorded the outcome, so callers see the
            // original exception.
            failure?.Throw();
        }
    }

    /// <summary>
    /// Fills the buffer with up to <paramref name="wanted"/> bytes. On a physical source a failed
    /// chunk is read again in 4 KiB pieces; a piece that still fails is zero-filled and logged.
    /// A failure saying the device is gone (Win32 2 or 55) ends the copy.
    /// </summary>
    private static async Task<int> ReadChunkAsync(
        CopyPlan plan,
        Stream source,
        byte[] buffer,
        int wanted,
        long sourceOffset,
        Action<string> log,
        CancellationToken cancellationToken)
    {
        try
        {
            // A whole-chunk read comes first; the piecewise path below runs only after an
            // IOException from a physical drive source. Other sources let the exception propagate.
            return await ReadFullyAsync(source, buffer, 0, wanted, cancellationToken).ConfigureAwait(false);
        }
        catch (IOException exception) when (plan.Source.Kind == EndpointKind.PhysicalDrive)
        {
            // A vanished device is checked before logging, so it ends the copy rather than
            // triggering piece-by-piece recovery.
            ThrowIfDeviceGone(plan, sourceOffset, exception);
            log($"Source read failed at byte {sourceOffset:N0} ({exception.Message}); reading the chunk again in 4 KiB pieces.");
        }

        int filled = 0;
        while (filled < wanted)
        {
            int pieceLength = Math.Min(RecoveryPieceBytes, wanted - filled);
            long pieceOffset = sourceOffset + filled;
            int read;
            try
            {
                // Each piece seeks explicitly, because the stream position after a failed read
                // can't be relied on.
                source.Seek(pieceOffset, SeekOrigin.Begin);
                read = await ReadFullyAsync(source, buffer, filled, pieceLength, cancellationToken).ConfigureAwait(false);
            }
            catch (IOException exception)
            {
                ThrowIfDeviceGone(plan, pieceOffset, exception);
                // An unreadable piece is zeroed and counted as read so the copy moves past it. For
                // example, a failing piece at chunk offset 8192 becomes zeros for bytes 8192 to
                // 12287.
                Array.Clear(buffer, filled, pieceLength);
                read = pieceLength;
                log($"Unreadable source bytes at byte {pieceOffset:N0} ({pieceLength:N0} bytes) written as zeros: {exception.Message}");
            }

            filled += read;
            // A short read means the source ended, so no further pieces are tried.
            if (read < pieceLength)
            {
                break;
            }
        }

        // Repositions past the filled bytes so the next chunk continues from the right offset,
        // wherever the pieces left the stream.
        source.Seek(sourceOffset + filled, SeekOrigin.Begin);
        return filled;
    }

    private static void ThrowIfDeviceGone(CopyPlan plan, long offset, IOException exception)
    {
        // The mask keeps the low 16 bits of the HRESULT, where a Win32-derived error code sits.
        // Any other code is treated as an unreadable region.
        if ((exception.HResult & 0xFFFF) is 2 or 55)
        {
            throw CreatePhysicalException(plan.Source, PhysicalDeviceIoOperation.SourceRead, offset, exception);
        }
    }

    private static async Task RunTargetIoAsync(CopyPlan plan, PhysicalDeviceIoOperation operation, long offset, Func<Task> io)
    {
        try
        {
            await io().ConfigureAwait(false);
        }
        catch (IOException exception) when (plan.Target.Kind == EndpointKind.PhysicalDrive && exception is not PhysicalDeviceIoException)
        {
            throw CreatePhysicalException(plan.Target, operation, offset, exception);
        }
    }

    private static PhysicalDeviceIoException CreatePhysicalException(CopyEndpoint endpoint, PhysicalDeviceIoOperation operation, long offset, IOException exception)
    {
        // Bundles the endpoint's path, name, bus type and sector size with the failing operation
        // and offset for the detailed log message.
        return new PhysicalDeviceIoException(
            operation,
            endpoint.Path,
            endpoint.DisplayName,
            endpoint.Identity.BusType,
            offset,
            endpoint.Identity.SectorSize,
            exception);
    }

    private static async Task<int> ReadFullyAsync(Stream stream, byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        int total = 0;
        // ReadAsync may return fewer bytes than asked, so the loop repeats. The result is less
        // than count only when the stream ends, and a count of 0 returns 0.
        while (total < count)
        {
            int read = await stream.ReadAsync(buffer, offset + total, count - total, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            total += read;
        }

        return total;
    }
}
