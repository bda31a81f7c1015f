namespace RawCopy.Core.Imgcv2;

/// <summary>
/// A resume appends the rest of a source to the blocks already in the image, so the source must
/// be the one the image recorded: the same kind, size, model and serial number, and for an image
/// file the same path.
/// </summary>
public static class Imgcv2ResumeValidator
{
    public static bool TryValidateSource(CopyEndpoint source, Imgcv2InspectionResult inspection, out string? reason)
    {
        Imgcv2SourceInfo? recorded = inspection.SourceInfo;
        if (recorded is null)
        {
            reason = "The existing .imgcv2 image records no source identity, so the selected source cannot be confirmed for resume.";
            return false;
        }

        string? mismatch =
            !string.Equals(recorded.Kind, source.Kind.ToString(), StringComparison.Ordinal) ? $"kind {recorded.Kind} (selected: {source.Kind})"
            : recorded.SizeBytes != source.Identity.SizeBytes ? $"size {recorded.SizeBytes:N0} bytes (selected: {source.Identity.SizeBytes:N0} bytes)"
            : !SameText(recorded.Model, source.Identity.Model) ? $"model '{recorded.Model}' (selected: '{source.Identity.Model}')"
            : !SameText(recorded.SerialNumber, source.Identity.SerialNumber) ? $"serial number '{recorded.SerialNumber}' (selected: '{source.Identity.SerialNumber}')"
            : source.Kind == EndpointKind.ImageFile && !string.Equals(Path.GetFullPath(recorded.Path), Path.GetFullPath(source.Path), StringComparison.OrdinalIgnoreCase)
                ? $"path '{recorded.Path}' (selected: '{source.Path}')"
            : null;

        reason = mismatch is null
            ? null
            : "The selected source does not match the source recorded in the existing .imgcv2 image: " + mismatch + ".";
        return mismatch is null;
    }

    private static bool SameText(string? recorded, string? selected) =>
        string.Equals((recorded ?? string.Empty).Trim(), (selected ?? string.Empty).Trim(), StringComparison.Ordinal);
}
