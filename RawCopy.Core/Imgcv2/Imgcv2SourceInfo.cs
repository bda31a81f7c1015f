/*
 * Immutable record describing a copy source: Kind and Path must be given, while every device or
 * file detail is optional and defaults to null when left out.
 */
using System.Text.Json.Nodes;

namespace RawCopy.Core.Imgcv2;

public sealed record Imgcv2SourceInfo(
    string Kind,
    string Path,
    string? DisplayName = null,
    string? Model = null,
    string? Firmware = null,
    string? SerialNumber = null,
    long? SizeBytes = null,
    int? SectorSize = null,
    string? BusType = null,
    int? MaximumTransferBytes = null,
    bool? Removable = null,
    string? AssociatedVolumes = null,
    long? StoredFileSizeBytes = null);
