/*
 * Edits the Job Tag and Notes of an imgcv2 image by appending records after the data already
 * committed; on a completed image it also replaces the footer. ApplyChangeAsync holds the file
 * exclusively, reads its metadata, and picks a path by container state. Resumable images (Writing,
 * StoppedResumable, Paused) get a job-context record, an optional log chunk and a fresh
 * checkpoint. Completed images get annotation session events around a job-context record, then a
 * rebuilt metadata container and a new footer trailer. Both paths find the next sequence number by
 * scanning existing records, and patch the fixed header at offset 0 only after the appended bytes
 * are flushed.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RawCopy.Core.Imgcv2;

public static class Imgcv2JobContextEditor
{
    /// <summary>
    /// Compact JSON settings shared by every metadata section this class serializes, including the
    /// carried-over sections and the two job-context sections.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false
    };

    /// <summary>
    /// Separates the notes written before completion from later timestamped amendments;
    /// BuildCompletedAnnotationNotes looks for it so it is inserted only once.
    /// </summary>
    private const string PostCompletionDividerText =
        "---- Imaging was completed above. Notes below were added later. ----";

    /// <summary>
    /// Opens the file with FileShare.None, so no other handle can read or write while the change is
    /// made, and disposes it after either path returns or throws. When the request changes nothing,
    /// the stored latest entry is returned and nothing is written.
    /// </summary>
    public static async Task<Imgcv2JobContextEntry> ApplyChangeAsync(
        string path,
        JobContextChangeRequest request,
        CancellationToken cancellationToken = default)
    {
        using FileStream stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.ReadWrite,
            FileShare.None);

        // The inspection is read from the same locked stream, so every offset it reports refers to
        // the bytes about to be edited.
        Imgcv2InspectionResult inspection = await Imgcv2MetadataReader.ReadAsync(stream, cancellationToken).ConfigureAwait(false);
        return await ApplyChangeAsync(stream, inspection, request, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The state test runs first and picks the path. A completed image needs only
    /// CanAnnotateCompletedImage and runs inside footer restoration. Any other image needs
    /// CanEditJobContext and one of three resumable states; otherwise an InvalidOperationException
    /// is thrown.
    /// </summary>
    private static async Task<Imgcv2JobContextEntry> ApplyChangeAsync(
        Stream stream,
        Imgcv2InspectionResult inspection,
        JobContextChangeRequest request,
        CancellationToken cancellationToken)
    {
        Imgcv2ResumableFixedHeader header = inspection.Header;
        Imgcv2JobContextEntry? latest = inspection.LatestJobContext;

        if (header.CurrentState == Imgcv2ContainerState.Completed)
        {
            if (!inspection.Capabilities.CanAnnotateCompletedImage)
            {
                throw new InvalidOperationException(BuildUnsupportedEditMessage(inspection.Capabilities));
            }

            // The annotation cuts the old footer off before it writes the new one. The cut bytes are
            // kept and written back if it fails part way, so the completed image stays readable.
            long footerStart = inspection.Footer?.FooterMetadataOffset ?? stream.Length;
            using MemoryStream oldFooter = new MemoryStream();
            stream.Seek(footerStart, SeekOrigin.Begin);
            // Copies everything from footerStart to the end of the file, which is footer metadata
            // plus trailer. When no footer was parsed, footerStart is the file length and nothing
            // is saved.
            await stream.CopyToAsync(oldFooter, 81920, cancellationToken).ConfigureAwait(false);
            try
            {
                return await AppendCompletedAnnotationAsync(
                    stream,
                    inspection,
                    latest,
                    request,
                    cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // Runs on any exception, cancellation included: bytes written past footerStart are
                // cut away, the saved footer is written back at the same offset, and the exception
                // is rethrown.
                stream.SetLength(footerStart);
                stream.Seek(footerStart, SeekOrigin.Begin);
                oldFooter.WriteTo(stream);
                stream.Flush();
                throw;
            }
        }

        if (!inspection.Capabilities.CanEditJobContext)
        {
            throw new InvalidOperationException(BuildUnsupportedEditMessage(inspection.Capabilities));
        }

        // Only these three states accept a resumable edit; Completed was handled above, and any
        // other state fails here.
        if (header.CurrentState is not (
            Imgcv2ContainerState.Writing or
            Imgcv2ContainerState.StoppedResumable or
            Imgcv2ContainerState.Paused))
        {
            throw new InvalidOperationException($"imgcv2 job edits are not supported while the image is in state '{header.CurrentState}'.");
        }

        return await AppendResumableChangeAsync(
            stream,
            inspection,
            latest,
            request,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Resumable path. A null Tag or Notes in the request means empty text, so a null Tag clears a
    /// stored tag. Records are written at the committed append offset, then a checkpoint, then the
    /// header is patched to point at them.
    /// </summary>
    private static async Task<Imgcv2JobContextEntry> AppendResumableChangeAsync(
        Stream stream,
        Imgcv2InspectionResult inspection,
        Imgcv2JobContextEntry? latest,
        JobContextChangeRequest request,
        CancellationToken cancellationToken)
    {
        string nextTag = request.Tag ?? string.Empty;
        string nextNotes = request.Notes ?? string.Empty;
        string previousTag = latest?.CurrentTag ?? string.Empty;
        string previousNotes = latest?.CurrentNotes ?? string.Empty;

        // When neither text differs, the stored entry is returned with no bytes written and no
        // revision added.
        if (string.Equals(previousTag, nextTag, StringComparison.Ordinal)
            && string.Equals(previousNotes, nextNotes, StringComparison.Ordinal))
        {
            return latest!;
        }

        Imgcv2ResumableFixedHeader header = inspection.Header;
        // The scan stops at the committed append offset, so bytes past it are not counted toward
        // the sequence.
        long nextSequence = await ComputeNextSequenceNumberAsync(
            stream,
            header.FirstAppendRecordOffset,
            header.LatestCommittedFileAppendOffset,
            cancellationToken).ConfigureAwait(false);

        // New records start at the committed append offset, so any bytes already past it are
        // written over and not read.
        stream.Seek(header.LatestCommittedFileAppendOffset, SeekOrigin.Begin);

        long jobContextOffset = stream.Position;
        // Flags describe the change. Example: a first edit that sets only a tag yields
        // InitialState | TagChanged.
        Imgcv2JobContextChangeFlags flags = Imgcv2JobContextChangeFlags.None;
        if (latest is null)
        {
            flags |= Imgcv2JobContextChangeFlags.InitialState;
        }

        if (!string.Equals(previousTag, nextTag, StringComparison.Ordinal))
        {
            flags |= Imgcv2JobContextChangeFlags.TagChanged;
        }

        if (!string.Equals(previousNotes, nextNotes, StringComparison.Ordinal))
        {
            flags |= Imgcv2JobContextChangeFlags.NotesChanged;
        }

        if (request.ImportedFromPreStart)
        {
            flags |= Imgcv2JobContextChangeFlags.ImportedFromPreStart;
        }

        if (request.StateAtCommit == Imgcv2ContainerState.Paused)
        {
            flags |= Imgcv2JobContextChangeFlags.PausedState;
        }

        // Each record points back to the previous one by its offset, or 0 when there is none. The
        // revision is previous + 1, so the first is 1. A StateAtCommit of Unknown takes the
        // header's current state instead.
        Imgcv2JobContextRecord jobContext = new Imgcv2JobContextRecord(
            header.SessionId,
            request.TimestampUtc.ToUnixTimeMilliseconds(),
            latest?.RecordOffset ?? 0,
            (latest?.RevisionNumber ?? 0) + 1,
            flags,
            request.StateAtCommit == Imgcv2ContainerState.Unknown ? header.CurrentState : request.StateAtCommit,
            header.LatestCommittedSourceOffsetBytes,
            header.LatestCommittedTargetLogicalOffsetBytes,
            nextTag,
            previousTag,
            nextNotes);

        // Post-increment: this record takes the current number, and the next record gets the one
        // after it.
        await WriteJobContextAsync(stream, jobContext, nextSequence++, cancellationToken).ConfigureAwait(false);

        string logText = BuildJobContextLogText(
            request.TimestampUtc,
            previousTag,
            nextTag,
            previousNotes,
            nextNotes);
        // Only non-empty log text becomes a chunk, so the checkpoint directly follows the
        // job-context record when no log line was built.
        if (!string.IsNullOrWhiteSpace(logText))
        {
            await WriteLogChunkAsync(stream, logText, nextSequence++, cancellationToken).ConfigureAwait(false);
        }

        // The checkpoint begins right after the job-context record and any log chunk.
        long checkpointOffset = stream.Position;
        Imgcv2CheckpointRecord latestCheckpoint = inspection.LatestCheckpoint
            ?? throw new InvalidOperationException("Resumable imgcv2 image does not contain a checkpoint.");

        // Copies the latest checkpoint and changes only the timestamp, the state and the next
        // append offset. That offset points just past the checkpoint itself: a checkpoint at
        // offset X ends at X + CommonRecordHeaderSize + CheckpointRecordPayloadSize.
        Imgcv2CheckpointRecord checkpointRecord = latestCheckpoint with
        {
            TimestampUnixMilliseconds = request.TimestampUtc.ToUnixTimeMilliseconds(),
            NextAppendFileOffsetBytes = checkpointOffset + Imgcv2Constants.CommonRecordHeaderSize + Imgcv2Constants.CheckpointRecordPayloadSize,
            ContainerState = header.CurrentState
        };

        await WriteCheckpointAsync(stream, checkpointRecord, nextSequence++, cancellationToken).ConfigureAwait(false);
        // The records are flushed before the header is patched, so the header is written only
        // after the records it will point to.
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);

        // The header now names the new checkpoint, the new job-context record and revision, and
        // the append offset just past the checkpoint.
        Imgcv2ResumableFixedHeader updatedHeader = header with
        {
            LatestCheckpointRecordOffset = checkpointOffset,
            LatestCommittedFileAppendOffset = checkpointRecord.NextAppendFileOffsetBytes,
            LatestJobContextRecordOffset = jobContextOffset,
            LatestJobContextRevision = jobContext.RevisionNumber
        };

        await PatchHeaderAsync(stream, updatedHeader, cancellationToken).ConfigureAwait(false);

        // The returned entry mirrors the record just written, with the request's timestamp as a
        // DateTimeOffset.
        return new Imgcv2JobContextEntry(
            jobContextOffset,
            jobContext.RevisionNumber,
            request.TimestampUtc,
            jobContext.ChangeFlags,
            jobContext.ContainerState,
            jobContext.SourceOffsetBytes,
            jobContext.TargetLogicalOffsetBytes,
            jobContext.CurrentTag,
            jobContext.PreviousTag,
            jobContext.CurrentNotes,
            jobContext.PreviousJobContextRecordOffset);
    }

    /// <summary>
    /// Completed-image path. A null Tag or Notes keeps the current value. Notes may only grow,
    /// through BuildCompletedAnnotationNotes. Records replace the old footer starting at its
    /// metadata offset, and a new metadata container and trailer follow them.
    /// </summary>
    private static async Task<Imgcv2JobContextEntry> AppendCompletedAnnotationAsync(
        Stream stream,
        Imgcv2InspectionResult inspection,
        Imgcv2JobContextEntry? latest,
        JobContextChangeRequest request,
        CancellationToken cancellationToken)
    {
        string currentTag = latest?.CurrentTag ?? string.Empty;
        string currentNotes = latest?.CurrentNotes ?? string.Empty;
        string nextTag = request.Tag ?? currentTag;
        // Passing currentNotes when the request has none makes the builder find nothing appended,
        // so only a tag change can alter the notes.
        string nextNotes = BuildCompletedAnnotationNotes(
            request.TimestampUtc.ToLocalTime(),
            currentNotes,
            request.Notes ?? currentNotes,
            currentTag,
            nextTag);

        // No tag change and nothing appended returns the stored entry, because the builder then
        // returns currentNotes unchanged.
        if (string.Equals(currentTag, nextTag, StringComparison.Ordinal)
            && string.Equals(currentNotes, nextNotes, StringComparison.Ordinal))
        {
            return latest!;
        }

        Imgcv2ResumableFixedHeader header = inspection.Header;
        Imgcv2CompletionFooterTrailer existingFooter = inspection.Footer
            ?? throw new InvalidOperationException("Completed imgcv2 image is missing a completion footer.");

        long baseAppendOffset = existingFooter.FooterMetadataOffset;
        // The scan stops where the old footer metadata begins, so footer bytes are never parsed as
        // records.
        long nextSequence = await ComputeNextSequenceNumberAsync(
            stream,
            header.FirstAppendRecordOffset,
            baseAppendOffset,
            cancellationToken).ConfigureAwait(false);

        // Truncating first means that if the new footer is shorter, no tail of the old footer is
        // left behind. ApplyChangeAsync writes the old footer back if anything below fails.
        stream.SetLength(baseAppendOffset);
        stream.Seek(baseAppendOffset, SeekOrigin.Begin);

        // A start event and a completed event bracket the annotation. Both carry the old footer's
        // elapsed times, or 0 when no footer was parsed.
        await WriteSessionEventAsync(
            stream,
            new Imgcv2SessionEventRecord(
                header.SessionId,
                request.TimestampUtc.ToUnixTimeMilliseconds(),
                Imgcv2SessionEventType.AnnotationSessionStarted,
                Imgcv2ContainerState.Completed,
                header.LatestCommittedSourceOffsetBytes,
                header.LatestCommittedTargetLogicalOffsetBytes,
                inspection.Footer?.ActiveCopyElapsedMilliseconds ?? 0,
                inspection.Footer?.PausedElapsedMilliseconds ?? 0),
            nextSequence++,
            cancellationToken).ConfigureAwait(false);

        long jobContextOffset = stream.Position;
        // NotesChanged is always set, because even a tag-only change adds a timestamped tag line
        // to the notes.
        Imgcv2JobContextChangeFlags flags =
            Imgcv2JobContextChangeFlags.NotesChanged | Imgcv2JobContextChangeFlags.PostCompletionAnnotation;
        if (!string.Equals(currentTag, nextTag, StringComparison.Ordinal))
        {
            flags |= Imgcv2JobContextChangeFlags.TagChanged;
        }

        Imgcv2JobContextRecord jobContext = new Imgcv2JobContextRecord(
            header.SessionId,
            request.TimestampUtc.ToUnixTimeMilliseconds(),
            latest?.RecordOffset ?? 0,
            (latest?.RevisionNumber ?? 0) + 1,
            flags,
            Imgcv2ContainerState.Completed,
            header.LatestCommittedSourceOffsetBytes,
            header.LatestCommittedTargetLogicalOffsetBytes,
            nextTag,
            currentTag,
            nextNotes);

        await WriteJobContextAsync(stream, jobContext, nextSequence++, cancellationToken).ConfigureAwait(false);

        string logText = BuildJobContextLogText(
            request.TimestampUtc,
            currentTag,
            nextTag,
            currentNotes,
            nextNotes);
        if (!string.IsNullOrWhiteSpace(logText))
        {
            await WriteLogChunkAsync(stream, logText, nextSequence++, cancellationToken).ConfigureAwait(false);
        }

        await WriteSessionEventAsync(
            stream,
            new Imgcv2SessionEventRecord(
                header.SessionId,
                request.TimestampUtc.ToUnixTimeMilliseconds(),
                Imgcv2SessionEventType.AnnotationSessionCompleted,
                Imgcv2ContainerState.Completed,
                header.LatestCommittedSourceOffsetBytes,
                header.LatestCommittedTargetLogicalOffsetBytes,
                inspection.Footer?.ActiveCopyElapsedMilliseconds ?? 0,
                inspection.Footer?.PausedElapsedMilliseconds ?? 0),
            nextSequence++,
            cancellationToken).ConfigureAwait(false);

        // The new log lines are appended after the stored log; they end with a newline, so a later
        // annotation's lines start on a fresh line.
        string fullLogText = string.IsNullOrWhiteSpace(inspection.LogText)
            ? logText
            : inspection.LogText + logText;

        // The metadata container starts right after the completed-session event; the trailer
        // records this offset.
        long footerMetadataOffset = stream.Position;
        Imgcv2MetadataContainer footerMetadata = BuildAnnotationFooterMetadata(
            inspection,
            jobContext,
            fullLogText,
            jobContextOffset);
        long completionMetadataSize = await Imgcv2Serializer.WriteMetadataContainerAsync(
            stream,
            footerMetadata,
            cancellationToken).ConfigureAwait(false);

        // Keeps whatever flags the old footer had and adds the four that this footer now always
        // contains.
        Imgcv2FooterFlags footerFlags = (inspection.Footer?.Flags ?? Imgcv2FooterFlags.None)
            | Imgcv2FooterFlags.JobContextCurrentPresent
            | Imgcv2FooterFlags.FooterMetadataPresent
            | Imgcv2FooterFlags.AnnotationAmendmentsPresent
            | Imgcv2FooterFlags.LogPresent;

        // Statistics are copied from the old footer; only the timestamp, metadata offset and
        // metadata size are new. A missing footer block count falls back to the header's
        // LatestCommittedLogicalBlockIndex.
        Imgcv2CompletionFooterTrailer completionFooter = new Imgcv2CompletionFooterTrailer(
            Imgcv2ContainerState.Completed,
            footerFlags,
            request.TimestampUtc.ToUnixTimeMilliseconds(),
            inspection.Footer?.WallClockElapsedMilliseconds ?? 0,
            inspection.Footer?.ActiveCopyElapsedMilliseconds ?? 0,
            inspection.Footer?.PausedElapsedMilliseconds ?? 0,
            inspection.Footer?.AverageBytesPerSecond ?? 0,
            inspection.Footer?.EffectiveBytesPerSecond ?? 0,
            footerMetadataOffset,
            completionMetadataSize,
            inspection.Footer?.TotalCommittedBlockCount ?? header.LatestCommittedLogicalBlockIndex,
            inspection.Footer?.ZeroBlockCount ?? 0,
            inspection.Footer?.FillFFBlockCount ?? 0,
            inspection.Footer?.RawBlockCount ?? 0,
            inspection.Footer?.Lz4BlockCount ?? 0);

        long completionFooterOffset = stream.Position;
        await Imgcv2Serializer.WriteCompletionFooterTrailerAsync(stream, completionFooter, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);

        // The append offset is set to the new metadata offset, which is where a later annotation
        // will start writing.
        Imgcv2ResumableFixedHeader updatedHeader = header with
        {
            CurrentState = Imgcv2ContainerState.Completed,
            LatestCommittedFileAppendOffset = footerMetadataOffset,
            CompletionFooterTrailerOffset = completionFooterOffset,
            LatestJobContextRecordOffset = jobContextOffset,
            LatestJobContextRevision = jobContext.RevisionNumber
        };

        await PatchHeaderAsync(stream, updatedHeader, cancellationToken).ConfigureAwait(false);

        return new Imgcv2JobContextEntry(
            jobContextOffset,
            jobContext.RevisionNumber,
            request.TimestampUtc,
            jobContext.ChangeFlags,
            jobContext.ContainerState,
            jobContext.SourceOffsetBytes,
            jobContext.TargetLogicalOffsetBytes,
            jobContext.CurrentTag,
            jobContext.PreviousTag,
            jobContext.CurrentNotes,
            jobContext.PreviousJobContextRecordOffset);
    }

    /// <summary>
    /// Builds the amended notes. Example: stored "Drive A", requested "Drive A\nchecked ok". The
    /// suffix trims to "checked ok", which becomes "[time] checked ok". With no divider stored yet,
    /// the result is "Drive A", a blank line, the divider, and that line. A request that does not
    /// start with the stored notes is rejected.
    /// </summary>
    private static string BuildCompletedAnnotationNotes(
        DateTimeOffset timestampLocal,
        string currentNotes,
        string requestedNotes,
        string previousTag,
        string nextTag)
    {
        string normalizedCurrentNotes = (currentNotes ?? string.Empty).TrimEnd();
        string normalizedRequestedNotes = (requestedNotes ?? string.Empty).TrimEnd();
        string divider = PostCompletionDividerText;

        string appended;
        // With no stored notes, the whole request counts as new text.
        if (string.IsNullOrEmpty(normalizedCurrentNotes))
        {
            appended = normalizedRequestedNotes;
        }
        else if (normalizedRequestedNotes.StartsWith(normalizedCurrentNotes, StringComparison.Ordinal))
        {
            string suffix = normalizedRequestedNotes.Substring(normalizedCurrentNotes.Length);
            // Trim drops the line break that separated the old text from the new.
            appended = suffix.Trim();
        }
        else
        {
            throw new InvalidOperationException(
                "Completed imgcv2 notes amendments must append to the existing notes text.");
        }

        List<string> parts = new List<string>();
        if (!string.Equals(previousTag, nextTag, StringComparison.Ordinal))
        {
            parts.Add($"[{timestampLocal:yyyy-MM-dd HH:mm:ss zzz}] Job Tag changed: '{previousTag}' -> '{nextTag}'.");
        }

        if (!string.IsNullOrWhiteSpace(appended))
        {
            // Line endings are unified only to test for several lines. Multi-line text is added
            // unmodified below a timestamp line of its own.
            string normalizedAppended = appended.Replace("\r\n", "\n").Replace('\r', '\n');
            if (!normalizedAppended.Contains('\n'))
            {
                parts.Add($"[{timestampLocal:yyyy-MM-dd HH:mm:ss zzz}] {normalizedAppended}");
            }
            else
            {
                parts.Add($"[{timestampLocal:yyyy-MM-dd HH:mm:ss zzz}]");
                parts.Add(appended);
            }
        }

        // With no tag change and nothing added, the current notes are returned as stored, so the
        // caller's comparison finds no change.
        if (parts.Count == 0)
        {
            return currentNotes ?? string.Empty;
        }

        string appendedBlock = string.Join(Environment.NewLine, parts);

        if (string.IsNullOrWhiteSpace(normalizedCurrentNotes))
        {
            return appendedBlock;
        }

        // Once the divider exists, later amendments are separated only by a blank line.
        if (normalizedCurrentNotes.Contains(divider, StringComparison.Ordinal))
        {
            return normalizedCurrentNotes + Environment.NewLine + Environment.NewLine + appendedBlock;
        }

        return normalizedCurrentNotes
            + Environment.NewLine
            + Environment.NewLine
            + divider
            + Environment.NewLine
            + appendedBlock;
    }

    /// <summary>
    /// Rebuilds the footer metadata. Each section the inspection still holds is carried over in
    /// this fixed order and skipped when null. Then fresh JobContextCurrent and JobContextSummary
    /// sections and the full log text are added.
    /// </summary>
    private static Imgcv2MetadataContainer BuildAnnotationFooterMetadata(
        Imgcv2InspectionResult inspection,
        Imgcv2JobContextRecord jobContext,
        string logText,
        long latestRecordOffset)
    {
        List<Imgcv2MetadataSection> sections = new List<Imgcv2MetadataSection>();

        AddJsonSectionIfPresent(sections, Imgcv2SectionType.SourceInfo, inspection.SourceInfo);
        AddJsonSectionIfPresent(sections, Imgcv2SectionType.IntendedTargetInfo, inspection.IntendedTargetInfo);
        AddJsonSectionIfPresent(sections, Imgcv2SectionType.FinalTargetInfo, inspection.FinalTargetInfo);
        AddJsonSectionIfPresent(sections, Imgcv2SectionType.WriterInfo, inspection.WriterInfo);
        AddJsonSectionIfPresent(sections, Imgcv2SectionType.SessionSummary, inspection.SessionSummary);
        AddJsonSectionIfPresent(sections, Imgcv2SectionType.Statistics, inspection.Statistics);
        AddJsonSectionIfPresent(sections, Imgcv2SectionType.CompatibilityInfo, inspection.CompatibilityInfo);
        AddJsonSectionIfPresent(sections, Imgcv2SectionType.HashPolicy, inspection.HashPolicy);
        AddJsonSectionIfPresent(sections, Imgcv2SectionType.HashSummary, inspection.HashSummary);

        // Records the revision and texts of the record just written, so a reader can take the
        // current values from the footer without walking the records.
        sections.Add(
            Imgcv2Serializer.CreateJsonSection(
                Imgcv2SectionType.JobContextCurrent,
                JsonSerializer.Serialize(new
                {
                    revision = jobContext.RevisionNumber,
                    currentTag = jobContext.CurrentTag,
                    currentNotes = jobContext.CurrentNotes,
                    canEditInPlace = true
                },
                JsonOptions),
                sectionVersion: 1));

        // latestRecordOffset is the job-context record's file offset, written in the same call
        // that set it in the header.
        sections.Add(
            Imgcv2Serializer.CreateJsonSection(
                Imgcv2SectionType.JobContextSummary,
                JsonSerializer.Serialize(new
                {
                    latestRevision = jobContext.RevisionNumber,
                    latestJobContextRecordOffset = latestRecordOffset,
                    editable = true
                },
                JsonOptions),
                sectionVersion: 1));

        sections.Add(Imgcv2Serializer.CreateTextSection(Imgcv2SectionType.LogText, logText, sectionVersion: 1));
        return new Imgcv2MetadataContainer(sections);
    }

    /// <summary>
    /// Null values add no section, so sections missing from the inspection are missing from the
    /// rebuilt footer.
    /// </summary>
    private static void AddJsonSectionIfPresent<T>(
        List<Imgcv2MetadataSection> sections,
        Imgcv2SectionType sectionType,
        T? value)
        where T : class
    {
        if (value is null)
        {
            return;
        }

        sections.Add(Imgcv2Serializer.CreateJsonSection(sectionType, JsonSerializer.Serialize(value, JsonOptions), sectionVersion: 1));
    }

    /// <summary>
    /// Writes one line per changed field, each prefixed by the timestamp. For notes, only the fact
    /// of a change is logged, not the text. Returns empty when nothing differs; otherwise every
    /// line ends in a newline.
    /// </summary>
    private static string BuildJobContextLogText(
        DateTimeOffset timestampUtc,
        string previousTag,
        string nextTag,
        string previousNotes,
        string nextNotes)
    {
        List<string> parts = new List<string>();
        string timestampPrefix = $"{timestampUtc:yyyy-MM-dd HH:mm:ss zzz}   ";
        if (!string.Equals(previousTag, nextTag, StringComparison.Ordinal))
        {
            parts.Add(timestampPrefix + $"Job Tag changed: '{previousTag}' -> '{nextTag}'.");
        }

        if (!string.Equals(previousNotes, nextNotes, StringComparison.Ordinal))
        {
            parts.Add(timestampPrefix + "Notes updated.");
        }

        return parts.Count == 0
            ? string.Empty
            : string.Join(Environment.NewLine, parts) + Environment.NewLine;
    }

    /// <summary>
    /// Walks records from startOffset to stopOffset, stepping by each header's TotalRecordSize, and
    /// returns the highest sequence number plus one. Example: records numbered 0, 2, 1 give 3. An
    /// empty range gives 0.
    /// </summary>
    private static async Task<long> ComputeNextSequenceNumberAsync(
        Stream stream,
        long startOffset,
        long stopOffset,
        CancellationToken cancellationToken)
    {
        if (stopOffset <= startOffset)
        {
            return 0;
        }

        stream.Seek(startOffset, SeekOrigin.Begin);
        long nextSequence = 0;
        while (stream.Position < stopOffset)
        {
            long recordStart = stream.Position;
            Imgcv2CommonRecordHeader header = await Imgcv2Serializer.ReadCommonRecordHeaderAsync(stream, cancellationToken).ConfigureAwait(false);
            // Math.Max keeps the result correct when records are not stored in sequence order.
            nextSequence = Math.Max(nextSequence, header.RecordSequenceNumber + 1);
            stream.Seek(recordStart + header.TotalRecordSize, SeekOrigin.Begin);
        }

        return nextSequence;
    }

    /// <summary>
    /// The total size counts encoded bytes of the two tags and the notes, not characters, so
    /// ComputeNextSequenceNumberAsync can step over this record later.
    /// </summary>
    private static async Task WriteJobContextAsync(
        Stream stream,
        Imgcv2JobContextRecord record,
        long sequence,
        CancellationToken cancellationToken)
    {
        byte[] currentTagBytes = Imgcv2Constants.TextEncoding.GetBytes(record.CurrentTag ?? string.Empty);
        byte[] previousTagBytes = Imgcv2Constants.TextEncoding.GetBytes(record.PreviousTag ?? string.Empty);
        byte[] notesBytes = Imgcv2Constants.TextEncoding.GetBytes(record.CurrentNotes ?? string.Empty);
        int totalRecordSize = Imgcv2Constants.CommonRecordHeaderSize + Imgcv2Constants.JobContextRecordPrefixSize + currentTagBytes.Length + previousTagBytes.Length + notesBytes.Length;

        await Imgcv2Serializer.WriteCommonRecordHeaderAsync(
            stream,
            new Imgcv2CommonRecordHeader(
                Imgcv2RecordType.JobContext,
                1,
                0,
                Imgcv2Constants.CommonRecordHeaderSize,
                totalRecordSize,
                sequence),
            cancellationToken).ConfigureAwait(false);

        await Imgcv2Serializer.WriteJobContextRecordAsync(stream, record, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The record size uses the encoded byte count of the log text, which can exceed its character
    /// count.
    /// </summary>
    private static async Task WriteLogChunkAsync(
        Stream stream,
        string logText,
        long sequence,
        CancellationToken cancellationToken)
    {
        byte[] bytes = Imgcv2Constants.TextEncoding.GetBytes(logText);
        await Imgcv2Serializer.WriteCommonRecordHeaderAsync(
            stream,
            new Imgcv2CommonRecordHeader(
                Imgcv2RecordType.LogChunk,
                1,
                0,
                Imgcv2Constants.CommonRecordHeaderSize,
                Imgcv2Constants.CommonRecordHeaderSize + bytes.Length,
                sequence),
            cancellationToken).ConfigureAwait(false);

        await Imgcv2Serializer.WriteLogChunkRecordAsync(stream, new Imgcv2LogChunkRecord(logText), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Checkpoints have a fixed payload size, which is the same size AppendResumableChangeAsync
    /// adds when it computes the next append offset.
    /// </summary>
    private static async Task WriteCheckpointAsync(
        Stream stream,
        Imgcv2CheckpointRecord record,
        long sequence,
        CancellationToken cancellationToken)
    {
        await Imgcv2Serializer.WriteCommonRecordHeaderAsync(
            stream,
            new Imgcv2CommonRecordHeader(
                Imgcv2RecordType.Checkpoint,
                1,
                0,
                Imgcv2Constants.CommonRecordHeaderSize,
                Imgcv2Constants.CommonRecordHeaderSize + Imgcv2Constants.CheckpointRecordPayloadSize,
                sequence),
            cancellationToken).ConfigureAwait(false);

        await Imgcv2Serializer.WriteCheckpointRecordAsync(stream, record, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Session events also have a fixed payload size; the two events around an annotation take the
    /// same space.
    /// </summary>
    private static async Task WriteSessionEventAsync(
        Stream stream,
        Imgcv2SessionEventRecord record,
        long sequence,
        CancellationToken cancellationToken)
    {
        await Imgcv2Serializer.WriteCommonRecordHeaderAsync(
            stream,
            new Imgcv2CommonRecordHeader(
                Imgcv2RecordType.SessionEvent,
                1,
                0,
                Imgcv2Constants.CommonRecordHeaderSize,
                Imgcv2Constants.CommonRecordHeaderSize + Imgcv2Constants.SessionEventRecordPayloadSize,
                sequence),
            cancellationToken).ConfigureAwait(false);

        await Imgcv2Serializer.WriteSessionEventRecordAsync(stream, record, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Rewrites the fixed header at offset 0, flushes it, and puts the position back where it was,
    /// so callers can keep writing after it returns.
    /// </summary>
    private static async Task PatchHeaderAsync(
        Stream stream,
        Imgcv2ResumableFixedHeader header,
        CancellationToken cancellationToken)
    {
        long currentPosition = stream.Position;
        stream.Seek(0, SeekOrigin.Begin);
        await Imgcv2Serializer.WriteResumableFixedHeaderAsync(stream, header, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        stream.Seek(currentPosition, SeekOrigin.Begin);
    }

    /// <summary>
    /// Uses the image's own compatibility warning when one exists, otherwise a generic message;
    /// both end with the same advice to copy into a new image.
    /// </summary>
    private static string BuildUnsupportedEditMessage(Imgcv2FormatCapabilities capabilities)
    {
        string prefix = string.IsNullOrWhiteSpace(capabilities.CompatibilityWarning)
            ? "This imgcv2 image does not support editable Job Tag / Notes history in the current tool."
            : capabilities.CompatibilityWarning!;
        return prefix + " To use editable Job Tag / Notes features, copy this image to a new imgcv2 target created by the current version of the tool.";
    }
}
