/*
 * Immutable record of writer settings in which every member is optional and defaults to null, so
 * callers can construct it empty and name only the settings they know.
 */
using System.Text.Json.Nodes;

namespace RawCopy.Core.Imgcv2;

public sealed record Imgcv2WriterInfo(
    string? ApplicationName = null,
    string? ApplicationVersion = null,
    string? FormatName = null,
    string? FormatVersion = null,
    string? CompressionAlgorithm = null,
    int? BlockSizeBytes = null,
    int? ZeroPrecheckBytes = null,
    int? SampleSizeBytes = null,
    int? SampleCompressedThresholdBytes = null,
    int? CompressionFallbackThresholdPercent = null);
