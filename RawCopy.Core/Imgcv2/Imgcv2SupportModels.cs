/*
 * Declares immutable records for imgcv2 containers: version and feature data, per-version
 * operation permissions, and completion footer statistics.
 */
namespace RawCopy.Core.Imgcv2;

public sealed record Imgcv2CompatibilityInfo(
    ushort FormatMajorVersion,
    ushort FormatMinorVersion,
    string ProfileName,
    Imgcv2RequiredDecodeFeatures RequiredDecodeFeatures,
    Imgcv2OptionalWorkflowFeatures OptionalWorkflowFeatures);

/// <summary>
/// IsCurrentVersion and IsOlderMinorVersion are independent flags, so nothing here keeps them
/// mutually exclusive.
/// </summary>
public sealed record Imgcv2FormatCapabilities(
    string DisplayVersion,
    string ProfileName,
    bool IsCurrentVersion,
    bool IsOlderMinorVersion,
    bool CanReadAsSource,
    bool CanViewMetadata,
    bool CanResume,
    bool CanEditJobContext,
    bool CanAnnotateCompletedImage,
    bool CanExportJobHistory,
    string CompatibilityWarning);

/// <summary>
/// Durations are milliseconds and the stop time is Unix milliseconds; nothing here requires the
/// four per-kind block counts to sum to TotalCommittedBlockCount.
/// </summary>
public sealed record Imgcv2CompletionFooterTrailer(
    Imgcv2ContainerState FinalState,
    Imgcv2FooterFlags Flags,
    long SessionStopUnixMilliseconds,
    long WallClockElapsedMilliseconds,
    long ActiveCopyElapsedMilliseconds,
    long PausedElapsedMilliseconds,
    long AverageBytesPerSecond,
    long EffectiveBytesPerSecond,
    long FooterMetadataOffset,
    long FooterMetadataLength,
    long TotalCommittedBlockCount,
    long ZeroBlockCount,
    long FillFFBlockCount,
    long RawBlockCount,
    long Lz4BlockCount);
