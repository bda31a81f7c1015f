/*
 * Immutable value record holding optional compatibility data: major and minor format version,
 * profile name, and two feature strings.
 */
using System.Text.Json.Nodes;

namespace RawCopy.Core.Imgcv2;

public sealed record Imgcv2CompatibilityMetadata(
    ushort? FormatMajorVersion,
    ushort? FormatMinorVersion,
    string? ProfileName,
    string? RequiredDecodeFeatures,
    string? OptionalWorkflowFeatures);
