/*
 * Section type codes, plus two 64-bit flag sets that group features as required for decoding or as
 * optional workflow features.
 */
using System;

namespace RawCopy.Core.Imgcv2;

public enum Imgcv2SectionType : uint
{
    SourceInfo = 1,
    IntendedTargetInfo = 2,
    FinalTargetInfo = 3,
    WriterInfo = 4,
    SessionInfo = 5,
    SessionSummary = 6,
    Statistics = 7,
    LogText = 8,
    RecoveryInfo = 9,
    UserIntent = 10,
    LockPolicy = 11,
    JobContextCurrent = 12,
    HashPolicy = 13,
    HashSummary = 14,
    JobContextSummary = 15,
    CompatibilityInfo = 16,
}

/// <summary>
/// These bits combine; for example, ExtendedBlockEncodings | ExtendedCheckpointSemantics is 1 + 4 =
/// 5.
/// </summary>
[Flags]
public enum Imgcv2RequiredDecodeFeatures : ulong
{
    None = 0,
    ExtendedBlockEncodings = 1UL << 0,
    AlternativeCompression = 1UL << 1,
    ExtendedCheckpointSemantics = 1UL << 2,
}

[Flags]
public enum Imgcv2OptionalWorkflowFeatures : ulong
{
    None = 0,
    JobContext = 1UL << 0,
    CompletedAnnotations = 1UL << 1,
    Hashing = 1UL << 2,
}
