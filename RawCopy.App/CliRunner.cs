/*
 * Runs each command-line command of the copy tool and returns its process exit code. RunAsync
 * first requires EULA acceptance, then picks one handler per command and turns any exception into
 * an exit code. The copy handler resolves source and target endpoints from paths and extensions.
 * It then decides whether an existing target is resumed, overwritten or refused, builds a CopyPlan
 * and runs it through CopyEngine, with callbacks that print progress and log lines. The other
 * handlers inspect or annotate imgcv2 containers, or create and verify legacy imgc research sets.
 * Information goes to stdout and errors go to stderr.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RawCopy.Core;
using RawCopy.Core.Imgcv2;
using RawCopy.Core.LegacyImgc;

namespace RawCopy.App;

/// <summary>
/// Handlers report failure by throwing, and RunAsync is the one place that turns those exceptions
/// into exit codes.
/// </summary>
internal static class CliRunner
{
    /// <summary>
    /// The EULA check runs before dispatch, so every command, including inspect, stops with code 2
    /// when acceptance is missing and cannot be obtained.
    /// </summary>
    public static async Task<int> RunAsync(CliCommandLine options, AppSettingsStore settingsStore)
    {
        // Acceptance is stored before the check below, so the check already passes in this same
        // run.
        if (options.AcceptEula)
            settingsStore.AcceptEula();

        if (!settingsStore.IsEulaAccepted())
        {
            // In non-interactive mode no window may be shown, so the command is refused at once
            // instead of waiting on a dialog no one will answer.
            if (options.NonInteractive)
            {
                WriteError("EULA not accepted. Re-run with --accept-eula for automated file-only CLI use.");
                return 2;
            }

            // Only an OK result counts as acceptance, and it is stored so that later runs skip the
            // prompt.
            using var dialog = new EulaDialog();
            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                WriteError("EULA was declined.");
                return 2;
            }

            settingsStore.AcceptEula();
        }

        try
        {
            // Any command kind not listed falls through to success without doing any work.
            return options.Command switch
            {
                CliCommandKind.Run => await RunCopyAsync(options).ConfigureAwait(false),
                CliCommandKind.MakeTestImage => await RunMakeTestImageAsync(options).ConfigureAwait(false),
                CliCommandKind.MakeImgcResearchSet => await RunMakeImgcResearchSetAsync(options).ConfigureAwait(false),
                CliCommandKind.VerifyImgcResearchSet => await RunVerifyImgcResearchSetAsync(options).ConfigureAwait(false),
                CliCommandKind.Inspect => await RunInspectAsync(options).ConfigureAwait(false),
                CliCommandKind.Annotate => await RunAnnotateAsync(options).ConfigureAwait(false),
                CliCommandKind.CaptureUi => await UiCaptureRunner.RunAsync(options, settingsStore).ConfigureAwait(false),
                _ => (int)CliExitCode.Success
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation maps to ValidationError, and not to CopyFailed, even for a copy run.
            WriteError("Operation cancelled.");
            return (int)CliExitCode.ValidationError;
        }
        catch (Exception ex)
        {
            // Only the exception message is printed, with no stack trace.
            WriteError(ex.Message);
            return (int)(options.Command == CliCommandKind.Run ? CliExitCode.CopyFailed : CliExitCode.ValidationError);
        }
    }

    /// <summary>
    /// Endpoint resolution and hash-selection parsing happen before any check on the target, so a
    /// missing source or a bad algorithm list fails before the target is examined.
    /// </summary>
    private static async Task<int> RunCopyAsync(CliCommandLine options)
    {
        CopyEndpoint source = await ResolveSourceEndpointAsync(options).ConfigureAwait(false);
        CopyEndpoint target = await ResolveTargetEndpointAsync(options).ConfigureAwait(false);
        CopyHashAlgorithm copyHashAlgorithms = CopyHashingSession.ParseAlgorithms(options.HashAlgorithmsText);
        List<string> operatorNotes = new();
        List<JobContextChangeRequest> stagedJobContextChanges = new();
        // Offsets given on the command line apply to a fresh copy or an overwrite, and both resume
        // branches below replace them.
        long sourceOffsetBytes = options.SourceOffsetBytes ?? 0L;
        long targetOffsetBytes = options.TargetOffsetBytes ?? 0L;
        // CreateNew is kept when the target is not an image file or does not exist yet.
        ExistingTargetMode existingTargetMode = ExistingTargetMode.CreateNew;

        if (options.SimulatePhysicalSource)
            operatorNotes.Add("CLI simulated physical source mode enabled for file-backed testing.");

        if (source.AllowDamagedImageAsSource)
            operatorNotes.Add("CLI confirmed salvage mode for a damaged imgcv2 source. Missing logical tail bytes will be zero-filled.");

        if (options.TargetMode == CliTargetMode.ReadOnly)
            operatorNotes.Add("CLI selected Read Only mode. No output image will be written.");

        // Only an image file already on disk needs this decision, and when both flags are given,
        // resume is checked before overwrite.
        if (target.Kind == EndpointKind.ImageFile && File.Exists(target.Path))
        {
            if (options.Resume)
            {
                if (target.IsCompressedImage)
                {
                    // An imgcv2 resume takes its positions from the latest checkpoint, so a
                    // container with no checkpoint is refused.
                    Imgcv2InspectionResult inspection = await Imgcv2MetadataReader.ReadAsync(target.Path, CancellationToken.None).ConfigureAwait(false);
                    if (!inspection.Capabilities.CanResume || inspection.LatestCheckpoint is null)
                        throw new InvalidOperationException(inspection.Capabilities.CompatibilityWarning ?? "The selected .imgcv2 target cannot be resumed by this version of the tool.");

                    // The source must match the acquisition recorded in the container, and the
                    // validator's reason, when given, becomes the error message.
                    if (!Imgcv2ResumeValidator.TryValidateSource(source, inspection, out string? reason))
                        throw new InvalidOperationException(reason ?? "The selected source does not match the existing .imgcv2 acquisition state.");

                    CopyHashAlgorithm existingHashAlgorithms = CopyHashingSession.ParseAlgorithms(inspection.HashPolicy?.Algorithms);
                    // Any difference between the recorded and the current hash selection refuses
                    // the resume, and the message names both selections.
                    if (existingHashAlgorithms != copyHashAlgorithms)
                        throw new InvalidOperationException($"The existing .imgcv2 target was created with hashing selection '{CopyHashingSession.FormatAlgorithms(existingHashAlgorithms)}'. Current selection is '{CopyHashingSession.FormatAlgorithms(copyHashAlgorithms)}'. Resume requires the same hashing selection.");

                    existingTargetMode = ExistingTargetMode.Resume;
                    // Both offsets are replaced by the committed checkpoint positions, and the
                    // target position is a logical offset inside the container.
                    sourceOffsetBytes = inspection.LatestCheckpoint.CommittedSourceOffsetBytes;
                    targetOffsetBytes = inspection.LatestCheckpoint.CommittedTargetLogicalOffsetBytes;
                    operatorNotes.Add($"CLI selected Resume for existing imgcv2 target at source offset {sourceOffsetBytes:N0} bytes.");
                }
                else
                {
                    // A raw resume is refused for physical-drive sources, including a raw file
                    // presented as physical by simulation.
                    if (source.Kind == EndpointKind.PhysicalDrive)
                        throw new InvalidOperationException("Resuming an existing raw .img target is not supported for physical-drive sources. Use .imgcv2 for resumable physical-drive acquisitions, or start a new raw image with --overwrite.");

                    // The existing raw file's length becomes both offsets, so a 4,096-byte image
                    // of a 10,000-byte source continues at 4,096. A length equal to the source
                    // size is accepted and leaves nothing to copy.
                    long existingLength = new FileInfo(target.Path).Length;
                    if (existingLength < 0 || existingLength > source.Identity.SizeBytes)
                        throw new InvalidOperationException("The existing raw image is larger than the selected source and cannot be resumed safely.");

                    existingTargetMode = ExistingTargetMode.Resume;
                    sourceOffsetBytes = existingLength;
                    targetOffsetBytes = existingLength;
                    operatorNotes.Add($"CLI selected Continue for existing raw image target at offset {existingLength:N0} bytes.");
                }
            }
            else if (options.Overwrite)
            {
                // Overwrite is passed to the plan as the existing-target mode, and the offsets
                // stay as they were parsed.
                existingTargetMode = ExistingTargetMode.Overwrite;
                operatorNotes.Add("CLI selected Start New for existing " + (target.IsCompressedImage ? ".imgcv2" : "raw image") + " target. Existing target image will be discarded and acquisition will restart from byte offset 0.");
            }
            else
            {
                // An existing target with neither flag is refused, so nothing is replaced by
                // default.
                throw new InvalidOperationException("The target already exists. Specify --resume or --overwrite.");
            }
        }
        else if (options.Resume)
        {
            // Resume with a missing target file, or with a Read Only target, is an error rather
            // than a silent fresh start.
            throw new InvalidOperationException("--resume requires an existing target file.");
        }

        // Job tag and notes are staged only for imgcv2 targets, and for raw or Read Only targets
        // they are ignored.
        if (target.Kind == EndpointKind.ImageFile && target.IsCompressedImage)
        {
            if (!string.IsNullOrWhiteSpace(options.JobTag) || !string.IsNullOrWhiteSpace(options.NotesFilePath) || !string.IsNullOrWhiteSpace(options.NotesText))
            {
                // Inline notes take priority over a notes file, and when only a tag is given the
                // notes become empty.
                string notesText = await ReadNotesAsync(options).ConfigureAwait(false) ?? string.Empty;
                stagedJobContextChanges.Add(new JobContextChangeRequest(
                    DateTimeOffset.UtcNow,
                    options.JobTag ?? string.Empty,
                    notesText,
                    true,
                    false,
                    Imgcv2ContainerState.Writing));
            }
        }

        // An empty staged list is passed as null rather than as an empty collection.
        CopyPlan plan = CopyPlanFactory.Create(
            source,
            target,
            sourceOffsetBytes,
            targetOffsetBytes,
            existingTargetMode,
            false,
            operatorNotes,
            stagedJobContextChanges.Count == 0 ? null : stagedJobContextChanges,
            copyHashAlgorithms);

        // The stream factory also records the copy outcome, which is read from LastCompletionInfo
        // after execution.
        CliFileEndpointStreamFactory streamFactory = new(options);
        CopyEngine engine = new(streamFactory);
        // The progress callback uses this controller to ask for a graceful stop, because no
        // cancellation token is passed to the engine.
        CopyExecutionController controller = new();
        List<CopyLogEntry> logEntries = new();
        Stopwatch lastProgressWrite = Stopwatch.StartNew();
        long lastPrintedBytes = -1;
        bool stopRequested = false;

        // Each log entry is kept in memory for the optional saved log and is echoed to stdout as
        // it arrives.
        DelegateProgress<CopyLogEntry> logProgress = new(entry =>
        {
            logEntries.Add(entry);
            WriteInfo($"{entry.TimestampUtc:yyyy-MM-dd HH:mm:ss zzz}   {entry.Message}");
        });

        // Stops the copy once when the byte threshold is reached, skips a repeated final line, and
        // prints at most one line every 500 ms except for the final report.
        DelegateProgress<CopyProgress> phaseProgress = new(value =>
        {
            // stopRequested makes RequestStop fire only once. With a threshold of 1,000,000, the
            // first report at or past that count stops the copy, and later reports do not repeat
            // the request.
            if (options.StopAfterBytes.HasValue && !stopRequested && value.BytesCompleted >= options.StopAfterBytes.Value)
            {
                stopRequested = true;
                controller.RequestStop();
            }

            // A second report of full completion with the same byte count prints nothing.
            if (value.BytesCompleted == lastPrintedBytes && value.BytesCompleted == value.TotalBytes)
                return;

            // Reports less than 500 ms after the last printed one are dropped unless they reach
            // the total, so the final line always survives throttling.
            if (lastProgressWrite.ElapsedMilliseconds < 500 && value.BytesCompleted < value.TotalBytes)
                return;

            lastProgressWrite.Restart();
            lastPrintedBytes = value.BytesCompleted;

            // A zero total shows 0.0% instead of dividing by zero.
            double percent = value.TotalBytes > 0
                ? (100.0 * value.BytesCompleted / value.TotalBytes)
                : 0.0;
            // The rate is shown in MiB per second, so 52,428,800 bytes per second prints as 50.0.
            string rate = (value.BytesPerSecond / (1024.0 * 1024.0)).ToString("0.0");
            string remaining = value.EstimatedRemaining?.ToString() ?? "-";
            WriteInfo($"Progress: {percent:0.0}%  {value.BytesCompleted:N0}/{value.TotalBytes:N0} bytes  {rate} MB/s  ETA {remaining}");
        });

        await engine.ExecuteAsync(plan, phaseProgress, logProgress, controller, CancellationToken.None).ConfigureAwait(false);
        // A missing completion record becomes an exception, which RunAsync reports as a copy
        // failure.
        CopyCompletionInfo completion = streamFactory.LastCompletionInfo ?? throw new InvalidOperationException("Copy completed without a completion record.");

        // The log file is written only after the engine returns, so a copy that throws leaves no
        // saved log. Each entry is one line in the console format, and the file ends with a
        // newline.
        if (!string.IsNullOrWhiteSpace(options.SaveLogPath))
            WriteAllText(options.SaveLogPath, string.Join(Environment.NewLine, logEntries.Select(FormatLogEntry)) + Environment.NewLine);

        if (completion.HashSummary is not null)
        {
            // One line is printed for each hash algorithm, with its hex digest.
            foreach (CopyHashResult hashResult in completion.HashSummary.Results)
                WriteInfo(CopyHashingSession.FormatAlgorithms(hashResult.Algorithm) + ": " + hashResult.HexDigest);
        }

        // Exit codes: 0 completed, 4 stopped for resume, 3 any other outcome. The catch in
        // RunAsync also returns 3 for a failed copy and 2 for other commands.
        return completion.Status switch
        {
            CopyCompletionStatus.Completed => (int)CliExitCode.Success,
            CopyCompletionStatus.Stopped => (int)CliExitCode.StoppedResumable,
            _ => (int)CliExitCode.CopyFailed
        };
    }

    /// <summary>
    /// If the size is null, .Value throws, and RunAsync reports a validation error.
    /// </summary>
    private static async Task<int> RunMakeTestImageAsync(CliCommandLine options)
    {
        await TestImageGenerator.CreateAsync(options.TestImagePath, options.TestImageSizeBytes!.Value, options.TestImageLayout, options.TestImageSeed, CancellationToken.None).ConfigureAwait(false);
        WriteInfo($"Created test image '{options.TestImagePath}' ({options.TestImageSizeBytes!.Value:N0} bytes, layout {options.TestImageLayout}, seed {options.TestImageSeed}).");
        return (int)CliExitCode.Success;
    }

    /// <summary>
    /// After generation, one line is printed per artifact, and the manifest path is built here from
    /// the directory and a fixed file name.
    /// </summary>
    private static async Task<int> RunMakeImgcResearchSetAsync(CliCommandLine options)
    {
        IReadOnlyList<ImgcResearchArtifact> artifacts = await ImgcResearchSetGenerator.CreateAsync(options.ImgcResearchSetDirectory, options.TestImageSeed, CancellationToken.None).ConfigureAwait(false);
        WriteInfo("Created legacy .imgc research set in '" + options.ImgcResearchSetDirectory + "'.");
        foreach (ImgcResearchArtifact artifact in artifacts)
            WriteInfo($"{Path.GetFileName(artifact.Path)}  {artifact.SizeBytes:N0} bytes  SHA-256 {artifact.Sha256}");

        WriteInfo("Manifest: " + Path.Combine(Path.GetFullPath(options.ImgcResearchSetDirectory), "imgc-research-manifest.txt"));
        return (int)CliExitCode.Success;
    }

    /// <summary>
    /// Every result is printed before the exit code is chosen, successes to stdout and failures to
    /// stderr.
    /// </summary>
    private static async Task<int> RunVerifyImgcResearchSetAsync(CliCommandLine options)
    {
        IReadOnlyList<LegacyImgcVerificationResult> results = await LegacyImgcResearchVerifier.VerifyDirectoryAsync(options.VerifyImgcResearchSetDirectory, CancellationToken.None).ConfigureAwait(false);
        foreach (LegacyImgcVerificationResult result in results)
        {
            if (result.Success)
                WriteInfo($"{result.BaseName}: OK  {result.RawSizeBytes:N0} bytes  SHA-256 {result.RawSha256}");
            else
                WriteError(result.BaseName + ": FAILED  " + result.ErrorMessage);
        }

        // A single failure gives ValidationError, and an empty result list counts as success
        // because All is true for empty input.
        return (int)(results.All(result => result.Success) ? CliExitCode.Success : CliExitCode.ValidationError);
    }

    /// <summary>
    /// The metadata dump holds the summary without the compatibility section printed below it.
    /// </summary>
    private static async Task<int> RunInspectAsync(CliCommandLine options)
    {
        Imgcv2InspectionResult inspection = await Imgcv2MetadataReader.ReadAsync(options.InspectPath!, CancellationToken.None).ConfigureAwait(false);
        string summary = Imgcv2TextReportBuilder.BuildSummaryText(options.InspectPath!, inspection);
        WriteInfo(summary);
        if (!string.IsNullOrWhiteSpace(inspection.Capabilities.CompatibilityWarning))
        {
            WriteInfo(string.Empty);
            WriteInfo("Compatibility");
            WriteInfo(inspection.Capabilities.CompatibilityWarning!);
        }

        if (!string.IsNullOrWhiteSpace(options.DumpMetadataPath))
            WriteAllText(options.DumpMetadataPath!, summary);

        if (!string.IsNullOrWhiteSpace(options.DumpLogPath))
            WriteAllText(options.DumpLogPath!, string.IsNullOrWhiteSpace(inspection.LogText) ? "No embedded log found." : inspection.LogText!);

        if (!string.IsNullOrWhiteSpace(options.DumpLatestJobPath))
            WriteAllText(options.DumpLatestJobPath!, Imgcv2TextReportBuilder.BuildLatestJobText(inspection));

        if (!string.IsNullOrWhiteSpace(options.DumpJobHistoryPath))
        {
            // Job history needs a second read of the container, which is done only when that dump
            // is requested.
            IReadOnlyList<Imgcv2JobContextEntry> history = await Imgcv2MetadataReader.ReadJobContextHistoryAsync(options.InspectPath!, CancellationToken.None).ConfigureAwait(false);
            WriteAllText(options.DumpJobHistoryPath!, Imgcv2TextReportBuilder.BuildAllJobChangesText(options.InspectPath!, history));
        }

        return (int)CliExitCode.Success;
    }

    /// <summary>
    /// A tag or notes not given on the command line fall back to the latest recorded values, so
    /// changing one keeps the other. When nothing is recorded, they become empty.
    /// </summary>
    private static async Task<int> RunAnnotateAsync(CliCommandLine options)
    {
        Imgcv2InspectionResult inspection = await Imgcv2MetadataReader.ReadAsync(options.AnnotatePath!, CancellationToken.None).ConfigureAwait(false);
        Imgcv2JobContextEntry? latest = inspection.LatestJobContext;
        string tag = options.JobTag ?? latest?.CurrentTag ?? string.Empty;
        // Only a null from ReadNotesAsync triggers the fallback, and blank inline notes count as
        // absent.
        string notes = await ReadNotesAsync(options).ConfigureAwait(false) ?? latest?.CurrentNotes ?? string.Empty;
        // The request carries the container's current state, and its fifth argument is true
        // exactly when the header state is Completed.
        Imgcv2JobContextEntry? updated = await Imgcv2JobContextEditor.ApplyChangeAsync(
                options.AnnotatePath!,
                new JobContextChangeRequest(
                    DateTimeOffset.UtcNow,
                    tag,
                    notes,
                    false,
                    inspection.Header.CurrentState == Imgcv2ContainerState.Completed,
                    inspection.Header.CurrentState),
                CancellationToken.None)
            .ConfigureAwait(false);

        // A null result means the editor found nothing to change.
        if (updated is null)
            WriteInfo("No Job Tag / Notes change was needed.");
        else
            WriteInfo($"Updated Job Tag / Notes revision {updated.RevisionNumber} in '{options.AnnotatePath}'.");

        return (int)CliExitCode.Success;
    }

    /// <summary>
    /// The source type is chosen by extension: .imgcv2 and .imgc are read as containers, and
    /// anything else as a raw file that may be presented as a physical drive.
    /// </summary>
    private static async Task<CopyEndpoint> ResolveSourceEndpointAsync(CliCommandLine options)
    {
        // Relative paths are resolved against the current directory before the existence check.
        string sourcePath = Path.GetFullPath(options.SourcePath);
        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("Source file was not found.", sourcePath);

        bool presentedAsPhysical = options.SimulatePhysicalSource;
        if (string.Equals(Path.GetExtension(sourcePath), ".imgcv2", StringComparison.OrdinalIgnoreCase))
        {
            if (options.SimulatePhysicalSource)
                throw new InvalidOperationException("--simulate-physical-source is only supported for raw source files, not .imgcv2 sources.");

            bool allowDamagedSource = false;
            Imgcv2InspectionResult inspection;
            // When damaged sources are allowed, an InvalidDataException from either call is caught
            // instead of failing the run. The damage is then described and the metadata is read
            // again for salvage.
            try
            {
                await Imgcv2MetadataReader.ValidateStructureAsync(sourcePath, CancellationToken.None).ConfigureAwait(false);
                inspection = await Imgcv2MetadataReader.ReadAsync(sourcePath, CancellationToken.None).ConfigureAwait(false);
            }
            catch (InvalidDataException ex) when (options.AllowDamagedImgcv2)
            {
                Imgcv2DamagedSourceInfo damaged = await Imgcv2MetadataReader.InspectDamagedSourceAsync(sourcePath, CancellationToken.None).ConfigureAwait(false);
                WriteInfo(ex.Message);
                WriteInfo(damaged.DamageDescription);
                // This read is outside the filtered try, so if it throws as well, the exception
                // goes on to RunAsync.
                inspection = await Imgcv2MetadataReader.ReadAsync(sourcePath, CancellationToken.None).ConfigureAwait(false);
                allowDamagedSource = true;
            }

            // A compatibility warning is fatal only when the image cannot be read as a source, and
            // otherwise it is printed and the copy continues.
            if (!inspection.Capabilities.CanReadAsSource)
                throw new InvalidOperationException(inspection.Capabilities.CompatibilityWarning ?? "This imgcv2 image cannot be used as a source.");
            if (!string.IsNullOrWhiteSpace(inspection.Capabilities.CompatibilityWarning))
                WriteInfo(inspection.Capabilities.CompatibilityWarning!);

            Imgcv2SourceInfo? sourceInfo = inspection.SourceInfo;
            // Fields missing from the recorded source info fall back to defaults: file name as
            // model, 512-byte sectors, 1 MiB transfers, not removable. The size always comes from
            // the header's logical size.
            DeviceIdentity sourceIdentity = new(
                sourceInfo?.Model ?? Path.GetFileName(sourcePath),
                sourceInfo?.Firmware ?? string.Empty,
                sourceInfo?.SerialNumber ?? string.Empty,
                inspection.Header.LogicalImageSizeBytes,
                sourceInfo?.SectorSize ?? 512,
                sourceInfo?.BusType ?? "IMAGE-IMGCV2",
                sourceInfo?.MaximumTransferBytes ?? 1024 * 1024,
                sourceInfo?.Removable ?? false);

            return new CopyEndpoint(
                EndpointKind.ImageFile,
                sourcePath,
                sourceIdentity,
                true,
                sourceInfo?.AssociatedVolumes,
                null,
                allowDamagedSource);
        }

        if (string.Equals(Path.GetExtension(sourcePath), ".imgc", StringComparison.OrdinalIgnoreCase))
        {
            if (options.SimulatePhysicalSource)
                throw new InvalidOperationException("--simulate-physical-source is only supported for raw source files, not legacy .imgc sources.");

            // For legacy .imgc the size is the logical byte count from the records, and the other
            // identity fields are defaults.
            LegacyImgcInspectionResult inspection = await LegacyImgcContainerReader.InspectAsync(sourcePath, CancellationToken.None).ConfigureAwait(false);
            DeviceIdentity sourceIdentity = new(
                Path.GetFileName(sourcePath),
                string.Empty,
                string.Empty,
                inspection.LogicalBytesFromRecords,
                512,
                "IMAGE-IMGC",
                1024 * 1024,
                false);
            return new CopyEndpoint(EndpointKind.ImageFile, sourcePath, sourceIdentity, false, null, null, AllowDamagedImageAsSource: false);
        }

        FileInfo info = new(sourcePath);
        // Simulation changes only the reported kind, bus type and volumes, while the size is still
        // the file's length.
        EndpointKind kind = presentedAsPhysical
            ? EndpointKind.PhysicalDrive
            : EndpointKind.ImageFile;
        string busType = presentedAsPhysical
            ? "SIMULATED-PHYSICAL"
            : "IMAGE-RAW";
        string? volumes = presentedAsPhysical
            ? "SIMULATED"
            : null;

        DeviceIdentity identity = new(
            Path.GetFileName(sourcePath),
            string.Empty,
            string.Empty,
            info.Length,
            512,
            busType,
            1024 * 1024,
            false);

        return new CopyEndpoint(kind, sourcePath, identity, false, volumes, null, false);
    }

    private static async Task<CopyEndpoint> ResolveTargetEndpointAsync(CliCommandLine options)
    {
        // Read Only needs no path and is described by a placeholder endpoint with zero size.
        if (options.TargetMode == CliTargetMode.ReadOnly)
        {
            return new CopyEndpoint(
                EndpointKind.ReadOnlyTarget,
                "Read Only",
                new DeviceIdentity("Read Only", string.Empty, string.Empty, 0, 512, "READ-ONLY", 1024 * 1024, false),
                false,
                null,
                null,
                false);
        }

        string targetPath = Path.GetFullPath(options.TargetPath);
        // Either the imgcv2 mode or a .imgcv2 extension is enough to select the compressed format.
        bool compressed = options.TargetMode == CliTargetMode.Imgcv2 ||
                          string.Equals(Path.GetExtension(targetPath), ".imgcv2", StringComparison.OrdinalIgnoreCase);
        // A target that does not exist yet is reported with zero length.
        long length = File.Exists(targetPath) ? new FileInfo(targetPath).Length : 0;
        DeviceIdentity identity = new(
            Path.GetFileName(targetPath),
            string.Empty,
            string.Empty,
            length,
            512,
            compressed ? "IMAGE-IMGCV2" : "IMAGE-RAW",
            1024 * 1024,
            false);

        return new CopyEndpoint(EndpointKind.ImageFile, targetPath, identity, compressed, null, null, false);
    }

    /// <summary>
    /// Inline text wins over the file, blank inline text falls through to the file, and null means
    /// neither was supplied.
    /// </summary>
    private static async Task<string?> ReadNotesAsync(CliCommandLine options)
    {
        if (!string.IsNullOrWhiteSpace(options.NotesText))
            return options.NotesText;

        if (!string.IsNullOrWhiteSpace(options.NotesFilePath))
            return await File.ReadAllTextAsync(options.NotesFilePath!).ConfigureAwait(false);

        return null;
    }

    /// <summary>
    /// Missing parent directories are created first, and an existing file at the path is replaced.
    /// </summary>
    private static void WriteAllText(string path, string text)
    {
        string fullPath = Path.GetFullPath(path);
        string? directory = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);
        File.WriteAllText(fullPath, text);
    }

    /// <summary>
    /// Uses the same timestamp layout as the console echo, so the saved log matches what was
    /// printed.
    /// </summary>
    private static string FormatLogEntry(CopyLogEntry entry) =>
        $"{entry.TimestampUtc:yyyy-MM-dd HH:mm:ss zzz}   {entry.Message}";

    private static void WriteInfo(string text)
    {
        Console.WriteLine(text);
    }

    private static void WriteError(string text)
    {
        Console.Error.WriteLine(text);
    }

    /// <summary>
    /// Calls the handler synchronously on the reporting thread, unlike Progress&lt;T&gt;, which
    /// posts to a captured synchronization context. The callbacks' captured locals are therefore
    /// used on whichever thread the engine reports from.
    /// </summary>
    private sealed class DelegateProgress<T> : IProgress<T>
    {
        private readonly Action<T> handler;

        public DelegateProgress(Action<T> handler)
        {
            this.handler = handler;
        }

        public void Report(T value)
        {
            handler(value);
        }
    }
}
