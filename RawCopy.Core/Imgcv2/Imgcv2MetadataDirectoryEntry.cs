/*
 * Locates one metadata section's payload by offset and length, alongside its type, version and
 * flags.
 */
namespace RawCopy.Core.Imgcv2;

public sealed record Imgcv2MetadataDirectoryEntry(
    Imgcv2SectionType SectionType,
    ushort SectionVersion,
    Imgcv2SectionFlags Flags,
    long PayloadOffset,
    long PayloadLength);
