/*
 * Runs the main window's step-by-step copy workflow. It covers choosing the source and target,
 * moving between the Source, Target and Run cards, enabling controls around a running copy, and
 * building the selection and completion summaries. The source and target handlers reset hash and
 * damaged-source state and refresh the summary. Unless suppressWorkflowAdvance is set, they also
 * move activeStep forward once that side is configured. Two modal dialogs built in code ask for a
 * target write offset and for how to treat an existing target. Job Tag and Notes edits all pass
 * through ApplyJobContextChangeAsync, which sends them to a running copy, writes them into an
 * existing target file, or stages them for a target not yet created.
 */
using System.Globalization;
using RawCopy.Core;
using RawCopy.Core.Imgcv2;

namespace RawCopy.App;

public sealed partial class MainForm : Form
{
    /// <summary>
    /// Turns an optional hash policy into hash flags. A null policy or a disabled one gives None;
    /// otherwise the policy's Algorithms value is parsed by CopyHashingSession.
    /// </summary>
    private static CopyHashAlgorithm ParseHashAlgorithms(Imgcv2HashPolicyMetadata? hashPolicy)
    {
        // When hashPolicy is null, `?.` yields null, and null is not equal to true, so the null
        // case takes this early return with no separate check.
        if (hashPolicy?.Enabled != true)
        {
            return CopyHashAlgorithm.None;
        }

        return CopyHashingSession.ParseAlgorithms(hashPolicy.Algorithms);
    }

    /// <summary>
    /// Shows a modal offset prompt and returns the parsed non-negative byte offset, or null if the
    /// user cancels. Invalid input keeps the prompt open through the loop at the end.
    /// </summary>
    private long? PromptForOffset(string title, string prompt, long initialValue)
    {
        const string helpText = "This is the byte position on the TARGET physical drive where writing will begin.\r\n\r\nFor almost all uses, 0 is the only sane value. Set a non-zero offset only if you have a very specific reason to start writing with an offset on the target device.";
        var labelWidth = 500;
        // The prompt and help heights are measured with word wrap at the fixed 500-pixel width, so
        // long text gets enough rows; the +4 adds a small margin.
        var labelHeight = TextRenderer.MeasureText(prompt, Font, new Size(labelWidth, int.MaxValue), TextFormatFlags.WordBreak).Height + 4;
        var helpHeight = TextRenderer.MeasureText(helpText, Font, new Size(labelWidth, int.MaxValue), TextFormatFlags.WordBreak).Height + 4;
        // Each button width is its caption width plus 26 pixels of padding, and never less than
        // 90.
        var okWidth = Math.Max(90, TextRenderer.MeasureText("OK", Font, new Size(int.MaxValue, 30), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter).Width + 26);
        var cancelWidth = Math.Max(90, TextRenderer.MeasureText("Cancel", Font, new Size(int.MaxValue, 30), TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter).Width + 26);
        var clientWidth = 528;
        // The height stacks a 14 top margin, the prompt, an 8 gap, about 26 for the text box, a 10
        // gap, the help, a 14 gap, the 30-pixel button row and a 14 bottom margin. With
        // labelHeight 20 and helpHeight 60 the total is 196.
        var clientHeight = 14 + labelHeight + 8 + 26 + 10 + helpHeight + 14 + 30 + 14;

        using var dialog = new Form
        {
            Text = title,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ClientSize = new Size(clientWidth, clientHeight),
            BackColor = BackgroundColor,
            ForeColor = TextPrimaryColor,
            Font = Font
        };

        var label = new Label
        {
            Left = 14,
            Top = 14,
            Width = labelWidth,
            Height = labelHeight,
            Text = prompt,
            ForeColor = TextPrimaryColor,
            BackColor = BackgroundColor
        };

        var textBox = new TextBox
        {
            Left = 14,
            Top = label.Bottom + 8,
            Width = labelWidth,
            Text = initialValue.ToString("N0", CultureInfo.CurrentCulture)
        };

        var helpLabel = new Label
        {
            Left = 14,
            Top = textBox.Bottom + 10,
            Width = labelWidth,
            Height = helpHeight,
            Text = helpText,
            ForeColor = TextMutedColor,
            BackColor = BackgroundColor
        };

        var okButton = new Button { Text = "OK", DialogResult = DialogResult.OK, Width = okWidth, Height = 30 };
        var cancelButton = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = cancelWidth, Height = 30 };
        // The buttons are pinned to the bottom-right corner: Cancel sits 14 pixels in from the
        // right and bottom edges, and OK sits 10 pixels to its left.
        cancelButton.Left = dialog.ClientSize.Width - 14 - cancelButton.Width;
        cancelButton.Top = dialog.ClientSize.Height - 14 - cancelButton.Height;
        okButton.Left = cancelButton.Left - 10 - okButton.Width;
        okButton.Top = cancelButton.Top;

