/*
 * Carries one metadata section's type, section version and text together.
 */
namespace RawCopy.Core.Imgcv2;

public sealed record Imgcv2SectionContent(Imgcv2SectionType SectionType, ushort SectionVersion, string Text);
