using System.Globalization;
using System.Text;

namespace RawCopy.Core.Imgcv2;

/// <summary>
/// Plain-text reports of an inspected imgcv2 image: the summary that --inspect prints and the
/// metadata dialog shows, the latest Job Tag / Notes, and every job change. Lines whose value the
/// image does not hold are left out.
/// </summary>
public static class Imgcv2TextReportBuilder
{
    public static string BuildSummaryText(string path, Imgcv2InspectionResult inspection)
    {
        Imgcv2ResumableFixedHeader header = inspection.Header;
        StringBuilder text = new();
        text.AppendLine("imgcv2 image: " + path);
        // The size line needs the path to exist on disk. Otherwise it is skipped rather than
        // failing.
        if (File.Exists(path))
        {
            Line(text, "File size", Bytes(new FileInfo(path).Length));
        }

        Title(text, "Format");
        Line(text, "Version", $"{inspection.Capabilities.DisplayVersion} (profile {inspection.Capabilities.ProfileName})");
        Line(text, "State", header.CurrentState.ToString());
        Line(text, "Logical size", $"{Bytes(header.LogicalImageSizeBytes)} in {header.LogicalBlockCount:N0} block(s) of {Bytes(header.BlockSizeBytes)}");
        Line(text, "Compression", $"{header.CompressionAlgorithm}; zero precheck {header.ZeroPrecheckBytes} bytes, sample {header.SampleSizeBytes} bytes, sample threshold {header.SampleCompressedThresholdBytes} bytes, fallback below {header.CompressionFallbackThresholdPercent}% saving");
        Line(text, "Flags", header.Flags.ToString());
        Line(text, "Session", header.SessionId.ToString());
        Line(text, "Acquisition", header.AcquisitionId.ToString());
        Line(text, "Source start offset", Bytes(header.SourceStartOffsetBytes));

        Title(text, "Progress");
        // Committed bytes are counted from the target start offset. For example, 5,242,880 minus
        // 1,048,576 prints 4,194,304 bytes.
        Line(text, "Committed", $"{Bytes(header.LatestCommittedTargetLogicalOffsetBytes - header.TargetStartOffsetBytes)} ({header.LatestCommittedLogicalBlockIndex:N0} block(s)), source offset {header.LatestCommittedSourceOffsetBytes:N0}");
        if (inspection.LatestCheckpoint is { } checkpoint)
        {
            Line(text, "Latest checkpoint", $"{Time(checkpoint.TimestampUnixMilliseconds)}, state {checkpoint.ContainerState}, active {Duration(checkpoint.ActiveCopyElapsedMilliseconds)}, paused {Duration(checkpoint.PausedElapsedMilliseconds)}");
        }

        if (inspection.SessionSummary is { } session)
        {
            Title(text, "Session summary");
            Line(text, "Started", session.StartedUtc is { } started ? Time(started) : null);
            Line(text, "Stopped", session.StoppedUtc is { } stopped ? Time(stopped) : null);
            Line(text, "Final status", session.FinalStatus);
            Line(text, "Elapsed", $"wall clock {Duration(session.WallClockElapsedMs)}, active {Duration(session.ActiveCopyElapsedMs)}, paused {Duration(session.PausedElapsedMs)}");
            // For example, 52,428,800 bytes per second prints as 50.0 MiB/s.
            Line(text, "Average speed", session.AverageBytesPerSecond is { } average ? $"{average / (1024 * 1024):N1} MiB/s" : null);
        }

        if (inspection.Footer is { } footer)
        {
            Title(text, "Blocks");
            Line(text, "Stored", $"{footer.TotalCommittedBlockCount:N0} (zero {footer.ZeroBlockCount:N0}, 0xFF fill {footer.FillFFBlockCount:N0}, LZ4 {footer.Lz4BlockCount:N0}, raw {footer.RawBlockCount:N0})");
            if (inspection.Statistics is { } statistics)
            {
                // Missing payload totals print as 0 bytes. The ratio suffix appears only when a
                // ratio was recorded.
                Line(text, "Payload", $"{Bytes(statistics.StoredPayloadBytes ?? 0)} stored for {Bytes(statistics.RawPayloadBytes ?? 0)} logical"
                    + (statistics.CompressionRatio is { } ratio ? $" (ratio {ratio:N2}:1)" : string.Empty));
            }
        }

        Endpoint(text, "Source", inspection.SourceInfo);
        Endpoint(text, "Intended target", inspection.IntendedTargetInfo);
        Endpoint(text, "Final target", inspection.FinalTargetInfo);

        if (inspection.WriterInfo is { } writer)
        {
            Title(text, "Writer");
            // Trim removes the stray space when the name or the version is missing. If both are
            // missing, the string is empty and the line is dropped.
            Line(text, "Application", $"{writer.ApplicationName} {writer.ApplicationVersion}".Trim());
            Line(text, "Format", $"{writer.FormatName} {writer.FormatVersion}".Trim());
        }

        if (inspection.HashPolicy is { } policy)
        {
            Title(text, "Hashes");
            // Only Enabled == true lists the algorithms; false and null both print "None".
            Line(text, "Selected", policy.Enabled == true ? policy.Algorithms : "None");
            if (inspection.HashSummary is { } hashes)
            {
                Line(text, "Bytes hashed", hashes.BytesHashed is { } hashed ? Bytes(hashed) : null);
                Line(text, "MD5", hashes.Md5);
                Line(text, "SHA-1", hashes.Sha1);
                Line(text, "SHA-256", hashes.Sha256);
                Line(text, "SHA-512", hashes.Sha512);
            }
        }

        Title(text, "Job");
        if (inspection.LatestJobContext is { } job)
        {
            Line(text, "Job Tag", job.CurrentTag);
            Line(text, "Revision", $"{job.RevisionNumber} ({Time(job.TimestampUtc)})");
        }
        else
        {
            text.AppendLine("  No Job Tag / Notes recorded.");
        }

        Imgcv2FormatCapabilities capabilities = inspection.Capabilities;
        Title(text, "Capabilities");
        Line(text, "Use as source", YesNo(capabilities.CanReadAsSource));
        Line(text, "Resumable format", YesNo(capabilities.CanResume));
        Line(text, "Edit Job Tag / Notes", YesNo(capabilities.CanEditJobContext));
        Line(text, "Annotate completed image", YesNo(capabilities.CanAnnotateCompletedImage));
        return text.ToString();
    }