        dialog.Controls.Add(label);
        dialog.Controls.Add(textBox);
        dialog.Controls.Add(helpLabel);
        dialog.Controls.Add(okButton);
        dialog.Controls.Add(cancelButton);
        dialog.AcceptButton = okButton;
        dialog.CancelButton = cancelButton;

        // The same dialog instance is shown again after each failed parse. A modal form closed
        // through a DialogResult button is hidden, not disposed; `using` disposes it only when the
        // method returns.
        while (dialog.ShowDialog(this) == DialogResult.OK)
        {
            // The number styles allow thousands separators but no leading sign or surrounding
            // whitespace, so "-5" and " 5" fail TryParse. Values beyond the long range also fail.
            if (long.TryParse(textBox.Text, NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var parsed) && parsed >= 0)
            {
                return parsed;
            }

            MessageBox.Show(dialog, "Enter a non-negative byte offset using your system number format.", title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            textBox.SelectAll();
            textBox.Focus();
        }

        // Reached when the dialog closes any way other than OK: the Cancel button, Escape, or the
        // close box.
        return null;
    }

    /// <summary>
    /// Asks whether an existing target should be resumed, overwritten or left alone, and returns
    /// the choice. The caller supplies the two action captions, and the dialog widens to fit them.
    /// </summary>
    private ExistingTargetDecision PromptForExistingTargetDecision(string title, string prompt, string resumeLabel, string overwriteLabel)
    {
        var promptHeight = TextRenderer.MeasureText(prompt, Font, new Size(532, int.MaxValue), TextFormatFlags.WordBreak).Height + 8;
        var textFlags = TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter;
        var resumeWidth = Math.Max(100, TextRenderer.MeasureText(resumeLabel, Font, new Size(int.MaxValue, 30), textFlags).Width + 26);
        var overwriteWidth = Math.Max(100, TextRenderer.MeasureText(overwriteLabel, Font, new Size(int.MaxValue, 30), textFlags).Width + 26);
        var cancelWidth = Math.Max(100, TextRenderer.MeasureText("Cancel", Font, new Size(int.MaxValue, 30), textFlags).Width + 26);
        // This is the three button widths plus two 10-pixel gaps. The dialog grows beyond 560 only
        // when this total plus 28 pixels of side margins needs more room.
        var buttonTotalWidth = resumeWidth + overwriteWidth + cancelWidth + 20;
        var clientWidth = Math.Max(560, buttonTotalWidth + 28);
        var clientHeight = 14 + promptHeight + 18 + 30 + 14;

        using var dialog = new Form
        {
            Text = title,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            ShowInTaskbar = false,
            ClientSize = new Size(clientWidth, clientHeight),
            BackColor = BackgroundColor,
            ForeColor = TextPrimaryColor,
            Font = Font
        };

        var promptLabel = new Label
        {
            Left = 14,
            Top = 14,
            Width = 532,
            Height = promptHeight,
            Text = prompt,
            ForeColor = TextPrimaryColor,
            BackColor = BackgroundColor
        };

        var buttonsTop = promptLabel.Bottom + 18;
        // The buttons are right-aligned as a group, each starting 10 pixels after the previous
        // one's Right. With a client width of 560 and three 100-pixel buttons, the total is 320
        // and the buttons start at 226, 336 and 446, ending at 546.
        var firstButtonLeft = dialog.ClientSize.Width - 14 - buttonTotalWidth;
        // Yes and No only carry the Resume and Overwrite choices out of the dialog; the switch at
        // the end translates them.
        var resumeButton = new Button
        {
            Text = resumeLabel,
            Left = firstButtonLeft,
            Top = buttonsTop,
            Width = resumeWidth,
            Height = 30,
            DialogResult = DialogResult.Yes
        };
        var overwriteButton = new Button
        {
            Text = overwriteLabel,
            Left = resumeButton.Right + 10,
            Top = buttonsTop,
            Width = overwriteWidth,
            Height = 30,
            DialogResult = DialogResult.No
        };
        var cancelButton = new Button
        {
            Text = "Cancel",
            Left = overwriteButton.Right + 10,
            Top = buttonsTop,
            Width = cancelWidth,
            Height = 30,
            DialogResult = DialogResult.Cancel
        };

        dialog.Controls.Add(promptLabel);
        dialog.Controls.Add(resumeButton);
        dialog.Controls.Add(overwriteButton);
        dialog.Controls.Add(cancelButton);
        // Enter picks Resume, and Escape maps to the Cancel button.
        dialog.AcceptButton = resumeButton;
        dialog.CancelButton = cancelButton;

        // Any result other than Yes or No, including closing the window, counts as Cancel.
        return dialog.ShowDialog(this) switch
        {
            DialogResult.Yes => ExistingTargetDecision.Resume,
            DialogResult.No => ExistingTargetDecision.Overwrite,
            _ => ExistingTargetDecision.Cancel
        };
    }

