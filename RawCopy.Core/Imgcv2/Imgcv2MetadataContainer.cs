/*
 * Holds an image's metadata as a read-only list of sections, kept in list order.
 */
namespace RawCopy.Core.Imgcv2;

public sealed record Imgcv2MetadataContainer(
    IReadOnlyList<Imgcv2MetadataSection> Sections);
