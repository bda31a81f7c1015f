/*
 * Decides how an imgcv2 image's version and feature set should be treated. InferOrDefault settles
 * a compatibility record from the fixed header and an optional explicit record. Evaluate then
 * turns that record, plus the header's container state, into a capabilities result with at most
 * one user-facing warning. Evaluate takes versions and features from the record alone, so it
 * should receive the record InferOrDefault produced. Imgcv2Constants supplies the version numbers,
 * profile names, magic byte sequences, sizes and defaults used across the format.
 */
using System;
using System.Buffers.Binary;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace RawCopy.Core.Imgcv2;
public static class Imgcv2Compatibility
{
    /// <summary>
    /// Required decode features this build can handle; any bit outside this mask in a record's
    /// required features makes Evaluate report the image as unsupported.
    /// </summary>
    private const Imgcv2RequiredDecodeFeatures SupportedRequiredDecodeFeatures =
        Imgcv2RequiredDecodeFeatures.ExtendedBlockEncodings |
        Imgcv2RequiredDecodeFeatures.AlternativeCompression |
        Imgcv2RequiredDecodeFeatures.ExtendedCheckpointSemantics;

    /// <summary>
    /// Precedence is: legacy draft major version first, then an explicit record, then a record
    /// derived from the header flags and minor version.
    /// </summary>
    public static Imgcv2CompatibilityInfo InferOrDefault(Imgcv2ResumableFixedHeader header, Imgcv2CompatibilityInfo? explicitInfo)
    {
        // Major version 4 headers are always reported as 2.0 Basic with no features, and any
        // explicit record is ignored for them.
        if (header.FormatMajorVersion == Imgcv2Constants.LegacyDraftFormatMajorVersion)
        {
            return new Imgcv2CompatibilityInfo(
                Imgcv2Constants.ResumableFormatMajorVersion,
                Imgcv2Constants.BasicFormatMinorVersion,
                Imgcv2Constants.BasicProfileName,
                Imgcv2RequiredDecodeFeatures.None,
                Imgcv2OptionalWorkflowFeatures.None);
        }

        if (explicitInfo is not null)
        {
            return explicitInfo;
        }

        // Each of the three header flags turns on one optional workflow feature; other flags
        // contribute nothing.
        Imgcv2OptionalWorkflowFeatures optionalFeatures = Imgcv2OptionalWorkflowFeatures.None;
        if ((header.Flags & Imgcv2HeaderFlags.JobContextSupported) != 0)
        {
            optionalFeatures |= Imgcv2OptionalWorkflowFeatures.JobContext;
        }

        if ((header.Flags & Imgcv2HeaderFlags.AnnotationAmendmentsSupported) != 0)
        {
            optionalFeatures |= Imgcv2OptionalWorkflowFeatures.CompletedAnnotations;
        }

        if ((header.Flags & Imgcv2HeaderFlags.HashReady) != 0)
        {
            optionalFeatures |= Imgcv2OptionalWorkflowFeatures.Hashing;
        }

        // Minor 0 and 2 map to the named profiles; any other minor is rendered with the resumable
        // major, e.g. minor 1 gives "2.1" and minor 3 gives "2.3".
        string profileName = header.FormatMinorVersion switch
        {
            Imgcv2Constants.BasicFormatMinorVersion => Imgcv2Constants.BasicProfileName,
            Imgcv2Constants.CurrentFormatMinorVersion => Imgcv2Constants.CurrentProfileName,
            _ => $"{Imgcv2Constants.ResumableFormatMajorVersion}.{header.FormatMinorVersion}"
        };

        // A record inferred here never claims required decode features, so it passes the support
        // mask whenever the header's major version is 2.
        return new Imgcv2CompatibilityInfo(
            header.FormatMajorVersion,
            header.FormatMinorVersion,
            profileName,
            Imgcv2RequiredDecodeFeatures.None,
            optionalFeatures);
    }