    /// <summary>
    /// Shows only the input controls that belong to each side's checked mode and restyles all five
    /// mode toggles. It then lays the form out again and refreshes the summary and job context
    /// state for the new modes.
    /// </summary>
    private void SyncModeState()
    {
        sourceDriveList.Visible = sourceDriveMode.Checked;
        sourceImagePath.Visible = sourceImageMode.Checked;
        browseSourceButton.Visible = sourceImageMode.Checked;
        targetDriveList.Visible = targetDriveMode.Checked;
        targetImagePath.Visible = targetImageMode.Checked;
        browseTargetButton.Visible = targetImageMode.Checked;

        UpdateModeToggleStyle(sourceDriveMode);
        UpdateModeToggleStyle(sourceImageMode);
        UpdateModeToggleStyle(targetDriveMode);
        UpdateModeToggleStyle(targetImageMode);
        UpdateModeToggleStyle(targetReadOnlyMode);
        PerformLayout();

        UpdateSelectionSummary();
        RefreshJobContextStateAsync();
    }

    /// <summary>
    /// Each call adds new Click handlers to the card and to every trigger control, and none are
    /// removed, so all of them activate the same step.
    /// </summary>
    private void WireStepActivation(Control card, WorkflowStep step, params Control[] triggers)
    {
        card.Click += (_, _) => ActivateStep(step);
        foreach (var trigger in triggers)
        {
            trigger.Click += (_, _) => ActivateStep(step);
        }
    }

    /// <summary>
    /// Ignored while a copy is running or when the step is already active, so clicks during a copy
    /// never change the layout. Any step other than Source or Target scrolls runCard into view.
    /// </summary>
    private void ActivateStep(WorkflowStep step)
    {
        if (currentCopy is not null || activeStep == step)
        {
            return;
        }

        activeStep = step;
        PerformLayout();
        EnsureStepVisible(step switch
        {
            WorkflowStep.Source => sourceCard,
            WorkflowStep.Target => targetCard,
            _ => runCard
        });
    }

    /// <summary>
    /// Clears the damaged-source allowance and hash lock left from the previous source before
    /// refreshing the summary. It then moves to the Target step once a source is configured.
    /// </summary>
    private void OnSourceChanged()
    {
        ResetDamagedSourceAllowanceIfNeeded();
        UnlockHashSelectionForNewWorkflow();
        UpdateSelectionSummary();
        if (!suppressWorkflowAdvance && IsSourceConfigured())
        {
            ActivateStep(WorkflowStep.Target);
        }
    }

    /// <summary>
    /// Performs the same resets as OnSourceChanged but never moves the active step, so editing the
    /// path text leaves the user on the current card.
    /// </summary>
    private void OnSourcePathEdited()
    {
        ResetDamagedSourceAllowanceIfNeeded();
        UnlockHashSelectionForNewWorkflow();
        UpdateSelectionSummary();
    }

    /// <summary>
    /// Also refreshes the job context state, because Job Tag and Notes are tied to the selected
    /// target file path, as ApplyJobContextChangeAsync shows. It moves to Run once the target is
    /// configured.
    /// </summary>
    private void OnTargetChanged()
    {
        UnlockHashSelectionForNewWorkflow();
        UpdateSelectionSummary();
        RefreshJobContextStateAsync();
        if (!suppressWorkflowAdvance && IsTargetConfigured())
        {
            ActivateStep(WorkflowStep.Run);
        }
    }

