/*
 * Drives the real main window, the test menu and some private static formatters of MainForm
 * through reflection. Each window test runs its body on one shared STA thread through OnUi. The
 * constructor gives each test instance its own temporary folder and points XDG_DATA_HOME and
 * RAWCOPY_STUB_DRIVES inside it. Inside OnUi a test builds the window with NewWindow, sets private
 * fields through F, clicks buttons, and waits with Pump, which processes messages until the
 * awaited status or field value appears. Results are then checked from the files and imgcv2
 * containers written to that folder.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using RawCopy.App;
using RawCopy.Core;
using RawCopy.Core.Imgcv2;
using RawCopy.Win32.Devices;
using RawCopy.Win32.Imaging;

namespace RawCopy.Tests;

/// <summary>
/// The main window made as Program makes it (after the EULA is accepted through the settings
/// store), driven on its own STA thread with its fields set and its buttons clicked. It needs a
/// display: run under xvfb-run. Mono's WinForms keeps one UI thread at a time and the tests set
/// process-wide variables, so nothing else runs beside them.
/// </summary>
[Collection(nameof(MainFormTests))]
public sealed class MainFormTests : IDisposable
{
    /// <summary>
    /// The status label text that every successful copy test waits for with Pump.
    /// </summary>
    private const string Complete = "Copy complete.";
    /// <summary>
    /// Unique for each test instance, because xUnit builds a new instance per test, so no two tests
    /// share files; Dispose deletes it with all its contents.
    /// </summary>
    private readonly string directory = Path.Combine(Path.GetTempPath(), "rawcopy-window-" + Guid.NewGuid().ToString("N"));

    public MainFormTests()
    {
        // Created up front so RAWCOPY_STUB_DRIVES names an existing folder even in tests that add
        // no drive.
        Directory.CreateDirectory(Path.Combine(directory, "drives"));
        // These variables are process-wide, which is one reason the collection runs without
        // parallelism.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(directory, "settings"));
        Environment.SetEnvironmentVariable("RAWCOPY_STUB_DRIVES", Path.Combine(directory, "drives"));
    }

    public void Dispose() => Directory.Delete(directory, recursive: true);

    private string P(string name) => Path.Combine(directory, name);

    private string RandomFile(string name, int bytes)
    {
        var data = new byte[bytes];
        // Seeding with the size makes the content repeatable: two calls with the same size write
        // the same bytes.
        new Random(bytes).NextBytes(data);
        File.WriteAllBytes(P(name), data);
        return P(name);
    }

    /// <summary>
    /// Mono's WinForms posts every async continuation to the first thread that made a control, so
    /// all the window tests run on one STA thread that lives as long as the test process.
    /// </summary>
    private static readonly BlockingCollection<Action> UiWork = StartUiThread();

    /// <summary>
    /// The returned queue is the only way to reach the thread; nothing calls CompleteAdding, so the
    /// thread lives until the process ends.
    /// </summary>
    private static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            // Runs queued actions one at a time in the order they were added, and blocks while the
            // queue is empty.
            foreach (var action in work.GetConsumingEnumerable())
            {
                action();
            }
        })
        {
            // Background, so the endless loop does not keep the test process alive.
            IsBackground = true
        };
        // The apartment state has to be set before Start, and WinForms controls need STA.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    /// <summary>
    /// Queues body on the UI thread, blocks until it ends, and rethrows any failure wrapped in a
    /// new exception. It must not be called from the UI thread itself: the queued action could only
    /// run after the current one, so Wait would never return.
    /// </summary>
    private static void OnUi(Action body)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        UiWork.Add(() =>
        {
            try
            {
                body();
            }
            catch (Exception exception)
            {
                // Caught rather than left to escape, because an unhandled exception would end the
                // only consumer thread and with it the process.
                failure = exception;
            }
            finally
            {
                // In finally so the waiting caller wakes even when body throws.
                done.Set();
            }
        });
        done.Wait();
        if (failure is not null)
        {
            throw new Exception("UI thread failed", failure);
        }
    }

    private static MainForm NewWindow()
    {
        var settings = new AppSettingsStore();
        settings.AcceptEula();
        // Confirms the acceptance was stored before the window, which depends on it, is built.
        Assert.True(settings.IsEulaAccepted());
        var factory = new EndpointStreamFactory();
        // The same factory goes to both the engine and the window. autoRefreshOnLoad makes the
        // drive list fill after Show, which the drive test waits for.
        var form = new MainForm(new PhysicalDriveCatalog(), new CopyEngine(factory), factory, settings, autoRefreshOnLoad: true);
        form.Show();
        return form;
    }

    /// <summary>
    /// Reads a private instance field by name. A misspelt name throws NullReferenceException from
    /// GetField's null result. A null reference-type value still comes back as null despite the
    /// `!`, which the nullable reads below rely on; for a value type such as bool, a null would
    /// fail the unboxing cast.
    /// </summary>
    private static T F<T>(MainForm form, string name) =>
        (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;

    /// <summary>
    /// Invokes a private static MainForm method and returns its boxed result.
    /// </summary>
    private static object? Call(string name, params object?[] args) =>
        typeof(MainForm).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, args);

    /// <summary>
    /// Polls done while pumping messages, so continuations posted to this UI thread can run.
    /// Without DoEvents the awaited work could not advance while the thread waits here. Fails after
    /// the given seconds (default 20); when a form is passed, the message adds the status label and
    /// the session log.
    /// </summary>
    private static void Pump(Func<bool> done, MainForm? form = null, int seconds = 20)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(seconds), "timed out waiting for the window" + (form is null ? string.Empty : ": " + Status(form) + Environment.NewLine + F<TextBox>(form, "sessionLogBox").Text));
            Application.DoEvents();
            Thread.Sleep(5);
        }
    }

    private static string Status(MainForm form) => F<Label>(form, "statusLabel").Text;

    private static void Click(MainForm form, string button) => F<Button>(form, button).PerformClick();

    /// <summary>
    /// What clicking the Run card does: the run card opens, and with it its buttons.
    /// </summary>
    private static void ShowRunStep(MainForm form)
    {
        // WorkflowStep is a private nested enum, so its Run value is built with Enum.Parse and
        // passed boxed.
        var step = typeof(MainForm).GetNestedType("WorkflowStep", BindingFlags.NonPublic)!;
        typeof(MainForm).GetMethod("ActivateStep", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, new[] { Enum.Parse(step, "Run") });
        Application.DoEvents();
    }

    /// <summary>
    /// Sets an image-file source, then either a read-only target (when target is null) or an
    /// image-file target, and opens the Run step so its buttons can be clicked.
    /// </summary>
    private static void SetPaths(MainForm form, string source, string? target)
    {
        F<RadioButton>(form, "sourceImageMode").Checked = true;
        F<TextBox>(form, "sourceImagePath").Text = source;
        if (target is null)
        {
            F<RadioButton>(form, "targetReadOnlyMode").Checked = true;
            ShowRunStep(form);
            return;
        }

        F<RadioButton>(form, "targetImageMode").Checked = true;
        F<TextBox>(form, "targetImagePath").Text = target;
        ShowRunStep(form);
    }

    [Fact]
    public void ImageCopiesToRawImageWithHashAndOpensItsFolder()
    {
        // 2 MiB of seeded bytes.
        var source = RandomFile("source.img", 2 * 1024 * 1024);
        var shellLog = P("shell.log");
        Environment.SetEnvironmentVariable("RAWCOPY_STUB_SHELL_LOG", shellLog);
        // Puts the repository's stubs folder first on PATH, so programs in it are found before any
        // others; the test then watches the file named by RAWCOPY_STUB_SHELL_LOG.
        Environment.SetEnvironmentVariable("PATH", Path.Combine(RepositoryRoot(), "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        OnUi(() =>
        {
            using var form = NewWindow();
            SetPaths(form, source, P("copy.img"));
            F<CheckBox>(form, "hashSha256CheckBox").Checked = true;
            Click(form, "startButton");
            Pump(() => Status(form) == Complete, form);

            var summary = F<Label>(form, "selectionSummaryLabel").Text;
            using var sha = System.Security.Cryptography.SHA256.Create();
            // Lowercase hex of the source's SHA-256; the comparison ignores case in any event.
            Assert.Contains("SHA-256: " + Convert.ToHexString(sha.ComputeHash(File.ReadAllBytes(source))).ToLowerInvariant(), summary, StringComparison.OrdinalIgnoreCase);
            Assert.Contains("Output: " + P("copy.img"), summary);
            // Formatted in the current culture, so the expected percentage uses the same decimal
            // separator as the window's log.
            Assert.Contains(100.0.ToString("0.0") + "%", F<TextBox>(form, "sessionLogBox").Text);

            Click(form, "openOutputFolderButton");
            // Ends once the shell log exists and names the test folder, which holds copy.img.
            Pump(() => File.Exists(shellLog) && File.ReadAllText(shellLog).Contains(directory), form);
        });
        // Compared after OnUi has returned, when the window is already disposed.
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(P("copy.img")));
    }

    [Fact]
    public void DriveSourceCopiesToImgcv2WithJobTagSetBeforeStart()
    {
        // 1 MiB drive.
        var drive = RandomFile(Path.Combine("drives", "PhysicalDrive1.img"), 1024 * 1024);
        // The description beside the image supplies the listed model and serial.
        File.WriteAllText(P(Path.Combine("drives", "PhysicalDrive1.txt")), "model = Stand-in SSD\nserial = SIM1\n");
        var target = P("drive.imgcv2");
        OnUi(() =>
        {
            using var form = NewWindow();
            var drives = F<ComboBox>(form, "sourceDriveList");
            Pump(() => drives.Items.Count > 0);
            drives.SelectedIndex = 0;
            // The chosen drive stays chosen when the list is read again.
            Click(form, "refreshDrivesButton");
            // The refresh button is enabled again when the refresh ends; only then is the kept
            // selection checked.
            Pump(() => F<Button>(form, "refreshDrivesButton").Enabled);
            // The file PhysicalDrive1.img is listed as \\.\PhysicalDrive1.
            Assert.Equal(@"\\.\PhysicalDrive1", ((CopyEndpoint)drives.SelectedItem!).Path);

            // Only the target path is typed; the source stays the selected drive.
            F<TextBox>(form, "targetImagePath").Text = target;
            F<TextBox>(form, "jobTagTextBox").Text = "CASE-7";
            Click(form, "jobTagSaveButton");
            // Waits until the saved tag reaches currentJobTag, so it is in place before the copy
            // starts.
            Pump(() => F<string>(form, "currentJobTag") == "CASE-7");
            ShowRunStep(form);
            Click(form, "startButton");
            Pump(() => Status(form) == Complete, form);
        });

        // Read after the window is gone: the state, the tag and the decompressed content are all
        // checked from the file.
        var inspection = Imgcv2MetadataReader.ReadAsync(target).GetAwaiter().GetResult();
        Assert.Equal(Imgcv2ContainerState.Completed, inspection.Header.CurrentState);
        Assert.Equal("CASE-7", inspection.LatestJobContext?.CurrentTag);
        using var read = Imgcv2ReadStream.OpenAsync(target, allowDamaged: false).GetAwaiter().GetResult();
        var bytes = new byte[read.Length];
        // The assert needs one Read call to return the whole length.
        Assert.Equal(bytes.Length, read.Read(bytes, 0, bytes.Length));
        Assert.Equal(File.ReadAllBytes(drive), bytes);
    }

    [Fact]
    public void PauseResumeStopAndLaterResumeKeepTheLatestJobTag()
    {
        // 32 MiB, large enough that the copy is still running while it is paused, tagged and
        // stopped.
        var source = RandomFile("source.img", 32 * 1024 * 1024);
        var target = P("stopped.imgcv2");
        OnUi(() =>
        {
            using var form = NewWindow();
            SetPaths(form, source, target);
            F<TextBox>(form, "jobTagTextBox").Text = "BEFORE";
            Click(form, "jobTagSaveButton");
            Click(form, "startButton");
            // The controller exists only once the copy has begun, so pausing right away catches
            // the copy early.
            Pump(() => F<CopyExecutionController?>(form, "executionController") is not null);
            Click(form, "pauseButton");
            var controller = F<CopyExecutionController>(form, "executionController");
            Assert.True(controller.IsPaused);
            // The pause button toggles, and its text shows the next action.
            Assert.Equal("Resume", F<Button>(form, "pauseButton").Text);

            // Job Tag while the copy runs goes into the container through the controller.
            Pump(() => controller.SupportsLiveJobContext);
            F<TextBox>(form, "jobTagTextBox").Text = "LIVE";
            Click(form, "jobTagSaveButton");
            Pump(() => F<string>(form, "currentJobTag") == "LIVE");

            // Resumes, pauses again, then stops; the assertions below show the stopped container
            // is StoppedResumable.
            Click(form, "pauseButton");
            Assert.False(controller.IsPaused);
            Click(form, "pauseButton");
            Click(form, "stopButton");
            Pump(() => Status(form) == "Copy stopped for resume later.", form);
            // The flag stays false after a stop, and Start is clicked again below.
            Assert.False(F<bool>(form, "sessionFrozenAfterCompletion"));
            var inspection = Imgcv2MetadataReader.ReadAsync(target).GetAwaiter().GetResult();
            Assert.Equal(Imgcv2ContainerState.StoppedResumable, inspection.Header.CurrentState);
            Assert.True(inspection.Capabilities.CanResume);
            Assert.Equal("LIVE", inspection.LatestJobContext?.CurrentTag);

            // Started again, the copy is resumed at the existing-target prompt.
            using var answer = new System.Windows.Forms.Timer { Interval = 50 };
            // Every 50 ms, searches open forms other than the main window for a button reading
            // Resume and clicks the first one found. Ticks run on this thread whenever messages
            // are processed, for example inside Pump.
            answer.Tick += (_, _) => Application.OpenForms.Cast<Form>().Where(open => open != form)
                .SelectMany(open => open.Controls.OfType<Button>()).FirstOrDefault(button => button.Text == "Resume")?.PerformClick();
            answer.Start();
            // Starting on the existing resumable target brings up the prompt that the timer
            // answers.
            Click(form, "startButton");
            Pump(() => Status(form) == Complete, form);
        });

        // The tag set before the start is not written again over the one set during the copy.
        var completed = Imgcv2MetadataReader.ReadAsync(target).GetAwaiter().GetResult();
        Assert.Equal(Imgcv2ContainerState.Completed, completed.Header.CurrentState);
        // LIVE rather than BEFORE shows the pre-start tag was not written again on resume.
        Assert.Equal("LIVE", completed.LatestJobContext?.CurrentTag);
    }

    [Fact]
    public void CancelWhilePausedAbortsTheImgcv2()
    {
        // 8 MiB source.
        var source = RandomFile("source.img", 8 * 1024 * 1024);
        var target = P("cancelled.imgcv2");
        OnUi(() =>
        {
            using var form = NewWindow();
            SetPaths(form, source, target);
            Click(form, "startButton");
            Pump(() => F<CopyExecutionController?>(form, "executionController") is not null);
            // Paused before the first chunk, so the copy cannot finish first; once the container
            // is open (its writer takes live job context), the cancel finds it to finalize.
            Click(form, "pauseButton");
            Pump(() => F<CopyExecutionController?>(form, "executionController")?.SupportsLiveJobContext == true);
            Click(form, "cancelButton");
            Pump(() => Status(form) == "Copy cancelled.", form);
            // After a cancel, the copy's token source is cleared and Start is usable again.
            Assert.Null(F<CancellationTokenSource?>(form, "currentCopy"));
            Assert.True(F<Button>(form, "startButton").Enabled);
        });

        Assert.Equal(Imgcv2ContainerState.Aborted, Imgcv2MetadataReader.ReadAsync(target).GetAwaiter().GetResult().Header.CurrentState);
    }

    [Fact]
    public void CaptureUiWritesItsScenesAndAPassingAudit()
    {
        var output = P("captures");
        // An accepted EULA in the settings store passed to the capture runner.
        var settings = new AppSettingsStore();
        settings.AcceptEula();
        int exit = -1;
        // Runs on the UI thread; the runner's exit code is captured, and 0 is expected.
        OnUi(() => exit = UiCaptureRunnerRun(output, settings));
        Assert.Equal(0, exit);
        Assert.Contains("Status: PASS", File.ReadAllText(Path.Combine(output, "layout-audit.txt")));
        // The manifest holds one file name per line, so each Contains needs an exact line.
        var pngs = File.ReadAllLines(Path.Combine(output, "capture-manifest.txt"));
        Assert.Contains("main-run-completed.png", pngs);
        Assert.Contains("dialog-notes-append.png", pngs);
        Assert.Contains("dialog-metadata-log.png", pngs);
        // The scenes are drawn, not blank: the header's title shows on the background.
        using var startup = new Bitmap(Path.Combine(output, "main-startup.png"));
        // Scans a 400×80 area from the top-left, mapping index i to x = i % 400 and y = i / 400 (i
        // = 401 is (1, 1)), and passes if any pixel differs from the one at (0, 0).
        Assert.Contains(Enumerable.Range(0, 400 * 80), i => startup.GetPixel(i % 400, i / 400) != startup.GetPixel(0, 0));
    }

    [Fact]
    public void TestMenuBenchmarkGoesOnPastItsFirstCaseAndEndsCleanlyWhenCancelled()
    {
        var settings = new AppSettingsStore();
        // Points the menu's last target directory at this test's folder.
        settings.SetLastTargetDirectory(directory);
        OnUi(() =>
        {
            // Mono checks cross-thread control access only when asked to, as Windows does under a debugger.
            Control.CheckForIllegalCrossThreadCalls = true;
            using var menu = new TestMenuForm(settings);
            menu.Show();
            // Local reader for private fields of TestMenuForm, doing what F does for MainForm.
            T M<T>(string name) => (T)typeof(TestMenuForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(menu)!;
            try
            {
                // What the benchmark button's click handler awaits: an error it ends with escapes the handler.
                var run = (Task)typeof(TestMenuForm).GetMethod("StartBenchmarkAsync", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(menu, null)!;
                // Allows up to 120 s for the random case to start; run.IsCompleted also ends the
                // wait, so an early end shows in the asserts below rather than as a timeout.
                Pump(() => M<TextBox>("logTextBox").Text.Contains("Starting imgcv2 benchmark: random") || run.IsCompleted, seconds: 120);
                M<Button>("cancelButton").PerformClick();
                Pump(() => run.IsCompleted);
                // Cancelling must end the task normally, not as Canceled or Faulted.
                Assert.Equal(TaskStatus.RanToCompletion, run.Status);
                Assert.Contains("Benchmark 'random' cancelled", M<TextBox>("logTextBox").Text);
                Assert.True(M<Button>("benchmarkButton").Enabled);
            }
            finally
            {
                // In finally because the flag is static and would otherwise stay on for the rest
                // of the process.
                Control.CheckForIllegalCrossThreadCalls = false;
            }
        });
    }

    /// <summary>
    /// Parses "--capture-ui &lt;output&gt;" as a command line would, then runs the capture
    /// synchronously; the parse error text becomes the assert message.
    /// </summary>
    private static int UiCaptureRunnerRun(string output, AppSettingsStore settings)
    {
        Assert.True(CliCommandLine.TryParse(new[] { "--capture-ui", output }, out var options, out var error), error);
        return UiCaptureRunner.RunAsync(options, settings).GetAwaiter().GetResult();
    }

    [Theory]
    [InlineData(0d, "-- MB/s")]
    [InlineData(double.NaN, "-- MB/s")]
    [InlineData(512d, "512.0 B/s")]
    [InlineData(1572864d, "1.5 MB/s")]
    [InlineData(3221225472d, "3.0 GB/s")]
    public void RateTextUsesBinaryUnits(double bytesPerSecond, string expected)
    {
        // 1572864 = 1.5 × 1048576 gives "1.5 MB/s", and 3221225472 = 3 × 1073741824 gives "3.0
        // GB/s". 512 stays in bytes, and 0 or NaN gives the "--" placeholder.
        Assert.Equal(expected, Call("FormatRate", bytesPerSecond));
    }

    [Fact]
    public void ProgressTextShowsPercentRateAndTimeLeftFromTheWindowRate()
    {
        // Hours are not capped at 24: 1 day and 2 hours show as 26. A negative span shows as zero.
        Assert.Equal("26:05:07", Call("FormatDuration", new TimeSpan(1, 2, 5, 7)));
        Assert.Equal("00:00:00", Call("FormatDuration", TimeSpan.FromSeconds(-3)));

        // 1 MiB of 4 MiB done after 2 seconds.
        var update = new CopyProgress(1048576, 4194304, 1, "Copying", TimeSpan.FromSeconds(2), null, 2048);
        // The second argument is the window rate, 1048576 bytes per second.
        var text = (string)Call("BuildProgressStatus", update, 1048576d)!;
        Assert.StartsWith(25.0.ToString("0.0") + "%", text);
        Assert.Contains("1.0 MB/s", text);
        // (4194304 − 1048576) / 1048576 = 3 s. The whole-copy average of 1 MiB / 2 s = 0.5 MB/s
        // would give 6 s, so both the rate and the time left come from the window rate passed in.
        Assert.Contains("Remaining 00:00:03", text);
        Assert.EndsWith("Copying", text);
    }

    [Theory]
    [InlineData(200, new[] { 90, 90, 90 }, new[] { 0, 100, 0 }, new[] { 0, 0, 40 }, 70)]
    [InlineData(50, new[] { 90, 30 }, new[] { 0, 0 }, new[] { 0, 40 }, 70)]
    [InlineData(500, new int[0], new int[0], new int[0], 0)]
    public void WrappedLayoutStartsANewRowWhenAControlWouldCrossTheWidth(int width, int[] widths, int[] xs, int[] ys, int height)
    {
        OnUi(() =>
        {
            // autoRefreshOnLoad is false and the form is never shown; only the measuring method is
            // used.
            using var form = new MainForm(new PhysicalDriveCatalog(), new CopyEngine(new EndpointStreamFactory()), new EndpointStreamFactory(), new AppSettingsStore(), autoRefreshOnLoad: false);
            var controls = widths.Select(w => (Control)new Button { Size = new Size(w, 30) }).ToList();
            // Takes the width, then two gaps of 10 (the examples cannot tell which is horizontal),
            // and returns an object whose Bounds and TotalHeight are read by reflection.
            var layout = typeof(MainForm).GetMethod("MeasureWrappedControls", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(form, new object[] { width, 10, 10, controls })!;
            var bounds = (IReadOnlyList<Rectangle>)layout.GetType().GetProperty("Bounds")!.GetValue(layout)!;
            Assert.Equal(xs, bounds.Select(b => b.X));
            Assert.Equal(ys, bounds.Select(b => b.Y));
            Assert.Equal(height, layout.GetType().GetProperty("TotalHeight")!.GetValue(layout));
        });
    }

    /// <summary>
    /// Walks up from the test assembly's folder to the first folder that holds RawCopy.sln. If none
    /// does, folder ends as null and reading FullName throws NullReferenceException.
    /// </summary>
    private static string RepositoryRoot()
    {
        var folder = new DirectoryInfo(Path.GetDirectoryName(typeof(MainFormTests).Assembly.Location)!);
        while (folder is not null && !File.Exists(Path.Combine(folder.FullName, "RawCopy.sln")))
        {
            folder = folder.Parent;
        }

        return folder!.FullName;
    }
}

/// <summary>
/// DisableParallelization keeps this collection from running at the same time as any other, since
/// its tests set process-wide environment variables and Control.CheckForIllegalCrossThreadCalls.
/// </summary>
[CollectionDefinition(nameof(MainFormTests), DisableParallelization = true)]
public sealed class MainFormTestsCollection
{
}
