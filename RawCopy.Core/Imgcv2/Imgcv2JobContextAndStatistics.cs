/*
 * Declares two immutable data records for imgcv2 containers: one job-context entry and a set of
 * image statistics.
 */
using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;
using K4os.Compression.LZ4;
using System;

namespace RawCopy.Core.Imgcv2
{
    /// <summary>
    /// Positional record with value equality; each entry stores its own record offset plus a
    /// previous job-context record offset, so a caller can follow entries backwards.
    /// </summary>
    public sealed record Imgcv2JobContextEntry(
        long RecordOffset,
        long RevisionNumber,
        DateTimeOffset TimestampUtc,
        Imgcv2JobContextChangeFlags ChangeFlags,
        Imgcv2ContainerState ContainerState,
        long SourceOffsetBytes,
        long TargetLogicalOffsetBytes,
        string? CurrentTag,
        string? PreviousTag,
        string? CurrentNotes,
        long PreviousJobContextRecordOffset);

    /// <summary>
    /// Every field is nullable, so an absent value stays distinct from zero; CompressionRatio is
    /// stored as given rather than derived here.
    /// </summary>
    public sealed record Imgcv2Statistics(
        long? LogicalImageSizeBytes,
        long? LogicalBlockCount,
        long? ZeroBlockCount,
        long? FillFFBlockCount,
        long? RawBlockCount,
        long? Lz4BlockCount,
        long? StoredPayloadBytes,
        long? RawPayloadBytes,
        double? CompressionRatio);
}