    private void OnTargetPathEdited()
    {
        UnlockHashSelectionForNewWorkflow();
        UpdateSelectionSummary();
        RefreshJobContextStateAsync();
    }

    /// <summary>
    /// Advances to Run only when the target is not in drive mode; in drive mode this handler never
    /// advances. Read-only mode always counts as configured, so switching to it advances at once
    /// unless suppressed.
    /// </summary>
    private void OnTargetModeChanged()
    {
        SyncModeState();
        UnlockHashSelectionForNewWorkflow();
        UpdateSelectionSummary();
        RefreshJobContextStateAsync();
        if (!suppressWorkflowAdvance && !targetDriveMode.Checked && IsTargetConfigured())
        {
            ActivateStep(WorkflowStep.Run);
        }
    }

    /// <summary>
    /// A drive source counts only when the selected item is a CopyEndpoint. An image source counts
    /// as soon as the path is not blank; the file's existence is not checked here.
    /// </summary>
    private bool IsSourceConfigured()
    {
        return sourceDriveMode.Checked
            ? sourceDriveList.SelectedItem is CopyEndpoint
            : !string.IsNullOrWhiteSpace(sourceImagePath.Text);
    }

    /// <summary>
    /// Read-only mode writes no output, so it counts as configured whatever the drive list or path
    /// holds.
    /// </summary>
    private bool IsTargetConfigured()
    {
        if (targetReadOnlyMode.Checked)
            return true;
        return targetDriveMode.Checked
            ? targetDriveList.SelectedItem is CopyEndpoint
            : !string.IsNullOrWhiteSpace(targetImagePath.Text);
    }

    private void ToggleBusyState(bool isBusy)
    {
        refreshDrivesButton.Enabled = !isBusy;
        // interactionLocked is true only after a completed session has frozen and no copy is
        // running. While busy, isBusy alone disables the selection controls.
        var interactionLocked = sessionFrozenAfterCompletion && !isBusy;
        refreshDrivesButton.Enabled = !isBusy && !interactionLocked;
        browseSourceButton.Enabled = !isBusy && !interactionLocked && sourceImageMode.Checked;
        // Metadata viewing ignores the frozen lock, so after completion it stays available
        // whenever the source is an .imgcv2 path.
        viewSourceMetadataButton.Enabled = !isBusy && sourceImageMode.Checked && IsImgcv2Path(sourceImagePath.Text);
        browseTargetButton.Enabled = !isBusy && !interactionLocked && targetImageMode.Checked;
        sourceDriveList.Enabled = !isBusy && !interactionLocked && sourceDriveMode.Checked;
        targetDriveList.Enabled = !isBusy && !interactionLocked && targetDriveMode.Checked;
        sourceImagePath.Enabled = !isBusy && !interactionLocked && sourceImageMode.Checked;
        targetImagePath.Enabled = !isBusy && !interactionLocked && targetImageMode.Checked;
        sourceDriveMode.Enabled = !isBusy && !interactionLocked;
        sourceImageMode.Enabled = !isBusy && !interactionLocked;
        targetDriveMode.Enabled = !isBusy && !interactionLocked;
        targetImageMode.Enabled = !isBusy && !interactionLocked;
        targetReadOnlyMode.Enabled = !isBusy && !interactionLocked;
        // The hash checkboxes are also held disabled by hashSelectionLocked, on top of the busy
        // and frozen conditions.
        var hashControlsEnabled = !isBusy && !interactionLocked && !hashSelectionLocked;
        hashMd5CheckBox.Enabled = hashControlsEnabled;
        hashSha1CheckBox.Enabled = hashControlsEnabled;
        hashSha256CheckBox.Enabled = hashControlsEnabled;
        hashSha512CheckBox.Enabled = hashControlsEnabled;
        // Start is unavailable while busy or frozen, and Exit is shown only in the frozen, idle
        // state.
        startButton.Enabled = !isBusy && !interactionLocked;
        UpdateStartButtonAppearance(isBusy);
        exitButton.Enabled = !isBusy;
        pauseButton.Enabled = isBusy;
        // Stop is not offered for a read-only run; only Pause and Cancel apply to that kind of run.
        stopButton.Enabled = isBusy && currentExecutionPlan?.Kind != TransferKind.ReadOnly;
        cancelButton.Enabled = isBusy;
        cancelButton.Visible = isBusy;
        pauseButton.Visible = isBusy;
        stopButton.Visible = isBusy;
        exitButton.Visible = !isBusy && sessionFrozenAfterCompletion;
        UpdateJobContextControls();
        PerformLayout();
    }
    /// <summary>
    /// Builds the three-line summary, or the full completion report once the session is frozen and
    /// completion info exists. It also colours each side's state label and sets tooltips carrying
    /// the longer details text.
    /// </summary>
    private void UpdateSelectionSummary()
    {
        var sourceText = DescribeCurrentSelection(isSource: true);
        var targetText = DescribeCurrentSelection(isSource: false);
        var hashText = CopyHashingSession.FormatAlgorithms(GetSelectedHashAlgorithms());
        selectionSummaryLabel.Text = sessionFrozenAfterCompletion && lastCompletionInfo is not null
            ? BuildCompletionSummaryText(sourceText, targetText, hashText, lastCompletionInfo)
            : $"Source: {sourceText}\r\nTarget: {targetText}\r\nHashes: {hashText}";

        var sourceState = IsSourceConfigured() ? "✓ Selected  " + sourceText : "Pending selection";
        var targetState = IsTargetConfigured() ? "✓ Selected  " + targetText : "Pending selection";
        sourceSelectionStateLabel.Text = sourceState;
        targetSelectionStateLabel.Text = targetState;
        var sourceConfigured = IsSourceConfigured();
        var targetConfigured = IsTargetConfigured();
        // Each side's state label uses a fixed colour when that side is configured and
        // TextMutedColor otherwise.
        sourceSelectionStateLabel.ForeColor = sourceConfigured ? Color.FromArgb(74, 222, 128) : TextMutedColor;
        targetSelectionStateLabel.ForeColor = targetConfigured ? Color.FromArgb(74, 222, 128) : TextMutedColor;
        var sourceDetails = GetSelectionDetails(isSource: true);
        var targetDetails = GetSelectionDetails(isSource: false);

        toolTip.SetToolTip(sourceDriveList, sourceDetails);
        toolTip.SetToolTip(targetDriveList, targetDetails);
        toolTip.SetToolTip(sourceSelectionStateLabel, sourceDetails);
        toolTip.SetToolTip(targetSelectionStateLabel, targetDetails);
    }

