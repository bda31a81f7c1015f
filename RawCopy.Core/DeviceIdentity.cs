/*
 * Immutable drive or image details that CopyEndpoint reads to build its labels.
 */
namespace RawCopy.Core;

public sealed record DeviceIdentity(
    string Model,
    string Firmware,
    string SerialNumber,
    long SizeBytes,
    int SectorSize,
    string BusType,
    int MaximumTransferBytes,
    bool Removable);
