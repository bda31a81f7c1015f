using System.Text;
using System.Text.Json;

namespace RawCopy.Core.Imgcv2;

/// <summary>
/// Reads a resumable imgcv2 image: the fixed header, both metadata containers, the append records
/// up to the committed append offset and the completion footer. A damaged image is still read as
/// far as it goes; ValidateStructureAsync is the call that refuses one.
/// </summary>
public static class Imgcv2MetadataReader
{
    public static async Task<Imgcv2InspectionResult> ReadAsync(string path, CancellationToken cancellationToken = default)
    {
        using FileStream stream = OpenRead(path);
        return await ReadAsync(stream, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Leaves the stream open, so a caller holding it for writing can go on appending.
    /// </summary>
    public static async Task<Imgcv2InspectionResult> ReadAsync(Stream stream, CancellationToken cancellationToken)
    {
        Imgcv2ResumableFixedHeader header = await ReadHeaderAsync(stream, cancellationToken).ConfigureAwait(false);
        Imgcv2RecordScan scan = await ScanAsync(stream, header, cancellationToken).ConfigureAwait(false);
        Imgcv2JobContextEntry? latestJobContext = await TryReadJobContextAsync(stream, header.LatestJobContextRecordOffset, cancellationToken).ConfigureAwait(false);

        // Footer sections are read after the header's, so a value the footer repeats wins.
        List<Imgcv2MetadataSection> sections = scan.HeaderSections.Concat(scan.FooterSections).ToList();
        string? footerLog = scan.FooterSections.LastOrDefault(s => s.SectionType == Imgcv2SectionType.LogText) is { } logSection
            ? Imgcv2Constants.TextEncoding.GetString(logSection.Payload)
            : null;
        Imgcv2CompatibilityInfo compatibility = Imgcv2Compatibility.InferOrDefault(header, ReadSection<Imgcv2CompatibilityInfo>(sections, Imgcv2SectionType.CompatibilityInfo));

        return new Imgcv2InspectionResult(
            header,
            scan.LastCheckpoint!,
            scan.Footer!,
            ToContents(scan.HeaderSections),
            ToContents(scan.FooterSections),
            footerLog ?? scan.LogText.ToString(),
            ReadSection<Imgcv2SourceInfo>(sections, Imgcv2SectionType.SourceInfo)!,
            ReadSection<Imgcv2SourceInfo>(sections, Imgcv2SectionType.IntendedTargetInfo)!,
            ReadSection<Imgcv2SourceInfo>(sections, Imgcv2SectionType.FinalTargetInfo)!,
            ReadSection<Imgcv2WriterInfo>(sections, Imgcv2SectionType.WriterInfo)!,
            ReadSection<Imgcv2SessionSummary>(sections, Imgcv2SectionType.SessionSummary)!,
            ReadSection<Imgcv2Statistics>(sections, Imgcv2SectionType.Statistics)!,
            latestJobContext!,
            ReadSection<Imgcv2HashPolicyMetadata>(sections, Imgcv2SectionType.HashPolicy)!,
            ReadSection<Imgcv2HashSummaryMetadata>(sections, Imgcv2SectionType.HashSummary)!,
            compatibility,
            Imgcv2Compatibility.Evaluate(header, compatibility));
    }

    /// <summary>
    /// Throws InvalidDataException when the image is damaged: a bad magic, a record cut short,
    /// committed offsets past the end of the file, or an unreadable metadata container or footer.
    /// </summary>
    public static async Task ValidateStructureAsync(string path, CancellationToken cancellationToken = default)
    {
        using FileStream stream = OpenRead(path);
        Imgcv2ResumableFixedHeader header = await ReadHeaderAsync(stream, cancellationToken).ConfigureAwait(false);
        Imgcv2RecordScan scan = await ScanAsync(stream, header, cancellationToken).ConfigureAwait(false);
        if (scan.Damage is not null)
        {
            throw new InvalidDataException(scan.Damage);
        }
    }

    /// <summary>
    /// Counts the logical bytes that the readable block records cover without a gap from the start
    /// of the image; the rest of the logical size is reported missing.
    /// </summary>
    public static async Task<Imgcv2DamagedSourceInfo> InspectDamagedSourceAsync(string path, CancellationToken cancellationToken = default)
    {
        using FileStream stream = OpenRead(path);
        Imgcv2ResumableFixedHeader header = await ReadHeaderAsync(stream, cancellationToken).ConfigureAwait(false);
        Imgcv2RecordScan scan = await ScanAsync(stream, header, cancellationToken).ConfigureAwait(false);

        long recoverable = 0;
        long expectedIndex = 0;
        foreach (Imgcv2StoredBlock block in scan.Blocks.OrderBy(b => b.Header.LogicalBlockIndex))
        {
            if (block.Header.LogicalBlockIndex != expectedIndex)
            {
                break;
            }

            recoverable += block.Header.RawLogicalBlockSizeBytes;
            expectedIndex++;
        }

        recoverable = Math.Min(recoverable, header.LogicalImageSizeBytes);
        long missing = header.LogicalImageSizeBytes - recoverable;
        string description = (scan.Damage ?? "No structural damage was found.")
            + $" {recoverable:N0} of {header.LogicalImageSizeBytes:N0} logical bytes can be recovered; {missing:N0} bytes are missing.";
        return new Imgcv2DamagedSourceInfo(header, recoverable, missing, description);
    }

    /// <summary>
    /// Follows the job-context back-chain from the header's latest record and returns the
    /// revisions oldest first.
    /// </summary>
    public static async Task<IReadOnlyList<Imgcv2JobContextEntry>> ReadJobContextHistoryAsync(string path, CancellationToken cancellationToken = default)
    {
        using FileStream stream = OpenRead(path);
        Imgcv2ResumableFixedHeader header = await ReadHeaderAsync(stream, cancellationToken).ConfigureAwait(false);
        List<Imgcv2JobContextEntry> history = new();
        long offset = header.LatestJobContextRecordOffset;
        while (offset > 0)
        {
            Imgcv2JobContextEntry? entry = await TryReadJobContextAsync(stream, offset, cancellationToken).ConfigureAwait(false);
            if (entry is null)
            {
                break;
            }

            history.Add(entry);
            // Each revision points further back in the file; anything else would loop.
            offset = entry.PreviousJobContextRecordOffset < offset ? entry.PreviousJobContextRecordOffset : 0;
        }

        history.Reverse();
        return history;
    }

    internal static FileStream OpenRead(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

    internal static async Task<Imgcv2ResumableFixedHeader> ReadHeaderAsync(Stream stream, CancellationToken cancellationToken)
    {
        stream.Seek(0, SeekOrigin.Begin);
        try
        {
            return await Imgcv2Serializer.ReadResumableFixedHeaderAsync(stream, cancellationToken).ConfigureAwait(false);
        }
        catch (EndOfStreamException)
        {
            throw new InvalidDataException("The file is too short to hold an imgcv2 header.");
        }
    }

    /// <summary>
    /// Walks the append records from the first append offset to the committed append offset, and
    /// reads both metadata containers and the completion footer. The first fault found is kept in
    /// Damage, and the walk stops there.
    /// </summary>
    internal static async Task<Imgcv2RecordScan> ScanAsync(Stream stream, Imgcv2ResumableFixedHeader header, CancellationToken cancellationToken)
    {
        Imgcv2RecordScan scan = new();
        long length = stream.Length;
        long stop = header.LatestCommittedFileAppendOffset;
        if (stop > length)
        {
            scan.Damage = $"The committed append offset {stop:N0} lies past the end of the file ({length:N0} bytes).";
            stop = length;
        }

        try
        {
            scan.HeaderSections = (await Imgcv2Serializer.ReadMetadataContainerAsync(stream, header.HeaderMetadataOffset, cancellationToken).ConfigureAwait(false)).Sections;
        }
        catch (Exception ex) when (IsDamage(ex))
        {
            scan.Damage ??= "The header metadata container is unreadable: " + ex.Message;
        }

        long offset = header.FirstAppendRecordOffset;
        try
        {
            while (offset < stop)
            {
                stream.Seek(offset, SeekOrigin.Begin);
                Imgcv2CommonRecordHeader record = await Imgcv2Serializer.ReadCommonRecordHeaderAsync(stream, cancellationToken).ConfigureAwait(false);
                long payloadLength = record.TotalRecordSize - record.HeaderSize;
                if (payloadLength < 0 || offset + record.TotalRecordSize > stop)
                {
                    throw new InvalidDataException("the record is cut short.");
                }

                stream.Seek(offset + record.HeaderSize, SeekOrigin.Begin);
                switch (record.RecordType)
                {
                    case Imgcv2RecordType.Block:
                        Imgcv2ResumableBlockRecordHeader block = await Imgcv2Serializer.ReadResumableBlockRecordPayloadHeaderAsync(stream, cancellationToken).ConfigureAwait(false);
                        if (payloadLength != Imgcv2Constants.ResumableBlockRecordPayloadHeaderSize + block.StoredPayloadSizeBytes)
                        {
                            throw new InvalidDataException("the block payload size does not match the record size.");
                        }

                        scan.Blocks.Add(new Imgcv2StoredBlock(block, offset + record.HeaderSize + Imgcv2Constants.ResumableBlockRecordPayloadHeaderSize));
                        break;
                    case Imgcv2RecordType.Checkpoint:
                        scan.LastCheckpoint = await Imgcv2Serializer.ReadCheckpointRecordAsync(stream, cancellationToken).ConfigureAwait(false);
                        break;
                    case Imgcv2RecordType.LogChunk:
                        scan.LogText.Append((await Imgcv2Serializer.ReadLogChunkRecordAsync(stream, payloadLength, cancellationToken).ConfigureAwait(false)).Text);
                        break;
                }

                scan.NextSequenceNumber = Math.Max(scan.NextSequenceNumber, record.RecordSequenceNumber + 1);
                offset += record.TotalRecordSize;
            }
        }
        catch (Exception ex) when (IsDamage(ex))
        {
            scan.Damage ??= $"The append record at offset {offset:N0} is damaged: {ex.Message}";
        }

        if (header.CompletionFooterTrailerOffset > 0)
        {
            try
            {
                scan.Footer = await Imgcv2Serializer.ReadCompletionFooterTrailerAsync(stream, header.CompletionFooterTrailerOffset, cancellationToken).ConfigureAwait(false);
                scan.FooterSections = (await Imgcv2Serializer.ReadMetadataContainerAsync(stream, scan.Footer.FooterMetadataOffset, cancellationToken).ConfigureAwait(false)).Sections;
            }
            catch (Exception ex) when (IsDamage(ex))
            {
                scan.Damage ??= "The completion footer is unreadable: " + ex.Message;
            }
        }
        else if (header.CurrentState == Imgcv2ContainerState.Completed)
        {
            scan.Damage ??= "The image is marked completed but has no completion footer.";
        }

        return scan;
    }

    private static bool IsDamage(Exception ex) =>
        ex is InvalidDataException or IOException or OverflowException or ArgumentException;

    internal static async Task<Imgcv2JobContextEntry?> TryReadJobContextAsync(Stream stream, long offset, CancellationToken cancellationToken)
    {
        if (offset <= 0 || offset >= stream.Length)
        {
            return null;
        }

        try
        {
            stream.Seek(offset, SeekOrigin.Begin);
            Imgcv2CommonRecordHeader record = await Imgcv2Serializer.ReadCommonRecordHeaderAsync(stream, cancellationToken).ConfigureAwait(false);
            if (record.RecordType != Imgcv2RecordType.JobContext)
            {
                return null;
            }

            stream.Seek(offset + record.HeaderSize, SeekOrigin.Begin);
            Imgcv2JobContextRecord value = await Imgcv2Serializer.ReadJobContextRecordAsync(stream, record.TotalRecordSize - record.HeaderSize, cancellationToken).ConfigureAwait(false);
            return new Imgcv2JobContextEntry(
                offset,
                value.RevisionNumber,
                DateTimeOffset.FromUnixTimeMilliseconds(value.TimestampUnixMilliseconds),
                value.ChangeFlags,
                value.ContainerState,
                value.SourceOffsetBytes,
                value.TargetLogicalOffsetBytes,
                value.CurrentTag,
                value.PreviousTag,
                value.CurrentNotes,
                value.PreviousJobContextRecordOffset);
        }
        catch (Exception ex) when (IsDamage(ex))
        {
            return null;
        }
    }

    private static T? ReadSection<T>(IReadOnlyList<Imgcv2MetadataSection> sections, Imgcv2SectionType sectionType)
        where T : class
    {
        Imgcv2MetadataSection? section = sections.LastOrDefault(s => s.SectionType == sectionType);
        if (section is null)
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(Imgcv2Constants.TextEncoding.GetString(section.Payload));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static IReadOnlyList<Imgcv2SectionContent> ToContents(IReadOnlyList<Imgcv2MetadataSection> sections) =>
        sections.Select(s => new Imgcv2SectionContent(s.SectionType, s.SectionVersion, Imgcv2Constants.TextEncoding.GetString(s.Payload))).ToList();
}

/// <summary>
/// What one walk over an image found: its block records, the last checkpoint, the log chunks and
/// the next free sequence number, both metadata containers and the footer, and the first damage.
/// </summary>
internal sealed class Imgcv2RecordScan
{
    public List<Imgcv2StoredBlock> Blocks { get; } = new();
    public StringBuilder LogText { get; } = new();
    public Imgcv2CheckpointRecord? LastCheckpoint { get; set; }
    public long NextSequenceNumber { get; set; }
    public IReadOnlyList<Imgcv2MetadataSection> HeaderSections { get; set; } = Array.Empty<Imgcv2MetadataSection>();
    public IReadOnlyList<Imgcv2MetadataSection> FooterSections { get; set; } = Array.Empty<Imgcv2MetadataSection>();
    public Imgcv2CompletionFooterTrailer? Footer { get; set; }
    public string? Damage { get; set; }
}

/// <summary>
/// A block record's payload header and the file offset where its stored payload starts.
/// </summary>
internal sealed record Imgcv2StoredBlock(Imgcv2ResumableBlockRecordHeader Header, long PayloadOffset);
