/*
 * Declares two immutable positional records holding the fields of a per-block record header and a
 * footer trailer, with no validation.
 */
namespace RawCopy.Core.Imgcv2;

/// <summary>
/// Sizes and the CRC are uint, so each stays below 2^32.
/// </summary>
public sealed record Imgcv2BlockRecordHeader(
    Imgcv2BlockEncodingType EncodingType,
    Imgcv2CompressionAlgorithm CompressionAlgorithm,
    Imgcv2BlockRecordFlags Flags,
    uint LogicalBlockIndex,
    uint RawLogicalBlockSizeBytes,
    uint StoredPayloadSizeBytes,
    uint PayloadCrc32);

/// <summary>
/// Nothing here checks that the four per-kind block counts sum to TotalBlockRecordCount.
/// </summary>
public sealed record Imgcv2FooterTrailer(
    Imgcv2FinalStatus FinalStatus,
    Imgcv2FooterFlags Flags,
    long SessionStopUnixMilliseconds,
    long ElapsedMilliseconds,
    long AverageBytesPerSecond,
    long FooterMetadataOffset,
    long FooterMetadataLength,
    long TotalBlockRecordCount,
    long ZeroBlockCount,
    long FillFFBlockCount,
    long RawBlockCount,
    long Lz4BlockCount);
