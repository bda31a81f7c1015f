/*
 * Provides a Windows Forms test window that writes stress and benchmark files into a user-chosen
 * folder. One operation runs at a time. The raw fill writes 1 MiB chunks of per-sector text until
 * it is cancelled, the disk fills or a write fails. The imgcv2 benchmark pushes three 2 GiB
 * synthetic profiles through Imgcv2WriteStream and logs their throughput. Both button handlers go
 * through StartOperationAsync, which owns the CancellationTokenSource that marks the window busy.
 * Worker code resumes off the UI thread, so progress and log updates are marshalled back with
 * BeginInvoke.
 */
using System.Diagnostics;
using System.Globalization;
using RawCopy.Core;
using RawCopy.Core.Imgcv2;

namespace RawCopy.App;

public sealed class TestMenuForm : Form
{
    private const int SectorSize = 512;
    /// <summary>
    /// One raw-fill chunk covers 2048 sectors of 512 bytes, so a progress update (every 64 MiB)
    /// comes after each 64 chunks.
    /// </summary>
    private const int RawChunkSize = 1024 * 1024;
    /// <summary>
    /// The benchmark writes 2 GiB of logical data per profile, which is 128 writes of the 16 MiB
    /// template.
    /// </summary>
    private const long BenchmarkLogicalSizeBytes = 2L * 1024 * 1024 * 1024;
    private const int BenchmarkChunkSize = 16 * 1024 * 1024;
    /// <summary>
    /// Progress is reported only when the running total is an exact multiple of this value, so
    /// chunk sizes must divide it evenly for updates to appear.
    /// </summary>
    private const long ProgressUpdateBytes = 64L * 1024 * 1024;
    private static readonly Color BackgroundColor = Color.FromArgb(11, 13, 18);
    private static readonly Color SurfaceColor = Color.FromArgb(20, 23, 30);
    private static readonly Color BorderColor = Color.FromArgb(54, 61, 74);
    private static readonly Color AccentColor = Color.FromArgb(56, 189, 248);
    private static readonly Color TextPrimaryColor = Color.FromArgb(238, 242, 247);
    private static readonly Color TextMutedColor = Color.FromArgb(148, 163, 184);
    private readonly AppSettingsStore settingsStore;
    private readonly Label titleLabel;
    private readonly Label folderCaptionLabel;
    private readonly TextBox folderPathTextBox;
    private readonly Label fileCaptionLabel;
    private readonly TextBox filePathTextBox;
    private readonly Label stateCaptionLabel;
    private readonly Label stateValueLabel;
    private readonly Label writtenCaptionLabel;
    private readonly Label writtenValueLabel;
    private readonly Button selectFolderButton;
    private readonly Button sectorFillButton;
    private readonly Button benchmarkButton;
    private readonly Button cancelButton;
    private readonly TextBox logTextBox;
    /// <summary>
    /// Non-null exactly while an operation runs; UpdateButtons and the cancel and closing handlers
    /// read it as the busy flag.
    /// </summary>
    private CancellationTokenSource? currentWork;
    private Task? currentTask;
    private string? selectedFolder;

