namespace RawCopy.Core.Imgcv2;

/// <summary>
/// Header fields are plain data, and this record performs no validation. LogicalBlockCount and
/// LogicalImageSizeBytes are stored separately, so readers should not assume one is derived from
/// the other.
/// </summary>
public sealed record Imgcv2FixedHeader(
    Imgcv2HeaderFlags Flags,
    int BlockSizeBytes,
    Imgcv2CompressionAlgorithm CompressionAlgorithm,
    ushort ZeroPrecheckBytes,
    ushort SampleSizeBytes,
    ushort SampleCompressedThresholdBytes,
    ushort CompressionFallbackThresholdPercent,
    long LogicalImageSizeBytes,
    long LogicalBlockCount,
    long SessionStartUnixMilliseconds,
    Guid SessionId,
    long HeaderMetadataOffset,
    long HeaderMetadataLength,
    long FirstBlockRecordOffset,
    long FooterTrailerOffset,
    uint SourceLogicalSectorSize,
    uint TargetLogicalSectorSize);
