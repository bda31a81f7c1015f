/*
 * Runs one copy job from the main window. It resolves the source and target endpoints, builds a
 * plan, and asks for confirmation when the target is a physical drive. It then resets the shared
 * session fields: the cancellation source, the current plan, the completion info and the freeze
 * and lock flags. After that it hands the plan to the copy engine, which reports progress and log
 * entries back through Progress<T> callbacks. If the source volume cannot be locked and the user
 * agrees, the same plan is retried with unlocked source reads allowed. On every exit path, the
 * finally block clears the per-run fields and restores the idle UI.
 */
using RawCopy.Core;
using RawCopy.Core.Imgcv2;
using RawCopy.Win32.Devices;

namespace RawCopy.App;

public sealed partial class MainForm : Form
{
    private enum ExistingTargetDecision
    {
        Cancel,
        Resume,
        Overwrite
    }

    internal enum UiCaptureScenario
    {
        Startup,
        SourceImgcv2Selected,
        RunActiveReadOnly,
        RunCompletedImgcv2
    }

    private enum WorkflowStep
    {
        Source,
        Target,
        Run
    }

    private async Task StartSimpleWorkflowAsync()
    {
        // This is set only after the user accepts a copy without a source lock. It lives outside
        // the retry loop, so the next attempt carries AllowUnlockedSourceRead = true and the
        // lock-failure catch filter no longer matches it.
        var sourceLockAlreadyFailed = false;
        try
        {
            // If either endpoint or the plan throws here, no session field has been touched yet,
            // but the general catch and the finally block still run.
            CopyEndpoint source = await ResolveEndpointAsync(isSource: true);
            CopyEndpoint target = await ResolveEndpointAsync(isSource: false);

            var copyPlan = await BuildCopyPlanAsync(source, target);
            // Only a physical-drive target gets this prompt. Answering Cancel returns before any
            // session state changes, while the finally block still releases the busy state.
            if (target.Kind == EndpointKind.PhysicalDrive &&
                MessageBox.Show(
                    this,
                    "All data on the target drive will be overwritten.\n\nTarget:\n" + target.DetailedDisplayName + "\n\nContinue?",
                    "Confirm Target Overwrite",
                    MessageBoxButtons.OKCancel,
                    MessageBoxIcon.Warning) != DialogResult.OK)
            {
                statusLabel.Text = "Copy cancelled before start.";
                AddLogLine(statusLabel.Text);
                return;
            }

            currentCopy = new CancellationTokenSource();
            currentExecutionPlan = copyPlan;
            // Both completion-info values are cleared so that the value read back from the factory
            // after ExecuteAsync can only come from this run.
            lastCompletionInfo = null;
            endpointStreamFactory.LastCompletionInfo = null;
            lastCompletedPlan = null;
            hashSelectionLocked = true;
            sessionFrozenAfterCompletion = false;
            ToggleBusyState(true);
            progressBar.Value = 0;
            ClearLog();
            ResetSpeedTracking();
            lastProgressStatusLine = null;
            statusLabel.Text = IsImgcv2Path(source.Path)
                ? "Preparing copy and validating .imgcv2 source..."
                : "Preparing copy and locking volumes...";
            AddLogLine($"Mode: {copyPlan.Kind}");
            if (copyPlan.SourceOffsetBytes > 0 || copyPlan.TargetOffsetBytes > 0)
            {
                AddLogLine($"Offsets: source {FormatBytesForUi(copyPlan.SourceOffsetBytes)} bytes, target {FormatBytesForUi(copyPlan.TargetOffsetBytes)} bytes.");
            }

            if (copyPlan.ExistingTargetMode == ExistingTargetMode.Resume)
            {
                AddLogLine("Resuming existing target.");
            }

            AddLogLine(statusLabel.Text);

            // Progress<T> runs this callback on the synchronization context captured when it is
            // constructed here.
            var progress = new Progress<CopyProgress>(update =>
            {
                if (update.ResetSpeedWindow)
                {
                    ResetSpeedTracking();
                }

                // The bar is scaled to thousandths and clamped at 1000; a TotalBytes of 0 or less
                // shows 0 instead of dividing by zero. For example, 300 of 1200 bytes gives
                // Round(300 * 1000.0 / 1200) = 250.
                var scaled = update.TotalBytes <= 0
                    ? 0
                    : (int)Math.Min(1000, Math.Round(update.BytesCompleted * 1000.0 / update.TotalBytes));
                progressBar.Value = scaled;
                // The speed is sampled from the bytes of the current phase, not the whole job.
                // ResetSpeedWindow restarts that window when a phase begins.
                statusLabel.Text = BuildProgressStatus(update, RecordSpeedSample(update.PhaseBytesCompleted));
                lastProgressStatusLine = statusLabel.Text;
            });
            var logProgress = new Progress<CopyLogEntry>(AddLogEntry);
            while (true)
            {
                // The record `with` expression builds this attempt's plan from the resolved one,
                // changing only the unlocked-read flag. That flag is false on the first pass.
                var attemptPlan = copyPlan with { AllowUnlockedSourceRead = sourceLockAlreadyFailed };

                // Each attempt gets a fresh controller. copyStoppingForResume is cleared so that,
                // after ExecuteAsync returns, it tells a pause-for-resume apart from a finished
                // copy.
                executionController = new CopyExecutionController();
                copyStoppingForResume = false;

                try
                {
                    await copyEngine.ExecuteAsync(
                        attemptPlan,
                        progress,
                        logProgress,
                        executionController,
                        currentCopy.Token);

                    lastCompletionInfo = endpointStreamFactory.LastCompletionInfo;
                    lastCompletedPlan = attemptPlan;
                    LogFinalProgressStatusIfAvailable();
                    statusLabel.Text = copyStoppingForResume
                        ? "Copy stopped for resume later."
                        : "Copy complete.";
                    // A run stopped for resume leaves the session unfrozen. For .imgcv2 targets it
                    // also leaves the container in the Writing state with the tag still editable,
                    // instead of Completed with append-only notes.
                    sessionFrozenAfterCompletion = !copyStoppingForResume;
                    UpdateSelectionSummary();

                    if (target.IsCompressedImage)
                    {
                        SetCurrentJobContextState(
                            target.Path,
                            currentJobTag,
                            currentJobNotes,
                            copyStoppingForResume ? Imgcv2ContainerState.Writing : Imgcv2ContainerState.Completed,
                            supported: true,
                            tagEditable: copyStoppingForResume,
                            notesAppendOnly: !copyStoppingForResume);
                    }
                    break;
                }
                catch (VolumeLockException exception) when (exception.IsSource && !attemptPlan.AllowUnlockedSourceRead)
                {
                    if (!PromptToContinueWithoutSourceLock(exception))
                    {
                        statusLabel.Text = "Copy aborted after source lock failure.";
                        AddLogLine(statusLabel.Text);
                        return;
                    }

                    sourceLockAlreadyFailed = true;
                    AddLogLine("User confirmed non-locked source copy. Resulting image is inconsistent and not guaranteed to represent a single point in time.");
                    statusLabel.Text = "Retrying without source lock...";
                    AddLogLine(statusLabel.Text);
                }
            }
        }
        catch (OperationCanceledException)
        {
            LogFinalProgressStatusIfAvailable();
            statusLabel.Text = "Copy cancelled.";
            AddLogLine(statusLabel.Text);
        }
        catch (Exception exception)
        {
            LogFinalProgressStatusIfAvailable();
            // Device I/O failures carry their own status line and operator message. Every other
            // exception shows its plain Message.
            if (exception is PhysicalDeviceIoException physicalDeviceIoException)
            {
                statusLabel.Text = physicalDeviceIoException.StatusText;
                AddLogLine(statusLabel.Text);
                MessageBox.Show(
                    this,
                    physicalDeviceIoException.BuildOperatorMessage(),
                    "Copy Failed",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            else
            {
                statusLabel.Text = $"Copy failed: {exception.Message}";
                AddLogLine(statusLabel.Text);
                MessageBox.Show(
                    this,
                    exception.Message,
                    "Copy Failed",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }
        finally
        {
            // The null-conditional dispose covers failures that happen before the cancellation
            // source was created. The job context is refreshed only after the busy state has been
            // released.
            executionController = null;
            currentExecutionPlan = null;
            copyStoppingForResume = false;
            pauseButton.Text = "Pause";
            currentCopy?.Dispose();
            currentCopy = null;
            ToggleBusyState(false);
            await RefreshJobContextStateAsync();
        }
    }
}