    public TestMenuForm(AppSettingsStore settingsStore)
    {
        this.settingsStore = settingsStore;
        this.titleLabel = new Label
        {
            Text = "Test Menu",
            AutoSize = true
        };
        this.folderCaptionLabel = new Label
        {
            Text = "Selected folder",
            AutoSize = true
        };
        this.folderPathTextBox = new TextBox
        {
            ReadOnly = true
        };
        this.fileCaptionLabel = new Label
        {
            Text = "Current file",
            AutoSize = true
        };
        this.filePathTextBox = new TextBox
        {
            ReadOnly = true
        };
        this.stateCaptionLabel = new Label
        {
            Text = "State",
            AutoSize = true
        };
        this.stateValueLabel = new Label
        {
            Text = "Idle",
            AutoSize = true
        };
        this.writtenCaptionLabel = new Label
        {
            Text = "Written",
            AutoSize = true
        };
        this.writtenValueLabel = new Label
        {
            Text = "0.0 MB",
            AutoSize = true
        };
        this.selectFolderButton = new Button
        {
            Text = "Select Folder"
        };
        this.sectorFillButton = new Button
        {
            Text = "Fill Raw File"
        };
        this.benchmarkButton = new Button
        {
            Text = "Benchmark imgcv2"
        };
        this.cancelButton = new Button
        {
            Text = "Cancel"
        };
        this.logTextBox = new TextBox
        {
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            ReadOnly = true,
            BorderStyle = BorderStyle.FixedSingle,
            Font = new Font("Consolas", 9.5F, FontStyle.Regular, GraphicsUnit.Point)
        };

        this.Text = AppIdentity.TestMenuWindowTitle;
        this.BackColor = BackgroundColor;
        this.ForeColor = TextPrimaryColor;
        this.Font = new Font("Segoe UI", 10F, FontStyle.Regular, GraphicsUnit.Point);
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = FitToWorkingArea(new Size(980, 720));
        MinimumSize = new Size(860, 620);
        FormBorderStyle = FormBorderStyle.Sizable;

        ConfigureTextBox(folderPathTextBox);
        ConfigureTextBox(filePathTextBox);
        ConfigureTextBox(logTextBox, true);
        ConfigureButton(selectFolderButton);
        ConfigureButton(sectorFillButton);
        ConfigureButton(benchmarkButton, true);
        ConfigureButton(cancelButton, false, true);

        Controls.AddRange(
        [
            titleLabel,
            folderCaptionLabel,
            folderPathTextBox,
            fileCaptionLabel,
            filePathTextBox,
            stateCaptionLabel,
            stateValueLabel,
            writtenCaptionLabel,
            writtenValueLabel,
            selectFolderButton,
            sectorFillButton,
            benchmarkButton,
            cancelButton,
            logTextBox
        ]);

        selectFolderButton.Click += (_, _) => SelectFolder();
        sectorFillButton.Click += async (_, _) => await StartSectorFillAsync();
        benchmarkButton.Click += async (_, _) => await StartBenchmarkAsync();
        cancelButton.Click += (_, _) => currentWork?.Cancel();
        FormClosing += OnFormClosing;
        Resize += (_, _) => LayoutControls();

        // A remembered folder is restored without checking that it still exists;
        // EnsureFolderSelected checks that before any run.
        string? rememberedFolder = settingsStore.GetLastTargetDirectory();
        if (!string.IsNullOrWhiteSpace(rememberedFolder))
        {
            this.selectedFolder = rememberedFolder;
            this.folderPathTextBox.Text = rememberedFolder;
        }

        LayoutControls();
        UpdateButtons();
    }

