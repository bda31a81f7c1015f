/*
 * Describes one side of a copy (a physical drive, an image file or a read-only target) and builds
 * one-line labels for it from its device identity. When the model or size is missing, the label
 * falls back to the path.
 */
namespace RawCopy.Core;

public sealed record CopyEndpoint(
    EndpointKind Kind,
    string Path,
    DeviceIdentity Identity,
    bool IsCompressedImage,
    string? AssociatedVolumes = null,
    string? AssociatedVolumesSummary = null,
    bool AllowDamagedImageAsSource = false)
{
    /// <summary>
    /// The size and serial parts are left out when unknown, and the model falls back to Path, so a
    /// drive with no model shows its path twice, separated by two spaces.
    /// </summary>
    public string DisplayName
    {
        get
        {
            var sizeLabel = FormatSize(Identity.SizeBytes);
            var modelLabel = string.IsNullOrWhiteSpace(Identity.Model)
                ? Path
                : Identity.Model;
            var serialSuffix = FormatSerialSuffix(Identity.SerialNumber);
            var sizeSuffix = string.IsNullOrWhiteSpace(sizeLabel)
                ? string.Empty
                : $"  [{sizeLabel}]";

            // Prefer the volume summary over the raw volumes string when one is available.
            var volumesText = !string.IsNullOrWhiteSpace(AssociatedVolumesSummary)
                ? AssociatedVolumesSummary
                : AssociatedVolumes;

            return Kind switch
            {
                EndpointKind.PhysicalDrive when !string.IsNullOrWhiteSpace(volumesText) =>
                    $"{Path}  {modelLabel}{serialSuffix}  {Identity.BusType}{sizeSuffix}  Volumes: {volumesText}",
                EndpointKind.PhysicalDrive =>
                    $"{Path}  {modelLabel}{serialSuffix}  {Identity.BusType}{sizeSuffix}",
                EndpointKind.ImageFile =>
                    string.IsNullOrWhiteSpace(sizeLabel) ? Path : $"{Path}{sizeSuffix}",
                EndpointKind.ReadOnlyTarget => "Read Only  (no output written)",
                _ => Path
            };
        }
    }

    /// <summary>
    /// Variant of <see cref="DisplayName"/> that shows the raw associated volumes string
    /// instead of the volume summary.
    /// </summary>
    public string DetailedDisplayName => Kind switch
    {
        EndpointKind.PhysicalDrive when !string.IsNullOrWhiteSpace(AssociatedVolumes) =>
            $"{Path}  {(string.IsNullOrWhiteSpace(Identity.Model) ? Path : Identity.Model)}{FormatSerialSuffix(Identity.SerialNumber)}  {Identity.BusType}{(string.IsNullOrWhiteSpace(FormatSize(Identity.SizeBytes)) ? string.Empty : $"  [{FormatSize(Identity.SizeBytes)}]")}  Volumes: {AssociatedVolumes}",
        EndpointKind.PhysicalDrive =>
            $"{Path}  {(string.IsNullOrWhiteSpace(Identity.Model) ? Path : Identity.Model)}{FormatSerialSuffix(Identity.SerialNumber)}  {Identity.BusType}{(string.IsNullOrWhiteSpace(FormatSize(Identity.SizeBytes)) ? string.Empty : $"  [{FormatSize(Identity.SizeBytes)}]")}",
        EndpointKind.ImageFile =>
            string.IsNullOrWhiteSpace(FormatSize(Identity.SizeBytes)) ? Path : $"{Path}  [{FormatSize(Identity.SizeBytes)}]",
        EndpointKind.ReadOnlyTarget => "Read Only  (no output written)",
        _ => Path
    };

    /// <summary>
    /// Returns an empty string for zero or negative sizes, so callers can leave out the bracketed
    /// size. Otherwise it divides by 1024 until the value drops below 1024; for example,
    /// 1,610,612,736 bytes becomes "1.5 GB".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes <= 0)
            return string.Empty;

        string[] suffixes = { "B", "KB", "MB", "GB", "TB" };
        double value = bytes;
        var suffixIndex = 0;

        // The loop stops at TB, so larger sizes show values of 1024 TB and up rather than moving
        // to a bigger unit.
        while (value >= 1024 && suffixIndex < suffixes.Length - 1)
        {
            value /= 1024;
            suffixIndex++;
        }

        return $"{value:0.0} {suffixes[suffixIndex]}";
    }

    /// <summary>
    /// The serial is trimmed and prefixed with two spaces to match the spacing between the other
    /// fields. A blank or null serial adds nothing.
    /// </summary>
    private static string FormatSerialSuffix(string? serialNumber)
    {
        if (!string.IsNullOrWhiteSpace(serialNumber))
            return $"  SN: {serialNumber.Trim()}";

        return string.Empty;
    }
}
