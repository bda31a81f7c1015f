/*
 * Declares three immutable positional records, with every member nullable so that any value can be
 * left unset. They carry hash settings, hash results, and session timing and offset figures as
 * plain data, with no behaviour of their own.
 */
using System;

namespace RawCopy.Core.Imgcv2;

public sealed record Imgcv2HashPolicyMetadata(
    bool? Enabled,
    string? Algorithms,
    string? Mode,
    string? Coverage,
    bool? ReplayOnResumeSupported);

/// <summary>
/// Each digest is its own nullable string, so any subset of the four can be present.
/// </summary>
public sealed record Imgcv2HashSummaryMetadata(
    long? BytesHashed,
    long? ReplayedBytes,
    string? Md5,
    string? Sha1,
    string? Sha256,
    string? Sha512);

public sealed record Imgcv2SessionSummary(
    Guid? SessionGuid,
    DateTimeOffset? StartedUtc,
    DateTimeOffset? StoppedUtc,
    long? WallClockElapsedMs,
    long? ActiveCopyElapsedMs,
    long? PausedElapsedMs,
    double? AverageBytesPerSecond,
    double? EffectiveBytesPerSecond,
    string? FinalStatus,
    long? SourceStartOffsetBytes,
    long? TargetStartOffsetBytes);
