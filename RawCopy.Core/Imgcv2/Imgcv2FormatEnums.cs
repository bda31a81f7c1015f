/*
 * Numeric codes for the format's record types, block encodings, compression algorithms, session
 * events, and header, footer and block-record flags. Each enum has a fixed integer width, so its
 * value fits a binary field of that size.
 */
using System;

namespace RawCopy.Core.Imgcv2;

public enum Imgcv2RecordType : ushort
{
    Block = 1,
    Checkpoint = 2,
    SessionEvent = 3,
    LogChunk = 4,
    JobContext = 5,
    HashProgress = 6,
}

/// <summary>
/// A byte-sized tag whose values cover raw, zero, 0xFF-filled and LZ4 blocks.
/// </summary>
public enum Imgcv2BlockEncodingType : byte
{
    Raw = 0,
    Zero = 1,
    FillFF = 2,
    Lz4 = 3,
}

public enum Imgcv2CompressionAlgorithm : uint
{
    None = 0,
    Lz4 = 1,
}

/// <summary>
/// These bits combine; for example, SourceWasPhysicalDrive | Resumable is 1 + 4 = 5.
/// </summary>
[Flags]
public enum Imgcv2HeaderFlags : uint
{
    None = 0,
    SourceWasPhysicalDrive = 1u << 0,
    TargetWasPhysicalDrive = 1u << 1,
    Resumable = 1u << 2,
    HeaderPatched = 1u << 3,
    JobContextSupported = 1u << 4,
    AnnotationAmendmentsSupported = 1u << 5,
    HashReady = 1u << 6,
}

[Flags]
public enum Imgcv2FooterFlags : uint
{
    None = 0,
    FooterMetadataPresent = 1u << 0,
    LogPresent = 1u << 1,
    JobContextCurrentPresent = 1u << 2,
    AnnotationAmendmentsPresent = 1u << 3,
    HashSummaryPresent = 1u << 4,
}

/// <summary>
/// None is the only named value, so the only defined flag value is zero.
/// </summary>
[Flags]
public enum Imgcv2BlockRecordFlags : ushort
{
    None = 0,
}

public enum Imgcv2SessionEventType : uint
{
    SessionStarted = 1,
    Paused = 2,
    Resumed = 3,
    StoppedResumable = 4,
    Aborted = 5,
    Completed = 6,
    SourceLockBypassed = 7,
    SourceFlushAttempted = 8,
    SourceFlushSucceeded = 9,
    SourceFlushFailed = 10,
    AnnotationSessionStarted = 11,
    AnnotationSessionCompleted = 12,
}