    /// <summary>
    /// Only CurrentState is read from the header; versions, profile and features all come from
    /// info.
    /// </summary>
    public static Imgcv2FormatCapabilities Evaluate(Imgcv2ResumableFixedHeader header, Imgcv2CompatibilityInfo info)
    {
        string formatLabel = $"{info.FormatMajorVersion}.{info.FormatMinorVersion}";
        // Supported means major version 2 and no required feature outside
        // SupportedRequiredDecodeFeatures; a record with major 3, for example, is unsupported even
        // with no required features.
        bool isSupported = (info.RequiredDecodeFeatures & ~SupportedRequiredDecodeFeatures) == Imgcv2RequiredDecodeFeatures.None &&
            info.FormatMajorVersion == Imgcv2Constants.ResumableFormatMajorVersion;
        bool hasJobContext = (info.OptionalWorkflowFeatures & Imgcv2OptionalWorkflowFeatures.JobContext) != 0;
        bool hasAnnotations = (info.OptionalWorkflowFeatures & Imgcv2OptionalWorkflowFeatures.CompletedAnnotations) != 0;
        bool isCurrentVersion = info.FormatMajorVersion == Imgcv2Constants.ResumableFormatMajorVersion &&
            info.FormatMinorVersion == Imgcv2Constants.CurrentFormatMinorVersion;
        // True for every minor below 2, not only Basic: a 2.1 record also counts as older and gets
        // the older-format warning naming its "2.1" profile.
        bool isOlderBasicVersion = info.FormatMajorVersion == Imgcv2Constants.ResumableFormatMajorVersion &&
            info.FormatMinorVersion < Imgcv2Constants.CurrentFormatMinorVersion;

        // Warnings are exclusive and checked in priority order: unsupported first, then older
        // minor, then newer minor; a supported 2.2 record gets no warning.
        string? warning = null;
        if (!isSupported)
        {
            warning = "This imgcv2 image requires unsupported decode features and cannot be used safely by this version of the tool.";
        }
        else if (isOlderBasicVersion)
        {
            warning = $"This imgcv2 image uses older {info.ProfileName} format. It can be used as a source image, but newer workflow features are unavailable. To use newer editable features, copy it to a new imgcv2 target.";
        }
        else if (info.FormatMajorVersion == Imgcv2Constants.ResumableFormatMajorVersion && info.FormatMinorVersion > Imgcv2Constants.CurrentFormatMinorVersion)
        {
            warning = $"This imgcv2 image uses newer format {formatLabel}. Basic source use is supported, but newer workflow features may be unavailable in this version of the tool.";
        }

        // After the constant true, the next three flags all need support and the current 2.2
        // version; the second also needs job context and a container not yet Completed, the third
        // needs completed annotations and a Completed container. Job-context presence is then
        // passed through ungated.
        return new Imgcv2FormatCapabilities(
            formatLabel,
            info.ProfileName,
            isCurrentVersion,
            isOlderBasicVersion,
            isSupported,
            true,
            isSupported && isCurrentVersion,
            isSupported && isCurrentVersion && hasJobContext && header.CurrentState != Imgcv2ContainerState.Completed,
            isSupported && isCurrentVersion && hasAnnotations && header.CurrentState == Imgcv2ContainerState.Completed,
            hasJobContext,
            warning);
    }
}


public static class Imgcv2Constants
{
    /// <summary>
    /// Each magic property builds a new array on every read, so writing through one returned memory
    /// does not affect what other readers get.
    /// </summary>
    public static ReadOnlyMemory<byte> HeaderMagic => "IMGCV2\0\0"u8.ToArray();
    public static ReadOnlyMemory<byte> BlockRecordMagic => "BLK2"u8.ToArray();
    public static ReadOnlyMemory<byte> CommonRecordMagic => "REC2"u8.ToArray();
    public static ReadOnlyMemory<byte> FooterMagic => "IMGCV2FT"u8.ToArray();
    public static ReadOnlyMemory<byte> FooterEndMagic => "IMGCV2E!"u8.ToArray();
    public static ReadOnlyMemory<byte> CompletionFooterMagic => "IMG2DONE"u8.ToArray();
    public static ReadOnlyMemory<byte> CompletionFooterEndMagic => "IMG2END!"u8.ToArray();
    /// <summary>
    /// UTF-8 without a byte order mark, so encoded text starts directly with its first character's
    /// bytes.
    /// </summary>
    public static readonly Encoding TextEncoding = new UTF8Encoding(false);

    public const ushort PublicFormatMajorVersion = 2;
    public const ushort LegacyDraftFormatMajorVersion = 4;
    public const ushort BasicFormatMinorVersion = 0;
    public const ushort CurrentFormatMinorVersion = 2;
    public const string BasicProfileName = "2.0 Basic";
    public const string CurrentProfileName = "2.2";
    /// <summary>
    /// FormatMinorVersion is the Basic minor (0) while ResumableFormatMinorVersion is the current
    /// minor (2); both share major 2.
    /// </summary>
    public const ushort FormatMajorVersion = PublicFormatMajorVersion;
    public const ushort FormatMinorVersion = BasicFormatMinorVersion;
    public const ushort ResumableFormatMajorVersion = PublicFormatMajorVersion;
    public const ushort ResumableFormatMinorVersion = CurrentFormatMinorVersion;

    public const int FixedHeaderSize = 128;
    public const int ResumableFixedHeaderSize = 208;
    public const int MetadataContainerHeaderSize = 32;
    public const int MetadataDirectoryEntrySize = 32;
    public const int BlockRecordHeaderSize = 32;
    public const int CommonRecordHeaderSize = 32;
    public const int ResumableBlockRecordPayloadHeaderSize = 32;
    public const int CheckpointRecordPayloadSize = 96;
    public const int SessionEventRecordPayloadSize = 72;
    public const int JobContextRecordPrefixSize = 80;
    public const int FooterTrailerSize = 112;
    public const int CompletionFooterTrailerSize = 136;
    /// <summary>
    /// 16 MiB, that is 16,777,216 bytes per block.
    /// </summary>
    public const int DefaultBlockSize = 16 * 1024 * 1024;
    public const int DefaultProgressCheckpointIntervalBlocks = 8;
    public const ushort DefaultZeroPrecheckBytes = 128;
    public const ushort DefaultSampleSizeBytes = 128;
    public const ushort DefaultSampleCompressedThresholdBytes = 100;
    public const ushort DefaultCompressionFallbackThresholdPercent = 5;
}
