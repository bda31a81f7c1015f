/*
 * Chooses the transfer kind for a source and target pair and wraps it in a new CopyPlan, together
 * with every other argument passed through unchanged.
 */
namespace RawCopy.Core;

public static class CopyPlanFactory
{
    public static CopyPlan Create(
        CopyEndpoint source,
        CopyEndpoint target,
        long sourceOffsetBytes = 0,
        long targetOffsetBytes = 0,
        ExistingTargetMode existingTargetMode = ExistingTargetMode.CreateNew,
        bool allowUnlockedSourceRead = false,
        IReadOnlyList<string>? operatorNotes = null,
        IReadOnlyList<JobContextChangeRequest>? stagedJobContextChanges = null,
        CopyHashAlgorithm hashAlgorithms = CopyHashAlgorithm.None)
    {
        // A read-only target matches first, whatever the source kind. Otherwise drives and image
        // files map to the four disk/image directions, so a physical drive to an image file gives
        // DiskToImage. Any other pair throws.
        TransferKind kind = (source.Kind, target.Kind) switch
        {
            (_, EndpointKind.ReadOnlyTarget) => TransferKind.ReadOnly,
            (EndpointKind.PhysicalDrive, EndpointKind.ImageFile) => TransferKind.DiskToImage,
            (EndpointKind.PhysicalDrive, EndpointKind.PhysicalDrive) => TransferKind.DiskToDisk,
            (EndpointKind.ImageFile, EndpointKind.PhysicalDrive) => TransferKind.ImageToDisk,
            (EndpointKind.ImageFile, EndpointKind.ImageFile) => TransferKind.ImageToImage,
            _ => throw new ArgumentOutOfRangeException(nameof(source), "Unsupported source/target combination.")
        };

        return new CopyPlan(kind, source, target, sourceOffsetBytes, targetOffsetBytes, existingTargetMode, allowUnlockedSourceRead, operatorNotes, stagedJobContextChanges, hashAlgorithms);
    }
}
