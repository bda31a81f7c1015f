/*
 * Records one timestamped change to tag and notes. By default it is not imported, not
 * post-completion, and stamped Writing.
 */
using RawCopy.Core.Imgcv2;

namespace RawCopy.Core;

public sealed record JobContextChangeRequest(
    DateTimeOffset TimestampUtc,
    string? Tag,
    string? Notes,
    bool ImportedFromPreStart = false,
    bool IsPostCompletionAnnotation = false,
    Imgcv2ContainerState StateAtCommit = Imgcv2ContainerState.Writing);