    public static string BuildLatestJobText(Imgcv2InspectionResult inspection)
    {
        if (inspection.LatestJobContext is not { } job)
        {
            // This ends with a newline, like the StringBuilder output, so callers can append it
            // the same way.
            return "No Job Tag / Notes recorded in this image." + Environment.NewLine;
        }

        StringBuilder text = new();
        AppendEntry(text, job);
        return text.ToString();
    }

    public static string BuildAllJobChangesText(string path, IReadOnlyList<Imgcv2JobContextEntry> history)
    {
        StringBuilder text = new();
        text.AppendLine("Job Tag / Notes history: " + path);
        // Entries are printed in the order given, so the caller must pass them oldest first to
        // match this heading.
        text.AppendLine($"{history.Count} revision(s), oldest first.");
        foreach (Imgcv2JobContextEntry entry in history)
        {
            // The blank line separates each revision from the heading or from the previous entry.
            text.AppendLine();
            AppendEntry(text, entry);
        }

        return text.ToString();
    }

    private static void AppendEntry(StringBuilder text, Imgcv2JobContextEntry entry)
    {
        text.AppendLine($"Revision {entry.RevisionNumber}  {Time(entry.TimestampUtc)}");
        Line(text, "Changes", entry.ChangeFlags.ToString());
        Line(text, "Image state", $"{entry.ContainerState} at logical offset {entry.TargetLogicalOffsetBytes:N0}");
        // Null and empty tags count as equal, and the comparison is ordinal and case-sensitive.
        // The previous tag is shown only when it differs.
        Line(text, "Job Tag", string.Equals(entry.CurrentTag ?? string.Empty, entry.PreviousTag ?? string.Empty, StringComparison.Ordinal)
            ? entry.CurrentTag ?? string.Empty
            : $"{entry.CurrentTag} (was '{entry.PreviousTag}')");
        text.AppendLine("  Notes:");
        // CRLF is folded to LF so split lines carry no trailing carriage return. Null notes still
        // print one empty indented line under "Notes:".
        foreach (string line in (entry.CurrentNotes ?? string.Empty).Replace("\r\n", "\n").Split('\n'))
        {
            text.AppendLine("    " + line);
        }
    }

    /// <summary>
    /// A null endpoint omits its whole section, title included.
    /// </summary>
    private static void Endpoint(StringBuilder text, string title, Imgcv2SourceInfo? info)
    {
        if (info is null)
        {
            return;
        }

        Title(text, title);
        Line(text, "Kind", info.Kind);
        Line(text, "Path", info.Path);
        Line(text, "Model", info.Model);
        Line(text, "Serial number", info.SerialNumber);
        Line(text, "Firmware", info.Firmware);
        Line(text, "Bus", info.BusType);
        Line(text, "Size", info.SizeBytes is { } size ? Bytes(size) : null);
        // The invariant culture keeps the sector size free of group separators.
        Line(text, "Sector size", info.SectorSize?.ToString(CultureInfo.InvariantCulture));
        Line(text, "Volumes", info.AssociatedVolumes);
    }

    private static void Title(StringBuilder text, string title)
    {
        text.AppendLine();
        text.AppendLine(title);
    }

    /// <summary>
    /// Every optional line goes through here; null, empty or whitespace-only values drop the whole
    /// line. Interpolated values such as Elapsed or Revision are never empty, so those lines always
    /// appear.
    /// </summary>
    private static void Line(StringBuilder text, string label, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            text.AppendLine($"  {label}: {value}");
        }
    }

    private static string Bytes(long bytes) => $"{bytes:N0} bytes";

    private static string YesNo(bool value) => value ? "yes" : "no";

    private static string Time(long unixMilliseconds) => Time(DateTimeOffset.FromUnixTimeMilliseconds(unixMilliseconds));

    /// <summary>
    /// The timestamp is shown in local time with its offset, using the invariant culture for the
    /// pattern.
    /// </summary>
    private static string Time(DateTimeOffset value) => value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);

    private static string Duration(long? milliseconds)
    {
        TimeSpan span = TimeSpan.FromMilliseconds(milliseconds ?? 0);
        // Hours come from TotalHours, so they do not wrap at a day. For example, 90,061,000 ms
        // prints as 25:01:01. A null duration prints as 00:00:00.
        return $"{(long)span.TotalHours:00}:{span.Minutes:00}:{span.Seconds:00}";
    }
}