    /// <summary>
    /// Returns the tooltip text for one side. A read-only target gets a fixed message, a drive gets
    /// the endpoint's DetailedDisplayName, and an image gets its full path.
    /// </summary>
    private string GetSelectionDetails(bool isSource)
    {
        if (!isSource && targetReadOnlyMode.Checked)
            return "Read Only  (no output written)";
        var isDriveMode = isSource ? sourceDriveMode.Checked : targetDriveMode.Checked;
        var combo = isSource ? sourceDriveList : targetDriveList;
        var imagePath = isSource ? sourceImagePath.Text.Trim() : targetImagePath.Text.Trim();

        if (isDriveMode)
        {
            return combo.SelectedItem is not CopyEndpoint endpoint
                ? "No physical drive selected."
                : endpoint.DetailedDisplayName;
        }

        if (string.IsNullOrWhiteSpace(imagePath))
            return "No image file selected.";

        // Relative path text is resolved to an absolute path before it is shown and before the
        // damaged-source check compares it.
        var fullPath = Path.GetFullPath(imagePath);
        // A source path marked as an allowed damaged .imgcv2 gets a salvage suffix, so the tooltip
        // shows that salvage mode is in effect.
        if (isSource && IsAllowedDamagedSourcePath(fullPath))
        {
            return $"{fullPath}  [Damaged imgcv2 salvage]";
        }

        return fullPath;
    }

