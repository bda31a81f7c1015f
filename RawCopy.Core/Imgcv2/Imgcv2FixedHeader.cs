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

/// <summary>
/// The fixed header of a resumable image, in the order the serializer stores it. The version pair
/// read from disk travels with the record, so a header that is read and written again keeps it.
/// </summary>
public sealed record Imgcv2ResumableFixedHeader(
    Imgcv2HeaderFlags Flags,
    Imgcv2ContainerState CurrentState,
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
    long FirstAppendRecordOffset,
    long LatestCheckpointRecordOffset,
    long LatestCommittedSourceOffsetBytes,
    long LatestCommittedTargetLogicalOffsetBytes,
    long LatestCommittedLogicalBlockIndex,
    long LatestCommittedFileAppendOffset,
    long CompletionFooterTrailerOffset,
    uint SourceLogicalSectorSize,
    uint TargetLogicalSectorSize,
    long SourceStartOffsetBytes,
    long TargetStartOffsetBytes,
    Guid AcquisitionId,
    long LatestJobContextRecordOffset,
    long LatestJobContextRevision)
{
    public ushort FormatMajorVersion { get; init; }
    public ushort FormatMinorVersion { get; init; }
}