    private static Size FitToWorkingArea(Size preferred)
    {
        // Without a primary screen the preferred size is its own bound, so no clamping happens.
        Rectangle workingArea = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, preferred.Width, preferred.Height);
        // Each dimension is clamped on its own. For example, a 1280x600 working area turns the
        // requested 980x720 into 980x600.
        return new Size(Math.Min(preferred.Width, workingArea.Width), Math.Min(preferred.Height, workingArea.Height));
    }

    /// <summary>
    /// Stacks the labels and text boxes from the top, lets the log fill the middle, and
    /// right-aligns four 150-pixel buttons along the bottom edge. At a client width of 980 the
    /// buttons start at x = 334, 494, 654 and 814.
    /// </summary>
    private void LayoutControls()
    {
        titleLabel.Location = new Point(16, 16);
        int currentTop = titleLabel.Bottom + 18;
        int contentWidth = ClientSize.Width - 32;

        folderCaptionLabel.Location = new Point(16, currentTop);
        folderPathTextBox.SetBounds(16, folderCaptionLabel.Bottom + 6, contentWidth, 34);

        fileCaptionLabel.Location = new Point(16, folderPathTextBox.Bottom + 12);
        filePathTextBox.SetBounds(16, fileCaptionLabel.Bottom + 6, contentWidth, 34);

        stateCaptionLabel.Location = new Point(16, filePathTextBox.Bottom + 14);
        stateValueLabel.Location = new Point(stateCaptionLabel.Right + 12, stateCaptionLabel.Top);
        writtenCaptionLabel.Location = new Point(16, stateCaptionLabel.Bottom + 8);
        writtenValueLabel.Location = new Point(writtenCaptionLabel.Right + 12, writtenCaptionLabel.Top);

        int actionsTop = writtenCaptionLabel.Bottom + 18;
        int buttonsTop = ClientSize.Height - 16 - 38;

        // The log keeps a height of at least 120 pixels even when the window is too short, so it
        // may then overlap the buttons.
        logTextBox.SetBounds(16, actionsTop, contentWidth, Math.Max(120, buttonsTop - actionsTop - 12));

        cancelButton.SetBounds(ClientSize.Width - 16 - 150, buttonsTop, 150, 38);
        benchmarkButton.SetBounds(cancelButton.Left - 10 - 150, buttonsTop, 150, 38);
        sectorFillButton.SetBounds(benchmarkButton.Left - 10 - 150, buttonsTop, 150, 38);
        selectFolderButton.SetBounds(sectorFillButton.Left - 10 - 150, buttonsTop, 150, 38);
    }

    private static void ConfigureTextBox(TextBox textBox, bool isLog = false)
    {
        textBox.BackColor = SurfaceColor;
        textBox.ForeColor = TextPrimaryColor;
        textBox.BorderStyle = BorderStyle.FixedSingle;
        if (isLog)
        {
            textBox.WordWrap = false;
        }
    }

    private static void ConfigureButton(Button button, bool accent = false, bool isDanger = false)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 1;
        // The danger style takes precedence over accent; the cancel button is the only one passed
        // as danger.
        button.FlatAppearance.BorderColor = isDanger
            ? Color.FromArgb(185, 28, 28)
            : accent
                ? AccentColor
                : BorderColor;
        button.UseVisualStyleBackColor = false;
        button.BackColor = isDanger
            ? Color.FromArgb(127, 29, 29)
            : accent
                ? AccentColor
                : SurfaceColor;
        button.ForeColor = accent ? Color.Black : TextPrimaryColor;
    }

    private async Task StartSectorFillAsync()
    {
        if (!EnsureFolderSelected())
        {
            return;
        }

        // The lambda runs only after StartOperationAsync has created currentWork, so reading its
        // token here is valid.
        await StartOperationAsync(() => RunSectorWriterAsync(selectedFolder!, currentWork!.Token));
    }

    private async Task StartBenchmarkAsync()
    {
        if (!EnsureFolderSelected())
        {
            return;
        }

        await StartOperationAsync(() => RunImgcv2BenchmarkAsync(selectedFolder!, currentWork!.Token));
    }

    /// <summary>
    /// A second request while an operation is running is ignored. Otherwise the token source is
    /// created before the operation is invoked, so the operation can read it. Awaiting with
    /// ConfigureAwait(true) lets the finally block touch controls on the UI thread.
    /// </summary>
    private async Task StartOperationAsync(Func<Task> operation)
    {
        if (currentWork is not null)
        {
            return;
        }

        currentWork = new CancellationTokenSource();
        UpdateButtons();
        currentTask = operation();

        try
        {
            await currentTask.ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // A cancelled or full benchmark has already logged where it stopped.
        }
        catch (Exception exception)
        {
            // This catches exceptions that the operations let through, such as a benchmark I/O
            // error other than a full disk.
            AppendLog($"Test operation failed: {exception.Message}");
            UpdateProgress(0, "Failed");
        }
        finally
        {
            currentTask = null;
            // The token source is disposed only after the task has finished, so the operation
            // never holds a disposed token.
            currentWork.Dispose();
            currentWork = null;
            UpdateButtons();
        }
    }

    private bool EnsureFolderSelected()
    {
        // A non-blank path is not enough; the folder must also exist on disk right now.
        if (!string.IsNullOrWhiteSpace(selectedFolder) && Directory.Exists(selectedFolder))
        {
            return true;
        }

        MessageBox.Show(
            this,
            "Select an existing folder first.",
            "Folder Required",
            MessageBoxButtons.OK,
            MessageBoxIcon.Warning);
        return false;
    }

    /// <summary>
    /// Appends sectors until the token is cancelled or a write throws; every outcome is logged here
    /// and not rethrown, so StartOperationAsync always sees this task complete normally.
    /// </summary>
    private async Task RunSectorWriterAsync(string folder, CancellationToken cancellationToken)
    {
        string outputPath = CreateUniqueOutputPath(folder, "sector-fill", ".bin");
        filePathTextBox.Text = outputPath;
        UpdateProgress(0, "Writing raw sector test file...");
        AppendLog($"Starting raw sector-fill test: {outputPath}");

        byte[] buffer = new byte[RawChunkSize];
        long nextSectorNumber = 0;
        long bytesWritten = 0;
        try
        {
            // CreateNew makes the open fail if a file already exists at the path, even one created
            // after CreateUniqueOutputPath checked.
            FileStream stream = new(outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read, RawChunkSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
            using (stream)
            {
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    FillSectorTextChunk(buffer, ref nextSectorNumber, true);
                    // After ConfigureAwait(false) the loop continues off the UI thread, which is
                    // why only the marshalling UpdateProgress and AppendLog are called afterwards.
                    await stream.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
                    bytesWritten += buffer.Length;
                    if (bytesWritten % ProgressUpdateBytes == 0)
                    {
                        UpdateProgress(bytesWritten, $"Writing raw sector test file... {FormatMegabytes(bytesWritten)}");
                    }
                }
            }
        }
        catch (OperationCanceledException)
        {
            UpdateProgress(bytesWritten, $"Cancelled after {FormatMegabytes(bytesWritten)}");
            AppendLog($"Raw sector-fill test cancelled after {FormatMegabytes(bytesWritten)}.");
        }
        catch (IOException exception) when (IsDiskFull(exception))
        {
            UpdateProgress(bytesWritten, $"Stopped: destination is out of space after {FormatMegabytes(bytesWritten)}");
            AppendLog($"Raw sector-fill test stopped because the destination filled after {FormatMegabytes(bytesWritten)}.");
        }
        catch (Exception exception)
        {
            UpdateProgress(bytesWritten, $"Failed after {FormatMegabytes(bytesWritten)}");
            AppendLog($"Raw sector-fill test failed after {FormatMegabytes(bytesWritten)}: {exception.Message}");
        }
    }

    private async Task RunImgcv2BenchmarkAsync(string folder, CancellationToken cancellationToken)
    {
        AppendLog("Starting imgcv2 benchmark set.");
        // Each template is built once and the same 16 MiB buffer is written repeatedly; the zero
        // template stays all zero bytes from allocation.
        byte[] zeroTemplate = new byte[BenchmarkChunkSize];
        byte[] randomTemplate = new byte[BenchmarkChunkSize];
        long randomSectorNumber = 0;
        ulong seededRandomState = 0xC0FFEE1234567890UL;
        // The random template is seeded with a fixed value, so every run writes the same byte
        // sequence.
        FillPseudoRandomChunk(randomTemplate, ref randomSectorNumber, ref seededRandomState);
        byte[] compressibleTemplate = new byte[BenchmarkChunkSize];
        long compressibleSectorNumber = 0;
        ulong compressibleRandomState = 0;
        FillCompressibleSectorChunk(compressibleTemplate, ref compressibleSectorNumber, ref compressibleRandomState);

        // Each case but the last resumes on the UI thread, because the next case sets the path
        // text box directly.
        await RunBenchmarkCaseAsync(folder, "zero", zeroTemplate, cancellationToken).ConfigureAwait(true);
        // These checks stop the next profile from starting when cancellation arrives after the
        // previous profile's last write.
        cancellationToken.ThrowIfCancellationRequested();
        await RunBenchmarkCaseAsync(folder, "random", randomTemplate, cancellationToken).ConfigureAwait(true);
        cancellationToken.ThrowIfCancellationRequested();
        await RunBenchmarkCaseAsync(folder, "compressible-sectortext", compressibleTemplate, cancellationToken).ConfigureAwait(false);
        AppendLog("imgcv2 benchmark set completed.");
        UpdateProgress(0, "Benchmark complete.");
    }

    /// <summary>
    /// Writes one profile to a new .imgcv2 file with a fake 2 GiB source, finalizes the image with
    /// timing data and logs the speed. A cancel is rethrown and a full disk is turned into
    /// OperationCanceledException, so the remaining profiles are skipped and StartOperationAsync
    /// does not report a failure.
    /// </summary>
    private async Task RunBenchmarkCaseAsync(string folder, string profileName, byte[] template, CancellationToken cancellationToken)
    {
        string outputPath = CreateUniqueOutputPath(folder, "benchmark-" + profileName, ".imgcv2");
        filePathTextBox.Text = outputPath;
        UpdateProgress(0, $"Benchmarking {profileName}...");
        AppendLog($"Starting imgcv2 benchmark: {profileName} -> {outputPath}");
        CopyEndpoint source = CreateBenchmarkSource(profileName);
        CopyEndpoint target = CreateBenchmarkTarget(outputPath);
        CopyPlan plan = CopyPlanFactory.Create(source, target, 0, 0, ExistingTargetMode.CreateNew, allowUnlockedSourceRead: false);
        long bytesWritten = 0;
        DateTimeOffset startedUtc = DateTimeOffset.UtcNow;
        Stopwatch stopwatch = Stopwatch.StartNew();

        try
        {
            FileStream stream = new(
                outputPath,
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.Read,
                BenchmarkChunkSize,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            // The stacked usings dispose the writer first and the underlying FileStream after it.
            using (stream)
            await using (Imgcv2WriteStream writer = await Imgcv2WriteStream.CreateAsync(stream, plan, BenchmarkLogicalSizeBytes, cancellationToken).ConfigureAwait(false))
            {
                writer.AddLogEntry(new CopyLogEntry(startedUtc, $"Test-menu benchmark profile: {profileName}."));
                while (bytesWritten < BenchmarkLogicalSizeBytes)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // With a 2 GiB total and a 16 MiB template every request is the full 16 MiB.
                    // The int cast is bounded by the template length.
                    int requested = (int)Math.Min(template.Length, BenchmarkLogicalSizeBytes - bytesWritten);
                    await writer.WriteAsync(template.AsMemory(0, requested), cancellationToken).ConfigureAwait(false);
                    bytesWritten += requested;
                    // The second condition still reports the final total when it is not a multiple
                    // of 64 MiB. With the current sizes updates fall on every fourth write.
                    if (bytesWritten % ProgressUpdateBytes == 0 || bytesWritten == BenchmarkLogicalSizeBytes)
                    {
                        UpdateProgress(bytesWritten, $"Benchmarking {profileName}... {FormatMegabytes(bytesWritten)}");
                    }
                }

                DateTimeOffset stoppedUtc = DateTimeOffset.UtcNow;
                stopwatch.Stop();
                CopyCompletionInfo completion = CreateBenchmarkCompletion(startedUtc, stoppedUtc, bytesWritten, stopwatch.Elapsed);
                await writer.FinalizeAsync(completion, cancellationToken).ConfigureAwait(false);

                // The file length is read after finalization, so the on-disk size is logged next
                // to the logical write speed.
                long outputFileBytes = new FileInfo(outputPath).Length;
                // For example, 2048 MiB in 8 seconds gives 256 MiB/s. The 0.001-second floor
                // avoids dividing by zero.
                double mibPerSecond = (bytesWritten / 1048576.0) / Math.Max(0.001, stopwatch.Elapsed.TotalSeconds);
                AppendLog(string.Format(CultureInfo.CurrentCulture, "{0}: {1:N1} MiB/s logical write speed, output {2}, elapsed {3:mm\\:ss}", profileName, mibPerSecond, FormatMegabytes(outputFileBytes), stopwatch.Elapsed));
                UpdateProgress(bytesWritten, $"Completed {profileName}: {mibPerSecond:N1} MiB/s");
            }
        }
        catch (OperationCanceledException)
        {
            stopwatch.Stop();
            AppendLog($"Benchmark '{profileName}' cancelled after {FormatMegabytes(bytesWritten)}.");
            UpdateProgress(bytesWritten, $"Cancelled during {profileName}");
            throw;
        }
        catch (IOException exception) when (IsDiskFull(exception))
        {
            stopwatch.Stop();
            AppendLog($"{profileName}: stopped because the destination filled after {FormatMegabytes(bytesWritten)}.");
            UpdateProgress(bytesWritten, $"Destination full during {profileName}");
            // The original IOException is kept as the inner exception.
            throw new OperationCanceledException("Benchmark stopped because the destination filled.", exception, cancellationToken);
        }
    }

    /// <summary>
    /// Describes a synthetic physical-drive source named after the profile, with the 2 GiB
    /// benchmark size and 512-byte sectors, so CopyPlanFactory can build a plan without a real
    /// device.
    /// </summary>
    private static CopyEndpoint CreateBenchmarkSource(string profileName)
    {

        return new CopyEndpoint(
            EndpointKind.PhysicalDrive,
            $"benchmark://{profileName}",
            new DeviceIdentity(
                profileName,
                string.Empty,
                string.Empty,
                BenchmarkLogicalSizeBytes,
                SectorSize,
                "TEST",
                0,
                false),
            false);
    }

    private static CopyEndpoint CreateBenchmarkTarget(string path)
    {
        return new CopyEndpoint(
            EndpointKind.ImageFile,
            path,
            new DeviceIdentity(
                Path.GetFileName(path),
                string.Empty,
                string.Empty,
                0,
                SectorSize,
                "IMAGE-IMGCV2",
                0,
                false),
            true);
    }

    private static CopyCompletionInfo CreateBenchmarkCompletion(
        DateTimeOffset startedUtc,
        DateTimeOffset stoppedUtc,
        long bytesWritten,
        TimeSpan elapsed)
    {
        // Zero bytes or a non-positive elapsed time gives a rate of 0. Otherwise 2 GiB in 8
        // seconds gives 268435456 bytes per second.
        double averageBytesPerSecond = bytesWritten <= 0 || elapsed <= TimeSpan.Zero
            ? 0
            : bytesWritten / elapsed.TotalSeconds;
        return new CopyCompletionInfo(
            CopyCompletionStatus.Completed,
            startedUtc,
            stoppedUtc,
            elapsed,
            elapsed,
            TimeSpan.Zero,
            bytesWritten,
            bytesWritten,
            averageBytesPerSecond,
            averageBytesPerSecond,
            null);
    }

    /// <summary>
    /// Zeroes the chunk and advances the sector counter as if the zeros had been written. 16 MiB
    /// advances it by 32768.
    /// </summary>
    private static void FillZeroChunk(Span<byte> destination, ref long sectorNumber, ref ulong randomState)
    {
        destination.Clear();
        sectorNumber += destination.Length / SectorSize;
    }

    /// <summary>
    /// Each 512-byte sector holds its ASCII number, such as "sector 42", then a space, and zeros
    /// for the rest. This makes the data highly repetitive but still unique per sector. The clear
    /// keeps the bytes after the text at zero.
    /// </summary>
    private static void FillCompressibleSectorChunk(Span<byte> destination, ref long sectorNumber, ref ulong randomState)
    {
        destination.Clear();
        int sectorCount = destination.Length / SectorSize;
        for (int index = 0; index < sectorCount; index++)
        {
            Span<byte> sector = destination.Slice(index * SectorSize, SectorSize);
            string text = $"sector {sectorNumber}";
            int written = System.Text.Encoding.ASCII.GetBytes(text.AsSpan(), sector);
            // The terminator is written only when the text leaves room in the sector.
            if (written < sector.Length)
            {
                sector[written] = 0x20;
            }

            sectorNumber++;
        }
    }

    /// <summary>
    /// Fills each byte from the low 8 bits of a 64-bit xorshift state with shifts 13, 7 and 17. The
    /// state is updated in place, so a later call continues the same sequence. A zero state would
    /// stay zero and produce only zero bytes.
    /// </summary>
    private static void FillPseudoRandomChunk(Span<byte> destination, ref long sectorNumber, ref ulong randomState)
    {
        for (int index = 0; index < destination.Length; index++)
        {
            randomState ^= randomState << 13;
            randomState ^= randomState >> 7;
            randomState ^= randomState << 17;
            destination[index] = (byte)randomState;
        }

        sectorNumber += destination.Length / SectorSize;
    }

    /// <summary>
    /// Uses the same layout as the compressible filler but ends each sector's text with a newline.
    /// The counter carries across calls, so consecutive 1 MiB chunks number their sectors 0–2047,
    /// 2048–4095, and so on.
    /// </summary>
    private static void FillSectorTextChunk(byte[] buffer, ref long nextSectorNumber, bool clearFirst)
    {
        if (clearFirst)
        {
            Array.Clear(buffer, 0, buffer.Length);
        }

        int sectorCount = buffer.Length / SectorSize;
        for (int index = 0; index < sectorCount; index++)
        {
            Span<byte> sector = buffer.AsSpan(index * SectorSize, SectorSize);
            string text = $"sector {nextSectorNumber}";
            int written = System.Text.Encoding.ASCII.GetBytes(text.AsSpan(), sector);
            if (written < sector.Length)
            {
                sector[written] = (byte)'\n';
            }

            nextSectorNumber++;
        }
    }

    private void SelectFolder()
    {
        using FolderBrowserDialog dialog = new()
        {
            Description = "Select the destination folder for test artifacts.",
            ShowNewFolderButton = true,
            SelectedPath = selectedFolder ?? settingsStore.GetLastTargetDirectory() ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };

        if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(dialog.SelectedPath))
        {
            return;
        }

        selectedFolder = dialog.SelectedPath;
        folderPathTextBox.Text = selectedFolder;
        // The choice is saved so the next window opens with the same folder.
        settingsStore.SetLastTargetDirectory(selectedFolder);
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        bool busy = currentWork is not null;
        selectFolderButton.Enabled = !busy;
        // The run buttons need only a non-blank folder here; the folder's existence is checked
        // when a run starts.
        sectorFillButton.Enabled = !busy && !string.IsNullOrWhiteSpace(selectedFolder);
        benchmarkButton.Enabled = !busy && !string.IsNullOrWhiteSpace(selectedFolder);
        cancelButton.Enabled = busy;
    }

    /// <summary>
    /// Requests cancellation of a running operation and lets the window close without waiting for
    /// the task to stop.
    /// </summary>
    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        if (currentWork is null)
        {
            return;
        }

        currentWork.Cancel();
    }

    private void UpdateProgress(long bytesWritten, string state)
    {
        // Off the UI thread the call re-posts itself with BeginInvoke and returns at once, so the
        // writer is never blocked on the UI.
        if (InvokeRequired)
        {
            BeginInvoke(new Action<long, string>(UpdateProgress), bytesWritten, state);
            return;
        }

        stateValueLabel.Text = state;
        writtenValueLabel.Text = FormatMegabytes(bytesWritten);
    }

    private void AppendLog(string line)
    {
        if (InvokeRequired)
        {
            BeginInvoke(new Action<string>(AppendLog), line);
            return;
        }

        // Each line is prefixed with local time and offset, formatted with the current culture.
        string timestamp = DateTimeOffset.Now
            .ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.CurrentCulture);
        logTextBox.AppendText($"{timestamp}   {line}{Environment.NewLine}");
    }

    private static string FormatMegabytes(long bytes)
    {
        // Divides by 1048576, so the "MB" shown is mebibytes. For example, 67108864 bytes shows as
        // "64.0 MB", with the current culture's separators.
        return string.Format(CultureInfo.CurrentCulture, "{0:N1} MB", bytes / 1048576.0);
    }

    private static bool IsDiskFull(IOException exception)
    {
        // Only the low 16 bits of HResult are compared, and the two listed codes are treated as a
        // full destination.
        int errorCode = exception.HResult & 0xFFFF;
        return errorCode is 112 or 39;
    }

    private static string CreateUniqueOutputPath(string folder, string stem, string extension)
    {
        // The name has one-second resolution. A second file with the same stem in the same second
        // gets "-1", then "-2", before the extension.
        string baseName = $"{stem}-{DateTime.Now:yyyyMMdd-HHmmss}";
        string path = Path.Combine(folder, baseName + extension);
        int suffix = 1;
        while (File.Exists(path))
        {
            path = Path.Combine(folder, $"{baseName}-{suffix}{extension}");
            suffix++;
        }

        return path;
    }
}