    /// <summary>
    /// The report lines are joined with Environment.NewLine. The Output line holds the completion
    /// output path or a read-only note, and it is left out when neither applies.
    /// </summary>
    private string BuildCompletionSummaryText(string sourceText, string targetText, string hashText, CopyCompletionInfo completion)
    {
        var lines = new List<string>
        {
            "Completed",
            $"Source: {sourceText}",
            $"Target: {targetText}",
            $"Bytes copied: {FormatBytesForUi(completion.BytesCompleted)}",
            $"Elapsed: {FormatDuration(completion.ActiveCopyElapsed)}",
            $"Average speed: {FormatRate(completion.AverageBytesPerSecond)}",
            $"Hashes: {hashText}"
        };

        var outputPath = TryGetCompletionOutputPath();
        if (outputPath is not null)
        {
            lines.Add($"Output: {outputPath}");
        }
        else if (lastCompletedPlan?.Kind == TransferKind.ReadOnly)
        {
            lines.Add("Output: No image written (Read Only)");
        }

        // Each computed digest is appended as a line of the algorithm name followed by its hex
        // digest.
        if (completion.HashSummary is not null)
        {
            foreach (var result in completion.HashSummary.Results)
            {
                lines.Add($"{CopyHashingSession.FormatAlgorithms(result.Algorithm)}: {result.HexDigest}");
            }
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Checks the extension and that the file exists before reading metadata. It then opens the
    /// metadata dialog on its Summary tab and shows any read error as a warning.
    /// </summary>
    private async Task ViewSourceMetadataAsync()
    {
        var imagePath = sourceImagePath.Text.Trim();
        if (!IsImgcv2Path(imagePath))
        {
            MessageBox.Show(this, "Select an .imgcv2 source image first.", "View Metadata", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        if (!File.Exists(imagePath))
        {
            MessageBox.Show(this, "The selected .imgcv2 file does not exist.", "View Metadata", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            UseWaitCursor = true;
            var inspection = await Imgcv2MetadataReader.ReadAsync(imagePath);
            // The wait cursor is cleared before the modal dialog opens and again in the catch
            // block, so neither a success nor a failed read leaves it set.
            UseWaitCursor = false;
            using var dialog = new Imgcv2MetadataDialog(imagePath, inspection, settingsStore, Imgcv2MetadataDialog.Tab.Summary);
            dialog.ShowDialog(this);
        }
        catch (Exception ex)
        {
            UseWaitCursor = false;
            MessageBox.Show(this, ex.Message, "imgcv2 Metadata", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Does nothing when the dialog is cancelled or the notes are unchanged. The comparison is
    /// ordinal, so a change in letter case alone still counts as an edit.
    /// </summary>
    private async Task OpenJobNotesAsync()
    {
        if (!IsImgcv2JobContextAvailable())
        {
            ShowJobContextInfo();
            return;
        }

        using var dialog = new JobNotesDialog(currentJobNotes, currentJobNotesAppendOnly);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        if (string.Equals(dialog.ResultingNotes, currentJobNotes, StringComparison.Ordinal))
        {
            return;
        }

        // The old tag and notes are captured before applying, because the change updates
        // currentJobTag and currentJobNotes and the log line needs both the before and after
        // values.
        var oldTag = currentJobTag;
        var oldNotes = currentJobNotes;
        // The tag is kept as it is. The request is marked as a post-completion annotation when the
        // current container state is Completed.
        var request = new JobContextChangeRequest(
            DateTimeOffset.UtcNow,
            currentJobTag,
            dialog.ResultingNotes,
            ImportedFromPreStart: false,
            IsPostCompletionAnnotation: currentJobContextState == Imgcv2ContainerState.Completed,
            StateAtCommit: GetJobContextCommitState());
        try
        {
            await ApplyJobContextChangeAsync(request);
            LogJobContextChangeToUi(oldTag, currentJobTag, oldNotes, currentJobNotes);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Job Notes", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
    private void ShowJobContextInfo()
    {
        MessageBox.Show(this, currentJobContextInfoMessage, "Job Tag and Notes", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Commits the text box tag when editing ends. suppressJobContextEvents stops the programmatic
    /// text resets below from calling back into this method.
    /// </summary>
    private async Task CommitJobTagAsync()
    {
        if (suppressJobContextEvents || !IsImgcv2JobContextAvailable())
        {
            return;
        }

        var requestedTag = jobTagTextBox.Text ?? string.Empty;
        // When the tag cannot be edited, a changed value is put back to the stored tag and the
        // explanation is shown; an unchanged value is simply ignored.
        if (!currentJobTagEditable)
        {
            if (!string.Equals(requestedTag, currentJobTag, StringComparison.Ordinal))
            {
                suppressJobContextEvents = true;
                jobTagTextBox.Text = currentJobTag;
                suppressJobContextEvents = false;
                ShowJobContextInfo();
            }

            return;
        }

        if (string.Equals(requestedTag, currentJobTag, StringComparison.Ordinal))
        {
            return;
        }

        var oldTag = currentJobTag;
        var oldNotes = currentJobNotes;
        var request = new JobContextChangeRequest(
            DateTimeOffset.UtcNow,
            requestedTag,
            currentJobNotes,
            ImportedFromPreStart: false,
            IsPostCompletionAnnotation: currentJobContextState == Imgcv2ContainerState.Completed,
            StateAtCommit: GetJobContextCommitState());
        try
        {
            await ApplyJobContextChangeAsync(request);
            LogJobContextChangeToUi(oldTag, currentJobTag, oldNotes, currentJobNotes);
        }
        catch (Exception ex)
        {
            // On failure the box goes back to the stored tag, so the UI never shows a tag that was
            // not applied.
            suppressJobContextEvents = true;
            jobTagTextBox.Text = currentJobTag;
            suppressJobContextEvents = false;
            MessageBox.Show(this, ex.Message, "Job Tag", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }
    /// <summary>
    /// Routes a change to one of three places: a running copy's controller, an existing target
    /// file, or a staged list for a target not yet created. It throws when no .imgcv2 target is
    /// selected or the running session cannot take live updates.
    /// </summary>
    private async Task ApplyJobContextChangeAsync(JobContextChangeRequest request)
    {
        var targetPath = GetSelectedImgcv2TargetPath();
        if (string.IsNullOrWhiteSpace(targetPath))
        {
            throw new InvalidOperationException("Select an .imgcv2 target image first.");
        }

        if (currentCopy is not null)
        {
            if (executionController is null || !executionController.SupportsLiveJobContext)
            {
                throw new InvalidOperationException("The current copy session does not support live Job Tag / Notes updates.");
            }

            await executionController.ApplyJobContextChangeAsync(request);
            // A request carrying Unknown as its state is shown as Writing after a
            // live update, so the UI never shows an unset state during a running copy.
            var stateAfterUpdate = request.StateAtCommit == Imgcv2ContainerState.Unknown
                ? Imgcv2ContainerState.Writing
                : request.StateAtCommit;
            SetCurrentJobContextState(targetPath, request.Tag, request.Notes, stateAfterUpdate, supported: true, tagEditable: true, notesAppendOnly: false);
            UpdateJobContextControls();
            return;
        }

        if (File.Exists(targetPath))
        {
            // When the editor returns null, the stored job context state is left as it was and
            // only the controls are refreshed.
            var entry = await Imgcv2JobContextEditor.ApplyChangeAsync(targetPath, request);
            if (entry is not null)
            {
                var inspection = await Imgcv2MetadataReader.ReadAsync(targetPath);
                // Supported and editable both come from whether the file allows job context edits
                // or completed-image annotation. Notes become append-only whenever completed-image
                // annotation is allowed.
                SetCurrentJobContextState(
                    targetPath,
                    entry.CurrentTag,
                    entry.CurrentNotes,
                    inspection.Header.CurrentState,
                    inspection.Capabilities.CanEditJobContext || inspection.Capabilities.CanAnnotateCompletedImage,
                    inspection.Capabilities.CanEditJobContext || inspection.Capabilities.CanAnnotateCompletedImage,
                    inspection.Capabilities.CanAnnotateCompletedImage);
            }

            UpdateJobContextControls();
            return;
        }

        // Staged changes belong to a single target path, compared case-insensitively after
        // NormalizePath. Switching from one target file to another discards the earlier staged
        // changes before this request is added.
        if (!string.Equals(NormalizePath(targetPath), NormalizePath(stagedJobContextTargetPath), StringComparison.OrdinalIgnoreCase))
        {
            stagedJobContextTargetPath = targetPath;
            stagedJobContextChanges.Clear();
        }

        // Staged entries are marked as imported before start and recorded as Writing, because the
        // container will be Writing by the time they are written into the new file.
        stagedJobContextChanges.Add(request with { ImportedFromPreStart = true, StateAtCommit = Imgcv2ContainerState.Writing });

        SetCurrentJobContextState(targetPath, request.Tag, request.Notes, Imgcv2ContainerState.Writing, supported: true, tagEditable: true, notesAppendOnly: false);
        // Tells the user that staged tag and notes are written into the new target file only when
        // imaging starts.
        currentJobContextInfoMessage = "Job Tag and Notes will be stored inside the TARGET .imgcv2 file when imaging starts. If you only need to add or review notes for an existing .imgcv2, open that file as the TARGET and leave Source empty.";
        UpdateJobContextControls();
    }
}
