/*
 * Carries one metadata section with its payload bytes held directly, not located by offset and
 * length.
 */
namespace RawCopy.Core.Imgcv2;

public sealed record Imgcv2MetadataSection(
    Imgcv2SectionType SectionType,
    ushort SectionVersion,
    Imgcv2SectionFlags Flags,
    byte[] Payload);
