/*
 * Immutable records carry a copy job through three stages: the requested plan, progress snapshots
 * and the final completion summary.
 */
using System;
using System.Collections.Generic;

namespace RawCopy.Core;

/// <summary>
/// When left out, the offsets are zero, the target mode is CreateNew, unlocked source reads are
/// off, no hashing is requested, and the note and staged-change lists stay null.
/// </summary>
public sealed record CopyPlan(
    TransferKind Kind,
    CopyEndpoint Source,
    CopyEndpoint Target,
    long SourceOffsetBytes = 0,
    long TargetOffsetBytes = 0,
    ExistingTargetMode ExistingTargetMode = ExistingTargetMode.CreateNew,
    bool AllowUnlockedSourceRead = false,
    IReadOnlyList<string>? OperatorNotes = null,
    IReadOnlyList<JobContextChangeRequest>? StagedJobContextChanges = null,
    CopyHashAlgorithm HashAlgorithms = CopyHashAlgorithm.None);

/// <summary>
/// The remaining-time estimate and current sector are nullable, so a snapshot may leave them
/// unknown.
/// </summary>
public sealed record CopyProgress(
    long BytesCompleted,
    long TotalBytes,
    double BytesPerSecond,
    string StatusText,
    TimeSpan Elapsed,
    TimeSpan? EstimatedRemaining,
    long? CurrentSector,
    long PhaseBytesCompleted = 0,
    bool ResetSpeedWindow = false,
    bool IsHashReplay = false);

/// <summary>
/// HashSummary is null by default.
/// </summary>
public sealed record CopyCompletionInfo(
    CopyCompletionStatus Status,
    DateTimeOffset StartedUtc,
    DateTimeOffset StoppedUtc,
    TimeSpan WallClockElapsed,
    TimeSpan ActiveCopyElapsed,
    TimeSpan PausedElapsed,
    long BytesCompleted,
    long TotalBytes,
    double AverageBytesPerSecond,
    double EffectiveBytesPerSecond,
    CopyHashSummary? HashSummary = null);
