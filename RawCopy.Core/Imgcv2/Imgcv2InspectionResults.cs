/*
 * Two immutable records that carry inspection output: one groups all parsed structures of an
 * image, and the other pairs a header with byte counts and text describing damage.
 */
using System.Collections.Generic;

namespace RawCopy.Core.Imgcv2;

/// <summary>
/// Positional record, so its members are init-only and equality compares every component, including
/// the section lists by reference.
/// </summary>
public sealed record Imgcv2InspectionResult(
    Imgcv2ResumableFixedHeader Header,
    Imgcv2CheckpointRecord LatestCheckpoint,
    Imgcv2CompletionFooterTrailer Footer,
    IReadOnlyList<Imgcv2SectionContent> HeaderSections,
    IReadOnlyList<Imgcv2SectionContent> FooterSections,
    string LogText,
    Imgcv2SourceInfo SourceInfo,
    Imgcv2SourceInfo IntendedTargetInfo,
    Imgcv2SourceInfo FinalTargetInfo,
    Imgcv2WriterInfo WriterInfo,
    Imgcv2SessionSummary SessionSummary,
    Imgcv2Statistics Statistics,
    Imgcv2JobContextEntry LatestJobContext,
    Imgcv2HashPolicyMetadata HashPolicy,
    Imgcv2HashSummaryMetadata HashSummary,
    Imgcv2CompatibilityInfo CompatibilityInfo,
    Imgcv2FormatCapabilities Capabilities);

/// <summary>
/// Carries the header alongside separate counts of recoverable and missing logical bytes, plus
/// free-text damage details.
/// </summary>
public sealed record Imgcv2DamagedSourceInfo(
    Imgcv2ResumableFixedHeader Header,
    long RecoverableLogicalBytes,
    long MissingLogicalBytes,
    string DamageDescription);
