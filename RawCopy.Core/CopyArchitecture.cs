namespace RawCopy.Core;

/// <summary>
/// Operating mode of a copy plan.
/// </summary>
public enum TransferKind
{
    /// <summary>
    /// The numeric values are explicit, so a persisted or serialized mode may depend on them.
    /// Renumbering or reusing a value would change what stored plans mean.
    /// </summary>
    DiskToImage = 0,
    DiskToDisk = 1,
    ImageToDisk = 2,
    ImageToImage = 3,
    ReadOnly = 4,
}

/// <summary>Storage class of one side of a copy plan.</summary>
public enum EndpointKind
{
    /// <summary>
    /// Each copy plan has one endpoint kind per side. Together with TransferKind, these describe
    /// whether each side is a drive or an image.
    /// </summary>
    PhysicalDrive = 0,
    ImageFile = 1,
    ReadOnlyTarget = 2,
}

/// <summary>
/// Pre-creation behavior for an existing target: fail, overwrite, or resume.
/// </summary>
public enum ExistingTargetMode
{
    /// <summary>
    /// Only Resume continues into the target's existing content. The other two modes begin a fresh
    /// write.
    /// </summary>
    CreateNew = 0,
    Overwrite = 1,
    Resume = 2,
}

/// <summary>
/// Purpose of one physical-drive I/O operation for controller scheduling.
/// </summary>
public enum PhysicalDeviceIoOperation
{
    /// <summary>Reading data from the source device or source image.</summary>
    SourceRead = 0,

    /// <summary>Writing copied data to a target physical drive or target image.</summary>
    TargetWrite = 1,

    /// <summary>Flushing buffered physical target I/O.</summary>
    TargetFlush = 2,
}
