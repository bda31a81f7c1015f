/*
 * Immutable positional records carrying session journal data: timestamped session events with
 * state, offsets and elapsed times, plain log text chunks, and revisioned job context snapshots.
 * As records, they compare by value.
 */
namespace RawCopy.Core.Imgcv2;

public sealed record Imgcv2SessionEventRecord(
    Guid SessionId,
    long TimestampUnixMilliseconds,
    Imgcv2SessionEventType EventType,
    Imgcv2ContainerState StateAfterEvent,
    long SourceOffsetBytes,
    long TargetLogicalOffsetBytes,
    long ActiveElapsedMilliseconds,
    long PausedElapsedMilliseconds);

public sealed record Imgcv2LogChunkRecord(
    string Text);

/// <summary>
/// Stores both the current and previous tag, with a revision number and change flags, in one
/// record.
/// </summary>
public sealed record Imgcv2JobContextRecord(
    Guid SessionId,
    long TimestampUnixMilliseconds,
    long PreviousJobContextRecordOffset,
    long RevisionNumber,
    Imgcv2JobContextChangeFlags ChangeFlags,
    Imgcv2ContainerState ContainerState,
    long SourceOffsetBytes,
    long TargetLogicalOffsetBytes,
    string CurrentTag,
    string PreviousTag,
    string CurrentNotes);
