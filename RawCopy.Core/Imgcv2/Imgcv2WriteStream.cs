/*
 * Builds a block-compressed, resumable disk image by appending records to a seekable file and
 * keeping a fixed header at offset zero that points at the latest commit. CreateAsync or
 * ResumeAsync sets up the file; writes then fill a one-block buffer. Each full block, and the
 * final short block, is encoded by EncodeBlock and appended as a Block record. Session events,
 * job-context revisions and log chunks go between blocks as further records, and periodic
 * checkpoints commit them. PatchHeaderAsync rewrites the in-memory header copy at offset zero
 * after the records are flushed. A SemaphoreSlim serializes every operation that appends records,
 * so records never interleave.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using K4os.Compression.LZ4;

namespace RawCopy.Core.Imgcv2;

/// <summary>
/// Writes a resumable imgcv2 image (format 2.2) as a write-only stream of logical bytes. The
/// bytes are cut into blocks of the header's block size, each stored as Zero, FillFF, Lz4 or Raw,
/// and appended as records after the header metadata. A checkpoint every few blocks, and at each
/// pause, stop or job change, commits what came before it and is what a resume continues from.
/// </summary>
public sealed class Imgcv2WriteStream : Stream, IAsyncDisposable
{
    /// <summary>
    /// Compact JSON, used for every JSON metadata section written by JsonSection.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false
    };

    /// <summary>
    /// The image file. Creation, resume and header patching all seek in it, and resume and the
    /// footer truncate it, so it must support Seek and SetLength.
    /// </summary>
    private readonly Stream stream;
    private readonly CopyPlan plan;
    /// <summary>
    /// Held by each public operation that appends records. Records stay contiguous, and the
    /// seek-to-zero in PatchHeaderAsync cannot race a block append.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Log entries queued until the next WritePendingLogAsync. This list is guarded by its own lock
    /// rather than the gate, so AddLogEntry can be called while another operation holds the gate.
    /// </summary>
    private readonly List<CopyLogEntry> pendingLog = new();
    /// <summary>
    /// Every log text written to the image, including text recovered by a resume scan; the footer
    /// stores it whole as the LogText section.
    /// </summary>
    private readonly StringBuilder logText = new();
    /// <summary>
    /// Measures only this process's session; the base millisecond fields carry time from earlier
    /// sessions.
    /// </summary>
    private readonly Stopwatch sessionClock = Stopwatch.StartNew();
    /// <summary>
    /// The block being filled. For Raw blocks it is also the payload that is written.
    /// </summary>
    private readonly byte[] blockBuffer;
    /// <summary>
    /// Sized with LZ4Codec.MaximumOutputSize for a full block, so the worst-case LZ4 output of any
    /// block fits.
    /// </summary>
    private readonly byte[] compressBuffer;
    /// <summary>
    /// Count of stored blocks per encoding, indexed by the encoding's integer value; these counts
    /// feed the footer statistics and trailer.
    /// </summary>
    private readonly long[] encodingCounts = new long[4];
    /// <summary>
    /// In-memory copy of the fixed header. It is replaced with `with` expressions and only reaches
    /// the file through PatchHeaderAsync.
    /// </summary>
    private Imgcv2ResumableFixedHeader header;
    /// <summary>
    /// Recorded into session events, checkpoints and job-context records; it becomes the header's
    /// CurrentState at each checkpoint.
    /// </summary>
    private Imgcv2ContainerState state = Imgcv2ContainerState.Writing;
    private Imgcv2JobContextEntry? latestJobContext;
    /// <summary>
    /// Bytes in blockBuffer not yet stored, from zero up to the block size.
    /// </summary>
    private int buffered;
    /// <summary>
    /// Sequence number for the next record header; it is incremented once per record.
    /// </summary>
    private long nextSequence;
    private long nextBlockIndex;
    private long committedLogicalBytes;
    /// <summary>
    /// Sum of stored payload sizes, so Zero and FillFF blocks add nothing; the footer uses it to
    /// compute the compression ratio.
    /// </summary>
    private long storedPayloadBytes;
    private int blocksSinceCheckpoint;
    /// <summary>
    /// Zero for a new image; on resume, taken from the checkpoint so elapsed times continue across
    /// sessions.
    /// </summary>
    private long baseActiveMilliseconds;
    private long basePausedMilliseconds;
    /// <summary>
    /// Total of the pauses in this session that have ended. An open pause is tracked by
    /// pauseStartedUtc.
    /// </summary>
    private TimeSpan sessionPaused;
    private DateTimeOffset? pauseStartedUtc;
    private bool disposed;

    /// <summary>
    /// The buffer sizes come from the header, so a resumed image uses the block size stored in its
    /// own file.
    /// </summary>
    private Imgcv2WriteStream(Stream stream, CopyPlan plan, Imgcv2ResumableFixedHeader header)
    {
        this.stream = stream;
        this.plan = plan;
        this.header = header;
        blockBuffer = new byte[header.BlockSizeBytes];
        compressBuffer = new byte[LZ4Codec.MaximumOutputSize(header.BlockSizeBytes)];
    }

    /// <summary>
    /// Logical bytes stored in block records so far; bytes still buffered toward a block are not
    /// counted.
    /// </summary>
    public long CommittedLogicalBytes => committedLogicalBytes;

    public override bool CanRead => false;
    public override bool CanSeek => false;
    /// <summary>
    /// Reports false once the stream has been disposed.
    /// </summary>
    public override bool CanWrite => !disposed;
    public override long Length => throw new NotSupportedException();

    public override long Position
    {
        // Counts buffered bytes too. For example, three stored 4096-byte blocks plus 100 buffered
        // bytes give 12388.
        get => committedLogicalBytes + buffered;
        set => throw new NotSupportedException();
    }

    /// <summary>
    /// Uses the default block size. The internal overload takes an explicit size.
    /// </summary>
    public static Task<Imgcv2WriteStream> CreateAsync(Stream stream, CopyPlan plan, long logicalSizeBytes, CancellationToken cancellationToken = default) =>
        CreateAsync(stream, plan, logicalSizeBytes, Imgcv2Constants.DefaultBlockSize, cancellationToken);

    internal static async Task<Imgcv2WriteStream> CreateAsync(Stream stream, CopyPlan plan, long logicalSizeBytes, int blockSizeBytes, CancellationToken cancellationToken)
    {
        // Feature flags fixed at creation. Hashing and the physical-drive source flag depend only
        // on the plan.
        Imgcv2HeaderFlags flags = Imgcv2HeaderFlags.Resumable | Imgcv2HeaderFlags.JobContextSupported | Imgcv2HeaderFlags.AnnotationAmendmentsSupported;
        if (plan.HashAlgorithms != CopyHashAlgorithm.None)
        {
            flags |= Imgcv2HeaderFlags.HashReady;
        }

        if (plan.Source.Kind == EndpointKind.PhysicalDrive)
        {
            flags |= Imgcv2HeaderFlags.SourceWasPhysicalDrive;
        }

        // The logical block count rounds up. For example, 10 bytes at block size 4 gives (10 + 3)
        // / 4 = 3 blocks, the last one 2 bytes long.
        Imgcv2ResumableFixedHeader header = new Imgcv2ResumableFixedHeader(
            flags,
            Imgcv2ContainerState.Writing,
            blockSizeBytes,
            Imgcv2CompressionAlgorithm.Lz4,
            Imgcv2Constants.DefaultZeroPrecheckBytes,
            Imgcv2Constants.DefaultSampleSizeBytes,
            Imgcv2Constants.DefaultSampleCompressedThresholdBytes,
            Imgcv2Constants.DefaultCompressionFallbackThresholdPercent,
            logicalSizeBytes,
            (logicalSizeBytes + blockSizeBytes - 1) / blockSizeBytes,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Guid.NewGuid(),
            Imgcv2Constants.ResumableFixedHeaderSize,
            0, 0, 0, 0, 0, 0, 0, 0,
            (uint)plan.Source.Identity.SectorSize,
            (uint)plan.Target.Identity.SectorSize,
            plan.SourceOffsetBytes,
            plan.TargetOffsetBytes,
            Guid.NewGuid(),
            0,
            0)
        {
            FormatMajorVersion = Imgcv2Constants.ResumableFormatMajorVersion,
            FormatMinorVersion = Imgcv2Constants.ResumableFormatMinorVersion
        };

        // The fixed header is always at offset zero, and the header metadata follows it directly.
        stream.Seek(0, SeekOrigin.Begin);
        // This first header does not yet carry the metadata length or append offsets. The on-disk
        // copy gets them when the checkpoint in StartSessionAsync patches the header.
        await Imgcv2Serializer.WriteResumableFixedHeaderAsync(stream, header, cancellationToken).ConfigureAwait(false);
        Imgcv2WriteStream writer = new(stream, plan, header);
        // The writer is built before the metadata because BuildHeaderSections reads the plan and
        // header through the instance.
        long metadataLength = await Imgcv2Serializer.WriteMetadataContainerAsync(stream, new Imgcv2MetadataContainer(writer.BuildHeaderSections()), cancellationToken).ConfigureAwait(false);
        // Records start right after the metadata. For example, with a fixed header of size H and
        // metadata of length M, the first record is at H + M.
        writer.header = header with
        {
            HeaderMetadataLength = metadataLength,
            FirstAppendRecordOffset = Imgcv2Constants.ResumableFixedHeaderSize + metadataLength,
            LatestCommittedFileAppendOffset = Imgcv2Constants.ResumableFixedHeaderSize + metadataLength
        };
        // Appends SessionStarted, any staged job-context records and a patched checkpoint.
        await writer.StartSessionAsync(cancellationToken).ConfigureAwait(false);
        return writer;
    }

    /// <summary>
    /// Reopens an image that is not completed at its latest checkpoint: what lies past the
    /// checkpoint is cut off, and writing goes on with the next block.
    /// </summary>
    public static async Task<Imgcv2WriteStream> ResumeAsync(Stream stream, CopyPlan plan, CancellationToken cancellationToken = default)
    {
        // Checks the stored state before scanning, so a completed image is rejected without
        // reading its records.
        Imgcv2ResumableFixedHeader header = await Imgcv2MetadataReader.ReadHeaderAsync(stream, cancellationToken).ConfigureAwait(false);
        if (header.CurrentState == Imgcv2ContainerState.Completed)
        {
            throw new InvalidOperationException("A completed imgcv2 image cannot be resumed.");
        }

        // The scan supplies the last checkpoint, any damage report, the next sequence number, the
        // log text and the stored blocks.
        Imgcv2RecordScan scan = await Imgcv2MetadataReader.ScanAsync(stream, header, cancellationToken).ConfigureAwait(false);
        // An image without a checkpoint is rejected before any damage is examined.
        Imgcv2CheckpointRecord checkpoint = scan.LastCheckpoint
            ?? throw new InvalidDataException("The imgcv2 image holds no checkpoint to resume from.");
        if (scan.Damage is not null)
        {
            throw new InvalidDataException(scan.Damage);
        }

        // Counters restart at the checkpoint, so the next block written gets the checkpoint's
        // NextLogicalBlockIndex.
        Imgcv2WriteStream writer = new(stream, plan, header)
        {
            nextSequence = scan.NextSequenceNumber,
            nextBlockIndex = checkpoint.NextLogicalBlockIndex,
            committedLogicalBytes = checkpoint.BytesCommitted,
            baseActiveMilliseconds = checkpoint.ActiveCopyElapsedMilliseconds,
            basePausedMilliseconds = checkpoint.PausedElapsedMilliseconds
        };
        // Restores earlier log text, so the footer's LogText section covers every session.
        writer.logText.Append(scan.LogText);
        // Rebuilds the per-encoding counts and stored payload total from the blocks the scan
        // returned.
        foreach (Imgcv2StoredBlock block in scan.Blocks)
        {
            writer.encodingCounts[(int)block.Header.EncodingType]++;
            writer.storedPayloadBytes += block.Header.StoredPayloadSizeBytes;
        }

        // Restores the latest job-context revision from the header, so the next change links to it
        // and gets the next revision number.
        writer.latestJobContext = await Imgcv2MetadataReader.TryReadJobContextAsync(stream, header.LatestJobContextRecordOffset, cancellationToken).ConfigureAwait(false);
        // Truncates the file at the end of the checkpoint record. Everything appended after the
        // checkpoint is removed and written again by this session.
        stream.SetLength(checkpoint.NextAppendFileOffsetBytes);
        stream.Seek(checkpoint.NextAppendFileOffsetBytes, SeekOrigin.Begin);
        // Records the new session and commits it with a patched checkpoint before any data is
        // written.
        await writer.StartSessionAsync(cancellationToken).ConfigureAwait(false);
        return writer;
    }

    /// <summary>
    /// Only queues the entry. It reaches the file as a LogChunk at the next session event, finalize
    /// or periodic checkpoint.
    /// </summary>
    public void AddLogEntry(CopyLogEntry entry)
    {
        lock (pendingLog)
        {
            pendingLog.Add(entry);
        }
    }

    public ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) =>
        new(WriteCoreAsync(buffer, cancellationToken));

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        WriteCoreAsync(new ReadOnlyMemory<byte>(buffer, offset, count), cancellationToken);

    /// <summary>
    /// The synchronous path blocks on the asynchronous one, so it waits on the same gate.
    /// </summary>
    public override void Write(byte[] buffer, int offset, int count) =>
        WriteCoreAsync(new ReadOnlyMemory<byte>(buffer, offset, count), CancellationToken.None).GetAwaiter().GetResult();

    /// <summary>
    /// Paused and Resumed also move the container state and the paused time; every event is
    /// followed by a checkpoint.
    /// </summary>
    public async Task RecordSessionEventAsync(Imgcv2SessionEventType eventType, string detail, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            // A Paused event while already paused keeps the original pause start, and a Resumed
            // event while not paused changes nothing. The event record and checkpoint are written
            // in both cases.
            if (eventType == Imgcv2SessionEventType.Paused && pauseStartedUtc is null)
            {
                pauseStartedUtc = now;
                state = Imgcv2ContainerState.Paused;
            }
            else if (eventType == Imgcv2SessionEventType.Resumed && pauseStartedUtc is not null)
            {
                // Adds the pause length. For example, a pause started 30 seconds before the resume
                // adds 30 seconds to sessionPaused.
                sessionPaused += now - pauseStartedUtc.Value;
                pauseStartedUtc = null;
                state = Imgcv2ContainerState.Writing;
            }

            if (!string.IsNullOrWhiteSpace(detail))
            {
                AddLogEntry(new CopyLogEntry(now, detail));
            }

            // Log, then event, then checkpoint: the checkpoint comes last so that it commits both
            // records before it.
            await WritePendingLogAsync(cancellationToken).ConfigureAwait(false);
            await WriteSessionEventAsync(eventType, cancellationToken).ConfigureAwait(false);
            await WriteCheckpointAsync(true, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task ApplyJobContextChangeAsync(JobContextChangeRequest request, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // A change that leaves tag and notes as they were writes no record and no checkpoint.
            if (await WriteJobContextAsync(request, cancellationToken).ConfigureAwait(false))
            {
                await WriteCheckpointAsync(true, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Completed writes the last short block, the footer metadata and the completion footer.
    /// Stopped leaves the image resumable and Failed or Cancelled leave it aborted; a block that
    /// was only partly filled is then dropped, and a resume reads it again.
    /// </summary>
    public async Task FinalizeAsync(CopyCompletionInfo completion, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            (Imgcv2ContainerState finalState, Imgcv2SessionEventType eventType) = completion.Status switch
            {
                CopyCompletionStatus.Completed => (Imgcv2ContainerState.Completed, Imgcv2SessionEventType.Completed),
                CopyCompletionStatus.Stopped => (Imgcv2ContainerState.StoppedResumable, Imgcv2SessionEventType.StoppedResumable),
                _ => (Imgcv2ContainerState.Aborted, Imgcv2SessionEventType.Aborted)
            };

            if (finalState == Imgcv2ContainerState.Completed && buffered > 0)
            {
                await WriteBlockAsync(cancellationToken).ConfigureAwait(false);
            }

            // The state is set before the event and checkpoint so both record the final state.
            state = finalState;
            await WritePendingLogAsync(cancellationToken).ConfigureAwait(false);
            await WriteSessionEventAsync(eventType, cancellationToken).ConfigureAwait(false);
            // A completed image gets its header patched once, after the footer exists.
            await WriteCheckpointAsync(finalState != Imgcv2ContainerState.Completed, cancellationToken).ConfigureAwait(false);
            if (finalState == Imgcv2ContainerState.Completed)
            {
                await WriteFooterAsync(completion, cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Flushes only the underlying stream. Bytes still in blockBuffer are not written by a flush.
    /// </summary>
    public override void Flush() => stream.Flush();

    public override Task FlushAsync(CancellationToken cancellationToken) => stream.FlushAsync(cancellationToken);

    public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

    public override void SetLength(long value) => throw new NotSupportedException();

    /// <summary>
    /// Flushes what was written; the underlying stream stays open for its owner to close.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (!disposed)
        {
            disposed = true;
            // The underlying stream is flushed only if it is still writable; it is never closed
            // here.
            if (stream.CanWrite)
            {
                await stream.FlushAsync().ConfigureAwait(false);
            }
        }

        GC.SuppressFinalize(this);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !disposed)
        {
            disposed = true;
            if (stream.CanWrite)
            {
                stream.Flush();
            }
        }

        base.Dispose(disposing);
    }

    private async Task WriteCoreAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            while (!buffer.IsEmpty)
            {
                // Copies as much as fits in the current block. For example, with 4096-byte blocks,
                // 4000 bytes buffered and 200 bytes written, 96 bytes fill the block, it is
                // stored, and the remaining 104 start the next block.
                int take = Math.Min(buffer.Length, blockBuffer.Length - buffered);
                buffer.Span.Slice(0, take).CopyTo(blockBuffer.AsSpan(buffered));
                buffered += take;
                buffer = buffer.Slice(take);
                // A block is stored once full, or once it reaches the end of the logical image.
                if (buffered == blockBuffer.Length || committedLogicalBytes + buffered == header.LogicalImageSizeBytes)
                {
                    await WriteBlockAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Shared by creation and resume. Each session begins with a SessionStarted record, then the
    /// plan's staged job-context changes, then a patched checkpoint.
    /// </summary>
    private async Task StartSessionAsync(CancellationToken cancellationToken)
    {
        await WriteSessionEventAsync(Imgcv2SessionEventType.SessionStarted, cancellationToken).ConfigureAwait(false);
        // A null staged list counts as empty, and staged changes equal to the current tag and
        // notes are skipped by WriteJobContextAsync.
        foreach (JobContextChangeRequest request in plan.StagedJobContextChanges ?? Array.Empty<JobContextChangeRequest>())
        {
            await WriteJobContextAsync(request, cancellationToken).ConfigureAwait(false);
        }

        await WriteCheckpointAsync(true, cancellationToken).ConfigureAwait(false);
    }

    private async Task WriteBlockAsync(CancellationToken cancellationToken)
    {
        (Imgcv2BlockEncodingType encoding, byte[] payload, int storedLength) = EncodeBlock(blockBuffer.AsSpan(0, buffered));
        Imgcv2CompressionAlgorithm compression = encoding == Imgcv2BlockEncodingType.Lz4 ? Imgcv2CompressionAlgorithm.Lz4 : Imgcv2CompressionAlgorithm.None;
        // The record payload is the block header plus the stored bytes. Zero and FillFF blocks
        // store no bytes, so their payload is the block header alone.
        await WriteRecordHeaderAsync(Imgcv2RecordType.Block, Imgcv2Constants.ResumableBlockRecordPayloadHeaderSize + storedLength, cancellationToken).ConfigureAwait(false);
        await Imgcv2Serializer.WriteResumableBlockRecordPayloadHeaderAsync(
            stream,
            new Imgcv2ResumableBlockRecordHeader(encoding, compression, nextBlockIndex, header.SourceStartOffsetBytes + committedLogicalBytes, (uint)buffered, (uint)storedLength),
            cancellationToken).ConfigureAwait(false);
        if (storedLength > 0)
        {
            await stream.WriteAsync(payload, 0, storedLength, cancellationToken).ConfigureAwait(false);
        }

        // Counters advance only after the record is written. A failure mid-write leaves them at
        // the previous block.
        encodingCounts[(int)encoding]++;
        storedPayloadBytes += storedLength;
        committedLogicalBytes += buffered;
        nextBlockIndex++;
        buffered = 0;
        // Every DefaultProgressCheckpointIntervalBlocks blocks, queued log entries are written and
        // a patched checkpoint is appended, so a resume loses at most that many blocks.
        if (++blocksSinceCheckpoint >= Imgcv2Constants.DefaultProgressCheckpointIntervalBlocks)
        {
            await WritePendingLogAsync(cancellationToken).ConfigureAwait(false);
            await WriteCheckpointAsync(true, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Uniform blocks are found from their first ZeroPrecheckBytes and then confirmed in full. A
    /// block whose first SampleSizeBytes compress to more than the sample threshold is stored raw,
    /// and so is one that LZ4 shrinks by less than the fallback percentage.
    /// </summary>
    private (Imgcv2BlockEncodingType Encoding, byte[] Payload, int StoredLength) EncodeBlock(ReadOnlySpan<byte> block)
    {
        // The precheck rejects most non-uniform blocks after a few bytes; the full scan runs only
        // when the prefix is uniform.
        ReadOnlySpan<byte> precheck = block.Slice(0, Math.Min(header.ZeroPrecheckBytes, block.Length));
        if (IsUniform(precheck, 0x00) && IsUniform(block, 0x00))
        {
            // Zero and FillFF store nothing. The returned buffer is not written because the stored
            // length is zero.
            return (Imgcv2BlockEncodingType.Zero, blockBuffer, 0);
        }

        if (IsUniform(precheck, 0xFF) && IsUniform(block, 0xFF))
        {
            return (Imgcv2BlockEncodingType.FillFF, blockBuffer, 0);
        }

        ReadOnlySpan<byte> sample = block.Slice(0, Math.Min(header.SampleSizeBytes, block.Length));
        // Compresses only a sample first, so data that does not compress costs one short LZ4 pass
        // instead of a full one. A result of zero or less is treated as not compressible.
        int sampleLength = LZ4Codec.Encode(sample, compressBuffer.AsSpan(), LZ4Level.L00_FAST);
        if (sampleLength > 0 && sampleLength <= header.SampleCompressedThresholdBytes)
        {
            int compressedLength = LZ4Codec.Encode(block, compressBuffer.AsSpan(), LZ4Level.L00_FAST);
            // The limit is the block length reduced by the fallback percentage. For example, a
            // 1000-byte block at 10 percent gives 1000 - 100 = 900, so LZ4 output above 900 bytes
            // falls back to Raw.
            long limit = block.Length - (long)block.Length * header.CompressionFallbackThresholdPercent / 100;
            if (compressedLength > 0 && compressedLength <= limit)
            {
                return (Imgcv2BlockEncodingType.Lz4, compressBuffer, compressedLength);
            }
        }

        // Raw stores the block bytes exactly as buffered.
        return (Imgcv2BlockEncodingType.Raw, blockBuffer, block.Length);
    }

    private static bool IsUniform(ReadOnlySpan<byte> data, byte value)
    {
        // Multiplying by 0x0101010101010101 repeats the byte in all eight lanes; for example, 0xFF
        // gives 0xFFFFFFFFFFFFFFFF.
        ulong pattern = value * 0x0101010101010101UL;
        // Reinterprets the bytes as whole 8-byte words. Up to seven trailing bytes are left for
        // the byte loop below.
        ReadOnlySpan<ulong> words = MemoryMarshal.Cast<byte, ulong>(data);
        foreach (ulong word in words)
        {
            if (word != pattern)
            {
                return false;
            }
        }

        // Checks the tail bytes past the last whole word. Empty data passes both loops and counts
        // as uniform.
        for (int i = words.Length * sizeof(ulong); i < data.Length; i++)
        {
            if (data[i] != value)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Writes the change as a job-context record linked to the previous revision; an unchanged tag
    /// and notes write nothing and return false.
    /// </summary>
    private async Task<bool> WriteJobContextAsync(JobContextChangeRequest request, CancellationToken cancellationToken)
    {
        // A null tag or null notes is treated as an empty string, so null and empty never count as
        // a change.
        string previousTag = latestJobContext?.CurrentTag ?? string.Empty;
        string previousNotes = latestJobContext?.CurrentNotes ?? string.Empty;
        string nextTag = request.Tag ?? string.Empty;
        string nextNotes = request.Notes ?? string.Empty;
        bool tagChanged = !string.Equals(previousTag, nextTag, StringComparison.Ordinal);
        bool notesChanged = !string.Equals(previousNotes, nextNotes, StringComparison.Ordinal);
        if (!tagChanged && !notesChanged)
        {
            return false;
        }

        // InitialState marks only the first revision, when no earlier job-context record exists.
        Imgcv2JobContextChangeFlags flags = latestJobContext is null ? Imgcv2JobContextChangeFlags.InitialState : Imgcv2JobContextChangeFlags.None;
        flags |= tagChanged ? Imgcv2JobContextChangeFlags.TagChanged : Imgcv2JobContextChangeFlags.None;
        flags |= notesChanged ? Imgcv2JobContextChangeFlags.NotesChanged : Imgcv2JobContextChangeFlags.None;
        flags |= request.ImportedFromPreStart ? Imgcv2JobContextChangeFlags.ImportedFromPreStart : Imgcv2JobContextChangeFlags.None;
        flags |= request.StateAtCommit == Imgcv2ContainerState.Paused ? Imgcv2JobContextChangeFlags.PausedState : Imgcv2JobContextChangeFlags.None;

        // The position is captured before the record header, so the entry and the next revision's
        // back link point at the record's start.
        long offset = stream.Position;
        Imgcv2JobContextRecord record = new(
            header.SessionId,
            request.TimestampUtc.ToUnixTimeMilliseconds(),
            latestJobContext?.RecordOffset ?? 0,
            (latestJobContext?.RevisionNumber ?? 0) + 1,
            flags,
            request.StateAtCommit == Imgcv2ContainerState.Unknown ? state : request.StateAtCommit,
            header.SourceStartOffsetBytes + committedLogicalBytes,
            header.TargetStartOffsetBytes + committedLogicalBytes,
            nextTag,
            previousTag,
            nextNotes);
        // This length must match what WriteJobContextRecordAsync writes: the fixed prefix plus the
        // encoded byte counts of the new tag, previous tag and notes.
        long payloadLength = Imgcv2Constants.JobContextRecordPrefixSize
            + Imgcv2Constants.TextEncoding.GetByteCount(nextTag)
            + Imgcv2Constants.TextEncoding.GetByteCount(previousTag)
            + Imgcv2Constants.TextEncoding.GetByteCount(nextNotes);
        await WriteRecordHeaderAsync(Imgcv2RecordType.JobContext, payloadLength, cancellationToken).ConfigureAwait(false);
        await Imgcv2Serializer.WriteJobContextRecordAsync(stream, record, cancellationToken).ConfigureAwait(false);

        // Becomes the link target for the next revision and the source of the header's job-context
        // fields at the next checkpoint.
        latestJobContext = new Imgcv2JobContextEntry(
            offset,
            record.RevisionNumber,
            request.TimestampUtc,
            flags,
            record.ContainerState,
            record.SourceOffsetBytes,
            record.TargetLogicalOffsetBytes,
            nextTag,
            previousTag,
            nextNotes,
            record.PreviousJobContextRecordOffset);
        // The log entries are only queued here; they are written as a LogChunk at the next
        // WritePendingLogAsync.
        if (tagChanged)
        {
            AddLogEntry(new CopyLogEntry(request.TimestampUtc, $"Job Tag changed: '{previousTag}' -> '{nextTag}'."));
        }

        if (notesChanged)
        {
            AddLogEntry(new CopyLogEntry(request.TimestampUtc, "Notes updated."));
        }

        return true;
    }

    private async Task WritePendingLogAsync(CancellationToken cancellationToken)
    {
        string text;
        lock (pendingLog)
        {
            // Each entry becomes one line: the timestamp with its UTC offset, three spaces, the
            // message and a newline.
            text = string.Concat(pendingLog.Select(entry => $"{entry.TimestampUtc:yyyy-MM-dd HH:mm:ss zzz}   {entry.Message}{Environment.NewLine}"));
            pendingLog.Clear();
        }

        // An empty queue writes no LogChunk record.
        if (text.Length == 0)
        {
            return;
        }

        // The payload length is counted in encoded bytes, not characters, so it matches what the
        // serializer writes.
        await WriteRecordHeaderAsync(Imgcv2RecordType.LogChunk, Imgcv2Constants.TextEncoding.GetByteCount(text), cancellationToken).ConfigureAwait(false);
        await Imgcv2Serializer.WriteLogChunkRecordAsync(stream, new Imgcv2LogChunkRecord(text), cancellationToken).ConfigureAwait(false);
        logText.Append(text);
    }

    private async Task WriteSessionEventAsync(Imgcv2SessionEventType eventType, CancellationToken cancellationToken)
    {
        (long active, long paused) = GetElapsedMilliseconds();
        await WriteRecordHeaderAsync(Imgcv2RecordType.SessionEvent, Imgcv2Constants.SessionEventRecordPayloadSize, cancellationToken).ConfigureAwait(false);
        await Imgcv2Serializer.WriteSessionEventRecordAsync(
            stream,
            new Imgcv2SessionEventRecord(
                header.SessionId,
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                eventType,
                state,
                header.SourceStartOffsetBytes + committedLogicalBytes,
                header.TargetStartOffsetBytes + committedLogicalBytes,
                active,
                paused),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The checkpoint commits every record before it; the header is then patched to point at it.
    /// </summary>
    private async Task WriteCheckpointAsync(bool patchHeader, CancellationToken cancellationToken)
    {
        (long active, long paused) = GetElapsedMilliseconds();
        // The checkpoint's own offset, which the header will point at.
        long offset = stream.Position;
        Imgcv2CheckpointRecord checkpoint = new(
            header.SessionId,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            state,
            nextBlockIndex,
            header.SourceStartOffsetBytes + committedLogicalBytes,
            header.TargetStartOffsetBytes + committedLogicalBytes,
            offset + Imgcv2Constants.CommonRecordHeaderSize + Imgcv2Constants.CheckpointRecordPayloadSize,
            active,
            paused,
            committedLogicalBytes);
        await WriteRecordHeaderAsync(Imgcv2RecordType.Checkpoint, Imgcv2Constants.CheckpointRecordPayloadSize, cancellationToken).ConfigureAwait(false);
        await Imgcv2Serializer.WriteCheckpointRecordAsync(stream, checkpoint, cancellationToken).ConfigureAwait(false);
        blocksSinceCheckpoint = 0;
        // The in-memory header is updated even when it is not patched. The completed path in
        // FinalizeAsync relies on WriteFooterAsync to write it.
        header = header with
        {
            CurrentState = state,
            LatestCheckpointRecordOffset = offset,
            LatestCommittedSourceOffsetBytes = checkpoint.CommittedSourceOffsetBytes,
            LatestCommittedTargetLogicalOffsetBytes = checkpoint.CommittedTargetLogicalOffsetBytes,
            LatestCommittedLogicalBlockIndex = nextBlockIndex,
            LatestCommittedFileAppendOffset = checkpoint.NextAppendFileOffsetBytes,
            LatestJobContextRecordOffset = latestJobContext?.RecordOffset ?? 0,
            LatestJobContextRevision = latestJobContext?.RevisionNumber ?? 0
        };
        if (patchHeader)
        {
            await PatchHeaderAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task WriteFooterAsync(CopyCompletionInfo completion, CancellationToken cancellationToken)
    {
        // Footer times come from the completion info plus the earlier sessions' base values, not
        // from this writer's stopwatch.
        long active = baseActiveMilliseconds + (long)completion.ActiveCopyElapsed.TotalMilliseconds;
        long paused = basePausedMilliseconds + (long)completion.PausedElapsed.TotalMilliseconds;
        DateTimeOffset startedUtc = DateTimeOffset.FromUnixTimeMilliseconds(header.SessionStartUnixMilliseconds);
        // Wall-clock time is measured from the header's session start time and clamped so it never
        // goes negative.
        long wallClock = Math.Max(0, (long)(completion.StoppedUtc - startedUtc).TotalMilliseconds);
        long totalBlocks = encodingCounts.Sum();
        List<Imgcv2MetadataSection> sections = BuildHeaderSections();
        // Index 2 places FinalTargetInfo after SourceInfo and IntendedTargetInfo and before
        // WriterInfo. Its size is the logical bytes actually committed.
        sections.Insert(2, JsonSection(Imgcv2SectionType.FinalTargetInfo, ToSourceInfo(plan.Target) with { SizeBytes = committedLogicalBytes }));
        sections.Add(JsonSection(Imgcv2SectionType.SessionSummary, new Imgcv2SessionSummary(
            header.SessionId,
            startedUtc,
            completion.StoppedUtc,
            wallClock,
            active,
            paused,
            completion.AverageBytesPerSecond,
            completion.EffectiveBytesPerSecond,
            completion.Status.ToString(),
            header.SourceStartOffsetBytes,
            header.TargetStartOffsetBytes)));
        sections.Add(JsonSection(Imgcv2SectionType.Statistics, new Imgcv2Statistics(
            header.LogicalImageSizeBytes,
            header.LogicalBlockCount,
            encodingCounts[(int)Imgcv2BlockEncodingType.Zero],
            encodingCounts[(int)Imgcv2BlockEncodingType.FillFF],
            encodingCounts[(int)Imgcv2BlockEncodingType.Raw],
            encodingCounts[(int)Imgcv2BlockEncodingType.Lz4],
            storedPayloadBytes,
            committedLogicalBytes,
            storedPayloadBytes > 0 ? (double)committedLogicalBytes / storedPayloadBytes : null)));

        Imgcv2FooterFlags flags = Imgcv2FooterFlags.FooterMetadataPresent;
        if (completion.HashSummary is { } hashes)
        {
            // Returns null for an algorithm that has no result in the summary.
            string? Digest(CopyHashAlgorithm algorithm) => hashes.Results.FirstOrDefault(r => r.Algorithm == algorithm)?.HexDigest;
            sections.Add(JsonSection(Imgcv2SectionType.HashSummary, new Imgcv2HashSummaryMetadata(
                hashes.BytesHashed,
                hashes.ReplayedBytes,
                Digest(CopyHashAlgorithm.Md5),
                Digest(CopyHashAlgorithm.Sha1),
                Digest(CopyHashAlgorithm.Sha256),
                Digest(CopyHashAlgorithm.Sha512))));
            flags |= Imgcv2FooterFlags.HashSummaryPresent;
        }

        if (latestJobContext is not null)
        {
            sections.Add(JsonSection(Imgcv2SectionType.JobContextCurrent, new
            {
                revision = latestJobContext.RevisionNumber,
                currentTag = latestJobContext.CurrentTag,
                currentNotes = latestJobContext.CurrentNotes,
                canEditInPlace = true
            }));
            sections.Add(JsonSection(Imgcv2SectionType.JobContextSummary, new
            {
                latestRevision = latestJobContext.RevisionNumber,
                latestJobContextRecordOffset = latestJobContext.RecordOffset,
                editable = true
            }));
            flags |= Imgcv2FooterFlags.JobContextCurrentPresent;
        }

        sections.Add(Imgcv2Serializer.CreateTextSection(Imgcv2SectionType.LogText, logText.ToString()));
        // The LogText section is always written, but the LogPresent flag is set only when there is
        // text.
        flags |= logText.Length > 0 ? Imgcv2FooterFlags.LogPresent : Imgcv2FooterFlags.None;

        // The footer metadata follows the last checkpoint record directly.
        long footerMetadataOffset = stream.Position;
        long footerMetadataLength = await Imgcv2Serializer.WriteMetadataContainerAsync(stream, new Imgcv2MetadataContainer(sections), cancellationToken).ConfigureAwait(false);
        long trailerOffset = stream.Position;
        await Imgcv2Serializer.WriteCompletionFooterTrailerAsync(
            stream,
            new Imgcv2CompletionFooterTrailer(
                Imgcv2ContainerState.Completed,
                flags,
                completion.StoppedUtc.ToUnixTimeMilliseconds(),
                wallClock,
                active,
                paused,
                (long)completion.AverageBytesPerSecond,
                (long)completion.EffectiveBytesPerSecond,
                footerMetadataOffset,
                footerMetadataLength,
                totalBlocks,
                encodingCounts[(int)Imgcv2BlockEncodingType.Zero],
                encodingCounts[(int)Imgcv2BlockEncodingType.FillFF],
                encodingCounts[(int)Imgcv2BlockEncodingType.Raw],
                encodingCounts[(int)Imgcv2BlockEncodingType.Lz4]),
            cancellationToken).ConfigureAwait(false);
        // Truncates at the end of the trailer, so no stale bytes follow the footer.
        stream.SetLength(stream.Position);
        header = header with
        {
            CurrentState = Imgcv2ContainerState.Completed,
            CompletionFooterTrailerOffset = trailerOffset
        };
        // This single patch records the Completed state and the trailer offset.
        await PatchHeaderAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Source and intended target, writer settings, hash policy and compatibility: what the plan
    /// and header say, so a resumed run rebuilds the same sections for its footer.
    /// </summary>
    private List<Imgcv2MetadataSection> BuildHeaderSections()
    {
        Imgcv2OptionalWorkflowFeatures features = Imgcv2OptionalWorkflowFeatures.JobContext | Imgcv2OptionalWorkflowFeatures.CompletedAnnotations;
        if (plan.HashAlgorithms != CopyHashAlgorithm.None)
        {
            features |= Imgcv2OptionalWorkflowFeatures.Hashing;
        }

        // The section order matters, because WriteFooterAsync inserts FinalTargetInfo at index 2
        // of this list.
        return new List<Imgcv2MetadataSection>
        {
            JsonSection(Imgcv2SectionType.SourceInfo, ToSourceInfo(plan.Source)),
            JsonSection(Imgcv2SectionType.IntendedTargetInfo, ToSourceInfo(plan.Target)),
            JsonSection(Imgcv2SectionType.WriterInfo, new Imgcv2WriterInfo(
                AppIdentity.ProductName,
                AppIdentity.ProductVersionShort,
                "imgcv2",
                Imgcv2Constants.CurrentProfileName,
                Imgcv2CompressionAlgorithm.Lz4.ToString(),
                header.BlockSizeBytes,
                header.ZeroPrecheckBytes,
                header.SampleSizeBytes,
                header.SampleCompressedThresholdBytes,
                header.CompressionFallbackThresholdPercent)),
            JsonSection(Imgcv2SectionType.HashPolicy, new Imgcv2HashPolicyMetadata(
                plan.HashAlgorithms != CopyHashAlgorithm.None,
                plan.HashAlgorithms == CopyHashAlgorithm.None ? null : CopyHashingSession.FormatAlgorithms(plan.HashAlgorithms),
                "Inline",
                "Committed logical image bytes",
                true)),
            JsonSection(Imgcv2SectionType.CompatibilityInfo, new Imgcv2CompatibilityInfo(
                Imgcv2Constants.ResumableFormatMajorVersion,
                Imgcv2Constants.ResumableFormatMinorVersion,
                Imgcv2Constants.CurrentProfileName,
                Imgcv2RequiredDecodeFeatures.None,
                features))
        };
    }

    private static Imgcv2SourceInfo ToSourceInfo(CopyEndpoint endpoint) => new(
        endpoint.Kind.ToString(),
        endpoint.Path,
        endpoint.DisplayName,
        endpoint.Identity.Model,
        endpoint.Identity.Firmware,
        endpoint.Identity.SerialNumber,
        endpoint.Identity.SizeBytes,
        endpoint.Identity.SectorSize,
        endpoint.Identity.BusType,
        endpoint.Identity.MaximumTransferBytes,
        endpoint.Identity.Removable,
        endpoint.AssociatedVolumes);

    private static Imgcv2MetadataSection JsonSection<T>(Imgcv2SectionType sectionType, T value) =>
        Imgcv2Serializer.CreateJsonSection(sectionType, JsonSerializer.Serialize(value, JsonOptions));

    private (long Active, long Paused) GetElapsedMilliseconds()
    {
        // A pause still open counts as paused up to now.
        TimeSpan paused = sessionPaused + (pauseStartedUtc is { } started ? DateTimeOffset.UtcNow - started : TimeSpan.Zero);
        // Active time is this session's elapsed time minus paused time, clamped at zero. For
        // example, 100 s elapsed with 30 s paused gives 70 s, plus the base from earlier sessions.
        long active = (long)(sessionClock.Elapsed - paused).TotalMilliseconds;
        return (baseActiveMilliseconds + Math.Max(0, active), basePausedMilliseconds + (long)paused.TotalMilliseconds);
    }

    /// <summary>
    /// The payload length excludes the common header; the record's total length adds the header
    /// size to it.
    /// </summary>
    private Task WriteRecordHeaderAsync(Imgcv2RecordType recordType, long payloadLength, CancellationToken cancellationToken) =>
        Imgcv2Serializer.WriteCommonRecordHeaderAsync(
            stream,
            new Imgcv2CommonRecordHeader(
                recordType,
                1,
                0,
                Imgcv2Constants.CommonRecordHeaderSize,
                Imgcv2Constants.CommonRecordHeaderSize + payloadLength,
                nextSequence++),
            cancellationToken);

    /// <summary>
    /// The records are flushed before the header points at them.
    /// </summary>
    private async Task PatchHeaderAsync(CancellationToken cancellationToken)
    {
        // The flush comes before the patch, so the records reach the file before the header points
        // at them.
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        long position = stream.Position;
        stream.Seek(0, SeekOrigin.Begin);
        await Imgcv2Serializer.WriteResumableFixedHeaderAsync(stream, header, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        // Returns to the append position, so the next record continues where the last one ended.
        stream.Seek(position, SeekOrigin.Begin);
    }
}
