/*
 * Turns the form's controls into a copy plan. Event wiring routes clicks, list selections, path
 * edits and mode radio buttons to their handlers. ResolveEndpointAsync reads each side's chosen
 * mode and control and returns a CopyEndpoint, validating image files along the way.
 * BuildCopyPlanAsync then takes both endpoints and uses operator prompts to decide whether an
 * existing target is resumed or replaced and at which byte offsets the copy starts. Declined
 * prompts throw OperationCanceledException. Salvage fields set while resolving a damaged source
 * are read later when the plan's notes are built.
 */
using System.Globalization;
using RawCopy.Core;
using RawCopy.Core.Imgcv2;
using RawCopy.Core.LegacyImgc;
using RawCopy.Win32.Devices;

namespace RawCopy.App;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Attaches every handler each time it runs. A second call would add duplicate subscriptions,
    /// so every click or edit would then run its handler twice.
    /// </summary>
    private void WireEvents()
    {
        WireStepActivation(sourceCard, WorkflowStep.Source, sourceStepLabel, sourceTitleLabel);
        WireStepActivation(targetCard, WorkflowStep.Target, targetStepLabel, targetTitleLabel);
        WireStepActivation(runCard, WorkflowStep.Run, runStepLabel, runTitleLabel);
        bannerLinkLabel.LinkClicked += (_, _) => OpenProjectLink();
        bugReportLinkLabel.LinkClicked += async (_, _) => await SubmitBugReportAsync();
        jobNotesButton.Click += async (_, _) => await OpenJobNotesAsync();
        jobContextInfoButton.Click += (_, _) => ShowJobContextInfo();
        jobTagSaveButton.Click += async (_, _) => await CommitJobTagAsync();
        // The tag can be committed from the Save button, from Enter and from leaving the box. One
        // edit can therefore reach CommitJobTagAsync more than once, for example Enter followed by
        // Leave.
        jobTagTextBox.Leave += async (_, _) => await CommitJobTagAsync();
        jobTagTextBox.TextChanged += (_, _) =>
        {
            // While suppressJobContextEvents is set, text changes neither mark the tag dirty nor
            // refresh the job-context controls.
            if (suppressJobContextEvents)
            {
                return;
            }

            // Dirty means the box differs from currentJobTag by exact ordinal comparison, with a
            // null Text counted as empty. For example, 'Case1' against 'case1' is dirty. Clearing
            // the box when currentJobTag is the empty string is not dirty.
            jobTagDirty = !string.Equals(jobTagTextBox.Text ?? string.Empty, currentJobTag, StringComparison.Ordinal);
            UpdateJobContextControls();
        };
        jobTagTextBox.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter)
            {
                return;
            }

            // Marks the key handled so the text box does not process the Enter itself before the
            // commit runs.
            e.SuppressKeyPress = true;
            await CommitJobTagAsync();
        };
        refreshDrivesButton.Click += async (_, _) => await RefreshDrivesAsync();
        browseSourceButton.Click += (_, _) => BrowseForSourceImage();
        browseTargetButton.Click += (_, _) => BrowseForTargetImage();
        viewSourceMetadataButton.Click += async (_, _) => await ViewSourceMetadataAsync();
        startButton.Click += async (_, _) => await StartSimpleWorkflowAsync();
        exitButton.Click += (_, _) => Close();
        openOutputFolderButton.Click += (_, _) => OpenOutputFolder();
        saveReportButton.Click += (_, _) => SaveCompletionReport();
        saveLogButton.Click += (_, _) => SaveSessionLog();
        pauseButton.Click += (_, _) => TogglePauseResume();
        stopButton.Click += (_, _) => RequestStopForResume();
        cancelButton.Click += (_, _) => RequestCancelCopy();
        Load += async (_, _) =>
        {
            // Drives are enumerated on load only when autoRefreshOnLoad is set; otherwise the
            // drive lists are not filled here.
            if (autoRefreshOnLoad)
            {
                await RefreshDrivesAsync();
            }
        };
        rootScrollBar.ValueChanged += (_, _) =>
        {
            // Stores the new offset, then lays out the whole UI again on every value change.
            rootScrollOffset = rootScrollBar.Value;
            LayoutUi();
        };
        // Both the viewport and the content panel forward their wheel deltas, so the wheel scrolls
        // whichever of the two receives the event.
        viewportPanel.MouseWheel += (_, e) => ScrollViewport(e.Delta);
        contentPanel.MouseWheel += (_, e) => ScrollViewport(e.Delta);
        sourceDriveMode.CheckedChanged += (_, _) => SyncModeState();
        sourceImageMode.CheckedChanged += (_, _) => SyncModeState();
        targetDriveMode.CheckedChanged += (_, _) => OnTargetModeChanged();
        targetImageMode.CheckedChanged += (_, _) => OnTargetModeChanged();
        // Three radio buttons share one handler. A radio switch raises CheckedChanged on both the
        // button turned off and the one turned on, so OnTargetModeChanged can run twice for a
        // single switch.
        targetReadOnlyMode.CheckedChanged += (_, _) => OnTargetModeChanged();
        sourceDriveList.SelectedIndexChanged += (_, _) => OnSourceChanged();
        targetDriveList.SelectedIndexChanged += (_, _) => OnTargetChanged();
        sourceImagePath.TextChanged += (_, _) => OnSourcePathEdited();
        targetImagePath.TextChanged += (_, _) => OnTargetPathEdited();
        // A hash checkbox change only refreshes the summary. The selected set is read later by
        // GetSelectedHashAlgorithms when the plan is built.
        hashMd5CheckBox.CheckedChanged += (_, _) => UpdateSelectionSummary();
        hashSha1CheckBox.CheckedChanged += (_, _) => UpdateSelectionSummary();
        hashSha256CheckBox.CheckedChanged += (_, _) => UpdateSelectionSummary();
        hashSha512CheckBox.CheckedChanged += (_, _) => UpdateSelectionSummary();
        // The tooltip text is taken once, at wiring time. Later changes to
        // currentJobContextInfoMessage reach the button only if the tooltip is set again.
        toolTip.SetToolTip(jobContextInfoButton, currentJobContextInfoMessage);
        // net48 text boxes have no placeholder text, so the hint is shown as their tooltip.
        toolTip.SetToolTip(sourceImagePath, sourceImagePath.AccessibleDescription);
        toolTip.SetToolTip(targetImagePath, targetImagePath.AccessibleDescription);
    }

    /// <summary>
    /// Re-enumerates physical drives and rebinds both lists, keeping each list's earlier choice
    /// where RestoreDriveSelection can match it. The button stays disabled for the whole scan. The
    /// finally block re-enables it, lifts the workflow suppression and refreshes the summary even
    /// when enumeration throws. A failure only shows its message in the status line and the log.
    /// </summary>
    private async Task RefreshDrivesAsync()
    {
        refreshDrivesButton.Enabled = false;
        statusLabel.Text = "Enumerating physical drives...";
        // Set before the lists are rebound, so the selection events raised by rebinding run with
        // the flag on.
        suppressWorkflowAdvance = true;
        AddLogLine("Refreshing physical drive list...");
        try
        {
            var devices = await deviceCatalog.EnumeratePhysicalDrivesAsync(CancellationToken.None);
            // Captured before DataSource is replaced, because rebinding changes SelectedItem.
            var previousSource = sourceDriveList.SelectedItem as CopyEndpoint;
            var previousTarget = targetDriveList.SelectedItem as CopyEndpoint;
            // Each list gets its own ToList copy. Binding both controls to one list instance would
            // give them a shared currency manager, so choosing a source would also move the target
            // selection.
            sourceDriveList.DataSource = devices.ToList();
            targetDriveList.DataSource = devices.ToList();
            sourceDriveList.DisplayMember = nameof(CopyEndpoint.DisplayName);
            targetDriveList.DisplayMember = nameof(CopyEndpoint.DisplayName);
            RestoreDriveSelection(sourceDriveList, previousSource);
            RestoreDriveSelection(targetDriveList, previousTarget);
            // Zero drives is reported as a likely elevation problem rather than as an error. For
            // example, 3 devices gives 'Found 3 physical drives.'
            statusLabel.Text = devices.Count > 0
                ? $"Found {devices.Count} physical drives."
                : "No physical drives were found. The app must be elevated to enumerate raw devices.";
            AddLogLine(statusLabel.Text);
        }
        catch (Exception ex)
        {
            statusLabel.Text = "Drive scan failed: " + ex.Message;
            AddLogLine(statusLabel.Text);
        }
        finally
        {
            suppressWorkflowAdvance = false;
            refreshDrivesButton.Enabled = true;
            UpdateSelectionSummary();
        }
    }

    /// <summary>
    /// On a confirmed pick, fills the path, switches the source to image mode, remembers the folder
    /// and reruns source-change handling. Cancelling the dialog changes nothing.
    /// </summary>
    private void BrowseForSourceImage()
    {
        using var dialog = new OpenFileDialog
        {
            Filter = "Recognized images (*.imgcv2;*.imgc;*.img)|*.imgcv2;*.imgc;*.img|Raw image-like files (*.img;*.iso;*.bin;*.dd)|*.img;*.iso;*.bin;*.dd|imgcv2 image (*.imgcv2)|*.imgcv2|Legacy imgc image (*.imgc)|*.imgc|All files (*.*)|*.*",
            InitialDirectory = GetPreferredSourceDirectory()
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // Setting the text already raises OnSourcePathEdited through the wired event. Checking the
        // radio button raises SyncModeState only if it was not already checked. OnSourceChanged
        // then runs explicitly, after the directory is remembered.
        sourceImagePath.Text = dialog.FileName;
        sourceImageMode.Checked = true;
        RememberDirectoryForPath(dialog.FileName, isSourceSelection: true);
        OnSourceChanged();
    }

    private void BrowseForTargetImage()
    {
        // The overwrite prompt is off because an existing target is not simply replaced;
        // BuildCopyPlanAsync asks the operator whether to resume or start new.
        using var dialog = new SaveFileDialog
        {
            Filter = "imgcv2 image (*.imgcv2)|*.imgcv2|Raw image (*.img)|*.img|All files (*.*)|*.*",
            OverwritePrompt = false,
            InitialDirectory = GetPreferredTargetDirectory()
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // As with the source, the text and mode changes raise their wired handlers before
        // OnTargetChanged is called explicitly.
        targetImagePath.Text = dialog.FileName;
        targetImageMode.Checked = true;
        RememberDirectoryForPath(dialog.FileName, isSourceSelection: false);
        OnTargetChanged();
    }

    /// <summary>
    /// Writes the last stored progress line to the log, then clears it so a second call logs
    /// nothing. A null or whitespace line is skipped.
    /// </summary>
    private void LogFinalProgressStatusIfAvailable()
    {
        if (string.IsNullOrWhiteSpace(lastProgressStatusLine))
        {
            return;
        }

        AddLogLine(lastProgressStatusLine);
        lastProgressStatusLine = null;
    }

    /// <summary>
    /// Returns true only after two Yes answers. The first dialog names the volume and device and
    /// lists candidate lock holders; the second warns that the image may be inconsistent. A No on
    /// either dialog returns false.
    /// </summary>
    private bool PromptToContinueWithoutSourceLock(VolumeLockException exception)
    {
        // Each candidate becomes a line such as '- name (PID 1,234, type)'. N0 formats the PID
        // with the current culture's group separators.
        var processSummary = exception.CandidateProcesses.Count == 0
            ? "No candidate locking processes could be identified."
            : string.Join(
                Environment.NewLine,
                exception.CandidateProcesses.Select(process => $"- {process.Name} (PID {process.ProcessId:N0}, {process.Type})"));

        var message =
            $"RawCopy could not lock mounted volume '{exception.VolumePath}' on source device {exception.DevicePath}.{Environment.NewLine}{Environment.NewLine}" +
            "Possible processes using the volume:" + Environment.NewLine +
            processSummary + Environment.NewLine + Environment.NewLine +
            "Continue without source lock?";

        var result = MessageBox.Show(this, message, "Source Lock Failed", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
        if (result != DialogResult.Yes)
        {
            return false;
        }

        var confirmationMessage =
            "Continuing without a source lock is a last-resort forensic mode." + Environment.NewLine + Environment.NewLine +
            "The resulting image will likely be inconsistent and is not guaranteed to represent a single point in time." + Environment.NewLine + Environment.NewLine +
            "Do you want to proceed anyway?";

        return MessageBox.Show(this, confirmationMessage, "Confirm Non-Locked Source Copy", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
    }

    /// <summary>
    /// Starts from a fresh copy at offset 0 in CreateNew mode and changes that only for an existing
    /// image file or a physical target. Existing .imgcv2 files branch on resumability, completion
    /// state and checkpoint; other existing files branch on their length compared with the source
    /// size. Every declined prompt throws OperationCanceledException. Every call to
    /// CopyPlanFactory.Create passes allowUnlockedSourceRead false, and the operator's choices
    /// travel as notes.
    /// </summary>
    private async Task<CopyPlan> BuildCopyPlanAsync(CopyEndpoint source, CopyEndpoint target)
    {
        long sourceOffsetBytes = 0;
        long targetOffsetBytes = 0;
        // Stays CreateNew until an existing file or a physical target forces a choice; for a new
        // image file the factory receives the enum's default value.
        var existingTargetMode = ExistingTargetMode.CreateNew;
        var operatorNotes = new List<string>();
        IReadOnlyList<JobContextChangeRequest>? stagedChanges = null;
        var hashAlgorithms = GetSelectedHashAlgorithms();

        // Appends the damage description stored when ResolveEndpointAsync accepted this damaged
        // source. When no description was stored, a default zero-fill note is used.
        if (source.AllowDamagedImageAsSource)
        {
            var warning = string.IsNullOrWhiteSpace(allowedDamagedSourceWarning)
                ? "Operator confirmed salvage mode for a damaged imgcv2 source. Missing logical tail bytes will be zero-filled."
                : "Operator confirmed salvage mode for a damaged imgcv2 source. " + allowedDamagedSourceWarning;
            operatorNotes.Add(warning);
        }

        // Only an image file that already exists needs a decision; a new file keeps CreateNew.
        if (target.Kind == EndpointKind.ImageFile && File.Exists(target.Path))
        {
            if (string.Equals(Path.GetExtension(target.Path), ".imgcv2", StringComparison.OrdinalIgnoreCase))
            {
                var existingInspection = await Imgcv2MetadataReader.ReadAsync(target.Path);

                // A non-resumable container can only be replaced or left alone. Declining throws
                // before anything is decided for the file.
                if (!existingInspection.Capabilities.CanResume)
                {
                    var legacyMessage =
                        (existingInspection.Capabilities.CompatibilityWarning ?? "The selected .imgcv2 target cannot be resumed by this version of the tool.")
                        + "\n\nTo use newer editable/resumable features, copy it to a new .imgcv2 image created by the current version."
                        + "\n\nStart a new acquisition and replace the existing target?";

                    var fresh = MessageBox.Show(
                        this,
                        legacyMessage,
                        "Existing imgcv2 Target",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning);

                    if (fresh != DialogResult.Yes)
                    {
                        throw new OperationCanceledException();
                    }

                    existingTargetMode = ExistingTargetMode.Overwrite;
                    operatorNotes.Add("Operator selected Start New for existing non-resumable imgcv2 target. Existing target image will be discarded and acquisition will restart from byte offset 0.");
                }
                else if (existingInspection.Header.CurrentState != Imgcv2ContainerState.Completed
                         && existingInspection.LatestCheckpoint is not null)
                {
                    // Resume is offered only for an unfinished container with a checkpoint, and
                    // only after the stored source details pass validation. On a mismatch, the
                    // plan aborts with the validator's reason.
                    if (!Imgcv2ResumeValidator.TryValidateSource(source, existingInspection, out var sourceMismatchReason))
                    {
                        throw new InvalidOperationException(sourceMismatchReason ?? "Existing .imgcv2 resume state does not match the selected source.");
                    }

                    // The hashing sessions carry on from the stored state, so a different
                    // algorithm set cannot extend the existing digests. The plan returns at once
                    // with StartNew and zero offsets, skipping the resume prompt, and takes the
                    // edits staged for this image as any new acquisition does.
                    var storedHashAlgorithms = ParseHashAlgorithms(existingInspection.HashPolicy);
                    if (storedHashAlgorithms != hashAlgorithms)
                    {
                        var storedDisplay = CopyHashingSession.FormatAlgorithms(storedHashAlgorithms);
                        var currentDisplay = CopyHashingSession.FormatAlgorithms(hashAlgorithms);
                        var mismatchChoice = MessageBox.Show(
                            this,
                            $"The existing .imgcv2 target was created with hashing selection:\n{storedDisplay}\n\n" +
                            $"Current selection:\n{currentDisplay}\n\n" +
                            "Resuming requires the same hashing selection. Start a new acquisition instead?",
                            "Hash Selection Mismatch",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Warning);
                        if (mismatchChoice != DialogResult.Yes)
                        {
                            throw new OperationCanceledException();
                        }

                        existingTargetMode = ExistingTargetMode.Overwrite;
                        operatorNotes.Add("Operator selected Start New for existing imgcv2 target because the stored hashing selection did not match the current selection.");
                        return CopyPlanFactory.Create(
                            source,
                            target,
                            sourceOffsetBytes,
                            targetOffsetBytes,
                            existingTargetMode,
                            allowUnlockedSourceRead: false,
                            operatorNotes: operatorNotes,
                            stagedJobContextChanges: string.Equals(NormalizePath(target.Path), NormalizePath(stagedJobContextTargetPath), StringComparison.OrdinalIgnoreCase) && stagedJobContextChanges.Count > 0 ? stagedJobContextChanges.ToList() : null,
                            hashAlgorithms: hashAlgorithms);
                    }

                    // The prompt shows the committed source offset with group separators. For
                    // example, 1048576 appears as 1,048,576 in an en-US culture.
                    var sourceOffset = FormatBytesForUi(existingInspection.LatestCheckpoint.CommittedSourceOffsetBytes);
                    var decision = PromptForExistingTargetDecision(
                        title: "Existing imgcv2 Target",
                        prompt: $"The target .imgcv2 already exists and is resumable.\n\nTarget:\n{target.Path}\n\nResume from offset {sourceOffset} bytes, or delete the existing target image and start a new acquisition from byte offset 0?",
                        resumeLabel: "Resume",
                        overwriteLabel: "Start New");

                    if (decision == ExistingTargetDecision.Cancel)
                    {
                        throw new OperationCanceledException();
                    }

                    if (decision == ExistingTargetDecision.Resume)
                    {
                        existingTargetMode = ExistingTargetMode.Resume;
                        // Both offsets come from the latest checkpoint, so the copy restarts at
                        // the last committed pair rather than at the container file's length.
                        sourceOffsetBytes = existingInspection.LatestCheckpoint.CommittedSourceOffsetBytes;
                        targetOffsetBytes = existingInspection.LatestCheckpoint.CommittedTargetLogicalOffsetBytes;
                        operatorNotes.Add($"Operator selected Resume for existing imgcv2 target at source offset {FormatBytesForUi(sourceOffsetBytes)} bytes.");
                    }
                    else
                    {
                        existingTargetMode = ExistingTargetMode.Overwrite;
                        operatorNotes.Add("Operator selected Start New for existing imgcv2 target. Existing target image will be discarded and acquisition will restart from byte offset 0.");
                    }
                }
                else
                {
                    // Reached for a completed container or an unfinished one without a checkpoint.
                    // Either way, the only choices are overwrite or cancel.
                    var overwrite = MessageBox.Show(
                        this,
                        $"The target .imgcv2 already exists and will be overwritten.\n\nTarget:\n{target.Path}\n\nContinue?",
                        "Confirm Image Overwrite",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning);

                    if (overwrite != DialogResult.Yes)
                    {
                        throw new OperationCanceledException();
                    }
                    existingTargetMode = ExistingTargetMode.Overwrite;
                    operatorNotes.Add("Operator selected Start New for existing completed imgcv2 target. Existing target image will be discarded and acquisition will restart from byte offset 0.");
                }
            }
            else
            {
                // For .img and any other extension, the file length alone decides. A non-empty
                // file no larger than the source may be continued; an empty file, or one longer
                // than the source, can only be overwritten. For example, 4,294,967,296 bytes
                // written of a larger source offers Continue at that offset.
                var existingLength = new FileInfo(target.Path).Length;

                if (existingLength > 0 && existingLength <= source.Identity.SizeBytes)
                {
                    // Raw targets are never continued from a physical-drive source. A Yes restarts
                    // the copy and returns at once, with stagedChanges still null, so no staged
                    // edits are passed.
                    if (source.Kind == EndpointKind.PhysicalDrive)
                    {
                        var rawUnsupportedChoice = MessageBox.Show(
                            this,
                            "Continuing an existing raw .img target is not supported for physical-drive sources because the raw image does not contain enough embedded provenance to validate a safe forensic resume.\n\nUse .imgcv2 for resumable physical-drive acquisitions, or start a new raw image now.",
                            "Raw Image Resume Not Available",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Warning);

                        if (rawUnsupportedChoice != DialogResult.Yes)
                        {
                            throw new OperationCanceledException();
                        }

                        existingTargetMode = ExistingTargetMode.Overwrite;
                        operatorNotes.Add("Operator selected Start New for existing raw image target because raw-image resume is not permitted for physical-drive sources. Existing target image will be discarded and acquisition will restart from byte offset 0.");
                        return CopyPlanFactory.Create(
                            source,
                            target,
                            sourceOffsetBytes,
                            targetOffsetBytes,
                            existingTargetMode,
                            allowUnlockedSourceRead: false,
                            operatorNotes: operatorNotes,
                            stagedJobContextChanges: stagedChanges,
                            hashAlgorithms: hashAlgorithms);
                    }

                    var existingLengthText = FormatBytesForUi(existingLength);
                    var decision = PromptForExistingTargetDecision(
                        title: "Existing Raw Image",
                        prompt: $"The target raw image already exists.\n\nTarget:\n{target.Path}\n\nContinue from offset {existingLengthText} bytes, or delete the existing target image and start a new acquisition from byte offset 0?",
                        resumeLabel: "Continue",
                        overwriteLabel: "Start New");

                    if (decision == ExistingTargetDecision.Cancel)
                    {
                        throw new OperationCanceledException();
                    }

                    // Continuing uses the file length for both offsets. For example, a 10,000-byte
                    // file resumes reading the source at byte 10,000 and writing at byte 10,000.
                    if (decision == ExistingTargetDecision.Resume)
                    {
                        existingTargetMode = ExistingTargetMode.Resume;
                        sourceOffsetBytes = existingLength;
                        targetOffsetBytes = existingLength;
                        operatorNotes.Add($"Operator selected Continue for existing raw image target at offset {FormatBytesForUi(existingLength)} bytes.");
                    }
                    else
                    {
                        existingTargetMode = ExistingTargetMode.Overwrite;
                        operatorNotes.Add("Operator selected Start New for existing raw image target. Existing target image will be discarded and acquisition will restart from byte offset 0.");
                    }
                }
                else
                {
                    // Reached when the existing raw file is empty or longer than the source, so
                    // the only choices are overwrite or cancel.
                    var overwrite = MessageBox.Show(
                        this,
                        $"The target image file already exists and will be overwritten.\n\nTarget:\n{target.Path}\n\nContinue?",
                        "Confirm Image Overwrite",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning);

                    if (overwrite != DialogResult.Yes)
                    {
                        throw new OperationCanceledException();
                    }
                    existingTargetMode = ExistingTargetMode.Overwrite;
                    operatorNotes.Add("Operator selected Start New for existing raw image target. Existing target image will be discarded and acquisition will restart from byte offset 0.");
                }
            }
        }

        // A physical target always overwrites from an operator-chosen offset that defaults to 0. A
        // null from the prompt means it was cancelled and aborts the plan. Physical targets never
        // reach the existing-file branch above, which requires an image file.
        if (target.Kind == EndpointKind.PhysicalDrive)
        {
            var offset = PromptForOffset("Target Start Offset", "Enter target start offset in bytes:", 0);
            if (offset is null)
            {
                throw new OperationCanceledException();
            }

            targetOffsetBytes = offset.Value;
            existingTargetMode = ExistingTargetMode.Overwrite;
            operatorNotes.Add($"Operator selected physical target start offset {FormatBytesForUi(targetOffsetBytes)} bytes.");
        }

        // Staged job-context edits go only into a compressed image target whose normalized path
        // equals the path they were staged for; any other target gets null, so edits meant for one
        // image never land in another. A resumed target already holds them, and edits made since.
        if (target.Kind == EndpointKind.ImageFile
            && target.IsCompressedImage
            && existingTargetMode != ExistingTargetMode.Resume
            && string.Equals(NormalizePath(target.Path), NormalizePath(stagedJobContextTargetPath), StringComparison.OrdinalIgnoreCase)
            && stagedJobContextChanges.Count > 0)
        {
            // ToList copies the staged edits, so later changes to stagedJobContextChanges do not
            // alter this plan.
            stagedChanges = stagedJobContextChanges.ToList();
        }

        return CopyPlanFactory.Create(
            source,
            target,
            sourceOffsetBytes,
            targetOffsetBytes,
            existingTargetMode,
            allowUnlockedSourceRead: false,
            operatorNotes: operatorNotes,
            stagedJobContextChanges: stagedChanges,
            hashAlgorithms: hashAlgorithms);
    }

    /// <summary>
    /// Builds one side's endpoint from the current mode: read-only target, selected drive, or image
    /// path. Drive mode returns the list's endpoint object as it is. Image mode checks the
    /// extension, then either confirms that a source file exists and reads its logical size or
    /// creates a target's missing folder. A missing selection throws InvalidOperationException
    /// naming the side.
    /// </summary>
    private async Task<CopyEndpoint> ResolveEndpointAsync(bool isSource)
    {
        // Read-only mode takes precedence over the drive and image modes for the target and
        // returns a fixed endpoint with no file or device to inspect.
        if (!isSource && targetReadOnlyMode.Checked)
        {
            return new CopyEndpoint(
                EndpointKind.ReadOnlyTarget,
                "READ-ONLY",
                new DeviceIdentity("Read Only", string.Empty, string.Empty, 0, 512, "READ-ONLY", 0, false),
                IsCompressedImage: false);
        }

        var usesDrive = isSource ? sourceDriveMode.Checked : targetDriveMode.Checked;
        var driveList = isSource ? sourceDriveList : targetDriveList;
        var imagePath = isSource ? sourceImagePath : targetImagePath;

        if (usesDrive)
        {
            if (driveList.SelectedItem is not CopyEndpoint endpoint)
            {
                throw new InvalidOperationException($"Select a {(isSource ? "source" : "target")} physical drive.");
            }

            return endpoint;
        }

        if (string.IsNullOrWhiteSpace(imagePath.Text))
        {
            throw new InvalidOperationException($"Select a {(isSource ? "source" : "target")} image file.");
        }

        // The path is trimmed once, and the trimmed form is what File.Exists checks and what the
        // endpoint carries.
        var normalizedImagePath = imagePath.Text.Trim();
        var imageSize = 0L;
        var extension = Path.GetExtension(normalizedImagePath);

        var isImgcv2 = string.Equals(extension, ".imgcv2", StringComparison.OrdinalIgnoreCase);
        var isImgc = string.Equals(extension, ".imgc", StringComparison.OrdinalIgnoreCase);

        // Targets accept only .img or .imgcv2, compared case-insensitively. 'OUT.IMG' passes, but
        // .imgc, .iso or no extension is rejected.
        if (!isSource && !string.Equals(extension, ".img", StringComparison.OrdinalIgnoreCase) && !isImgcv2)
        {
            throw new InvalidOperationException("Target image output must use .img or .imgcv2.");
        }

        if (isSource)
        {
            if (!File.Exists(normalizedImagePath))
            {
                throw new FileNotFoundException("Source image file does not exist.", normalizedImagePath);
            }

            // ValidateStructureAsync runs first. An InvalidDataException from it or from the read
            // switches to salvage handling.
            if (isImgcv2)
            {
                var allowDamagedImageAsSource = false;
                Imgcv2InspectionResult inspection;
                try
                {
                    await Imgcv2MetadataReader.ValidateStructureAsync(normalizedImagePath);
                    inspection = await Imgcv2MetadataReader.ReadAsync(normalizedImagePath);
                    // A structurally valid image clears any earlier salvage allowance, so it never
                    // carries over to this source.
                    allowedDamagedSourcePath = null;
                    allowedDamagedSourceWarning = null;
                }
                catch (InvalidDataException)
                {
                    // The damaged file is inspected, and the operator is asked unless
                    // IsAllowedDamagedSourcePath already accepts the path. Refusing rethrows the
                    // original InvalidDataException. Accepting stores the full path and damage
                    // description for the note in BuildCopyPlanAsync.
                    var damagedInfo = await Imgcv2MetadataReader.InspectDamagedSourceAsync(normalizedImagePath);
                    if (!IsAllowedDamagedSourcePath(normalizedImagePath))
                    {
                        if (!PromptToSalvageDamagedImgcv2Source(normalizedImagePath, damagedInfo))
                        {
                            throw;
                        }

                        allowedDamagedSourcePath = Path.GetFullPath(normalizedImagePath);
                        allowedDamagedSourceWarning = damagedInfo.DamageDescription;
                    }

                    allowDamagedImageAsSource = true;
                    // The metadata is read again in salvage mode. An exception from this call
                    // leaves the method unhandled.
                    inspection = await Imgcv2MetadataReader.ReadAsync(normalizedImagePath);
                }

                // Incomplete means not in the Completed state or without a positive completion
                // footer offset. Such an image is rejected unless salvage was accepted.
                if (inspection.Header.CurrentState != Imgcv2ContainerState.Completed
                    || inspection.Header.CompletionFooterTrailerOffset <= 0)
                {
                    if (!allowDamagedImageAsSource)
                    {
                        throw new InvalidDataException("imgcv2 image is incomplete. Only completed imgcv2 images can be used as a source.");
                    }
                }

                // The capability checks apply in salvage mode too. A warning that does not block
                // reading is passed to WarnSourceCompatibilityIfNeeded instead of failing.
                if (!inspection.Capabilities.CanReadAsSource)
                {
                    throw new InvalidDataException(inspection.Capabilities.CompatibilityWarning ?? "This imgcv2 image requires unsupported features and cannot be used as a source.");
                }

                if (!string.IsNullOrWhiteSpace(inspection.Capabilities.CompatibilityWarning))
                {
                    WarnSourceCompatibilityIfNeeded(normalizedImagePath, inspection.Capabilities.CompatibilityWarning);
                }

                // The size comes from the header's logical image size, not from the container's
                // on-disk length.
                var imgcv2Size = inspection.Header.LogicalImageSizeBytes;
                var imgcv2Identity = new DeviceIdentity(Path.GetFileName(normalizedImagePath), string.Empty, string.Empty, imgcv2Size, 512, "IMAGE-IMGCV2", 0, false);
                return new CopyEndpoint(EndpointKind.ImageFile, normalizedImagePath, imgcv2Identity, IsCompressedImage: true, AllowDamagedImageAsSource: allowDamagedImageAsSource);
            }

            if (isImgc)
            {
                // Legacy and raw sources also clear the salvage allowance. A legacy container's
                // size is the logical byte count its inspection reports from records.
                allowedDamagedSourcePath = null;
                allowedDamagedSourceWarning = null;
                var imgcInspection = await LegacyImgcContainerReader.InspectAsync(normalizedImagePath);
                imageSize = imgcInspection.LogicalBytesFromRecords;
            }
            else
            {
                allowedDamagedSourcePath = null;
                allowedDamagedSourceWarning = null;
                // Any other source extension, such as .img, .iso, .bin or .dd, uses the file
                // length as its size.
                imageSize = new FileInfo(normalizedImagePath).Length;
            }
        }
        else
        {
            // Creates the target's folder ahead of the copy. imageSize stays 0 for targets because
            // there is nothing to measure yet.
            var directory = Path.GetDirectoryName(Path.GetFullPath(normalizedImagePath));
            if (!string.IsNullOrWhiteSpace(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }

        // The type label follows the extension. The final argument marks only .imgcv2 as
        // compressed, so a .imgc source is not flagged as compressed here.
        var identity = new DeviceIdentity(Path.GetFileName(normalizedImagePath), string.Empty, string.Empty, imageSize, 512, isImgcv2 ? "IMAGE-IMGCV2" : (isImgc ? "IMAGE-IMGC" : "IMAGE-RAW"), 0, false);
        return new CopyEndpoint(EndpointKind.ImageFile, normalizedImagePath, identity, isImgcv2);
    }

    /// <summary>
    /// Formats with group separators and no decimals in the current culture; for example, 1234567
    /// becomes '1,234,567' in en-US.
    /// </summary>
    private static string FormatBytesForUi(long bytes)
    {
        return bytes.ToString("N0", CultureInfo.CurrentCulture);
    }
}
