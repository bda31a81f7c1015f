/*
 * Three immutable positional records hold decoded header and checkpoint values. Being records,
 * they compare by value, so two instances with equal fields are equal.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

namespace RawCopy.Core.Imgcv2;

public sealed record Imgcv2CommonRecordHeader(
    Imgcv2RecordType RecordType,
    ushort RecordVersion,
    uint RecordFlags,
    uint HeaderSize,
    long TotalRecordSize,
    long RecordSequenceNumber);

/// <summary>
/// Raw and stored sizes are separate 32-bit fields, so a block's stored payload length can differ
/// from its logical size.
/// </summary>
public sealed record Imgcv2ResumableBlockRecordHeader(
    Imgcv2BlockEncodingType EncodingType,
    Imgcv2CompressionAlgorithm CompressionAlgorithm,
    long LogicalBlockIndex,
    long SourceOffsetBytes,
    uint RawLogicalBlockSizeBytes,
    uint StoredPayloadSizeBytes);

/// <summary>
/// Every offset, counter and elapsed time here is a signed 64-bit value.
/// </summary>
public sealed record Imgcv2CheckpointRecord(
    Guid SessionId,
    long TimestampUnixMilliseconds,
    Imgcv2ContainerState ContainerState,
    long NextLogicalBlockIndex,
    long CommittedSourceOffsetBytes,
    long CommittedTargetLogicalOffsetBytes,
    long NextAppendFileOffsetBytes,
    long ActiveCopyElapsedMilliseconds,
    long PausedElapsedMilliseconds,
    long BytesCommitted
);
