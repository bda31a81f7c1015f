/*
 * Renders the application's main form and dialogs in fixed scenarios to PNG files and checks their
 * control layout, with an empty device catalog and an engine that refuses to copy. RunAsync wipes
 * and recreates the output directory, then CaptureMainForms and CaptureDialogs each build forms
 * and hand them to CaptureForm. CaptureForm shows each form, audits its visible control tree into
 * one shared issues list, saves a bitmap and closes the form. After every capture, WriteAudit
 * writes the issues to layout-audit.txt and a manifest lists the PNGs. Any recorded issue turns
 * the exit code into ValidationError.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text;
using RawCopy.Core;
using RawCopy.Core.Imgcv2;
using RawCopy.Win32.Devices;
using RawCopy.Win32.Imaging;

namespace RawCopy.App;

internal static class UiCaptureRunner
{
    /// <summary>
    /// Used only when the command line gives no capture directory; whichever directory is resolved
    /// is deleted and recreated.
    /// </summary>
    private const string DefaultCaptureDirectory = @"C:\cursor-scratches\hdd-raw-copy-tool-v2\ui-captures";

    /// <summary>
    /// Runs synchronously and returns its exit code as a completed task. The shared issues list
    /// alone decides the result: 0 issues give Success (0), and one or more give ValidationError
    /// (2).
    /// </summary>
    public static Task<int> RunAsync(CliCommandLine options, AppSettingsStore settingsStore)
    {
        // GetFullPath makes the printed and audited paths absolute even when the option is
        // relative.
        var outputDirectory = Path.GetFullPath(options.CaptureUiDirectory ?? DefaultCaptureDirectory);
        // The recursive delete clears PNGs from earlier runs, so the manifest lists only this
        // run's captures; any other files in that directory are removed too.
        if (Directory.Exists(outputDirectory))
        {
            Directory.Delete(outputDirectory, recursive: true);
        }

        Directory.CreateDirectory(outputDirectory);

        var issues = new List<string>();
        CaptureMainForms(outputDirectory, settingsStore, issues);
        CaptureDialogs(outputDirectory, settingsStore, issues);

        // The audit is written before the manifest, and both are written whether or not issues
        // were found.
        var auditPath = Path.Combine(outputDirectory, "layout-audit.txt");
        WriteAudit(outputDirectory, auditPath, issues);

        // Only top-level PNG names are listed, sorted case-insensitively, so the audit file and
        // the manifest itself are left out.
        File.WriteAllLines(
            Path.Combine(outputDirectory, "capture-manifest.txt"),
            Directory.EnumerateFiles(outputDirectory, "*.png", SearchOption.TopDirectoryOnly)
                .Select(path => Path.GetFileName(path) ?? string.Empty)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase));

        if (issues.Count > 0)
        {
            Console.Error.WriteLine("UI capture audit failed. See " + auditPath);
            return Task.FromResult((int)CliExitCode.ValidationError);
        }

        Console.WriteLine("UI captures written to " + outputDirectory);
        Console.WriteLine("UI layout audit passed. See " + auditPath);
        return Task.FromResult((int)CliExitCode.Success);
    }

    /// <summary>
    /// Builds six main-form scenarios, each on a fresh MainForm because CaptureForm closes the form
    /// it captures. The catalog, stream factory, engine and settings store are shared by all six.
    /// Because of the using declarations, every form stays undisposed until this method returns.
    /// </summary>
    private static void CaptureMainForms(string outputDirectory, AppSettingsStore settingsStore, List<string> issues)
    {
        var startupCatalog = new NullDeviceCatalog();
        var startupFactory = new EndpointStreamFactory();
        var startupEngine = new NullCopyEngine();

        using var startupForm = new MainForm(startupCatalog, startupEngine, startupFactory, settingsStore, autoRefreshOnLoad: false);
        startupForm.ApplyUiCaptureScenario(MainForm.UiCaptureScenario.Startup);
        CaptureForm(startupForm, Path.Combine(outputDirectory, "main-startup.png"), issues);

        using var imgcv2Form = new MainForm(startupCatalog, startupEngine, startupFactory, settingsStore, autoRefreshOnLoad: false);
        imgcv2Form.ApplyUiCaptureScenario(MainForm.UiCaptureScenario.SourceImgcv2Selected);
        CaptureForm(imgcv2Form, Path.Combine(outputDirectory, "main-source-imgcv2.png"), issues);

        using var activeReadOnlyForm = new MainForm(startupCatalog, startupEngine, startupFactory, settingsStore, autoRefreshOnLoad: false);
        activeReadOnlyForm.ApplyUiCaptureScenario(MainForm.UiCaptureScenario.RunActiveReadOnly);
        CaptureForm(activeReadOnlyForm, Path.Combine(outputDirectory, "main-run-active.png"), issues);

        using var activeMinHeightForm = new MainForm(startupCatalog, startupEngine, startupFactory, settingsStore, autoRefreshOnLoad: false);
        activeMinHeightForm.ApplyUiCaptureScenario(MainForm.UiCaptureScenario.RunActiveReadOnly);
        // Shrinking to MinimumSize captures the tightest layout the form allows, where clipped or
        // overlapping controls are most likely to show up in the audit.
        activeMinHeightForm.Size = activeMinHeightForm.MinimumSize;
        CaptureForm(activeMinHeightForm, Path.Combine(outputDirectory, "main-run-active-minheight.png"), issues);

        using var completedForm = new MainForm(startupCatalog, startupEngine, startupFactory, settingsStore, autoRefreshOnLoad: false);
        completedForm.ApplyUiCaptureScenario(MainForm.UiCaptureScenario.RunCompletedImgcv2);
        CaptureForm(completedForm, Path.Combine(outputDirectory, "main-run-completed.png"), issues);

        using var completedMinHeightForm = new MainForm(startupCatalog, startupEngine, startupFactory, settingsStore, autoRefreshOnLoad: false);
        completedMinHeightForm.ApplyUiCaptureScenario(MainForm.UiCaptureScenario.RunCompletedImgcv2);
        completedMinHeightForm.Size = completedMinHeightForm.MinimumSize;
        CaptureForm(completedMinHeightForm, Path.Combine(outputDirectory, "main-run-completed-minheight.png"), issues);
    }

    /// <summary>
    /// Captures the EULA dialog, the notes dialog in edit and append-only modes at default size and
    /// at MinimumSize, and three metadata dialogs. The metadata dialogs share one sample inspection
    /// and differ only in the tab they open on. Scoped using blocks dispose each notes and metadata
    /// dialog before the next one is built.
    /// </summary>
    private static void CaptureDialogs(string outputDirectory, AppSettingsStore settingsStore, List<string> issues)
    {
        var sampleInspection = BuildSampleInspection();

        using var eulaDialog = new EulaDialog();
        CaptureForm(eulaDialog, Path.Combine(outputDirectory, "dialog-eula.png"), issues);

        // Fixed multi-line sample notes, joined with Environment.NewLine, so every run renders the
        // same text in both edit captures.
        var editText = "Initial analyst notes." + Environment.NewLine + Environment.NewLine +
                       "- Source received from IT" + Environment.NewLine +
                       "- Imaging requested for ticket RC-1042" + Environment.NewLine +
                       "- Verify final hashes before handoff";
        using (var notesDialog = new JobNotesDialog(editText, isAppendOnlyMode: false))
        {
            CaptureForm(notesDialog, Path.Combine(outputDirectory, "dialog-notes-edit.png"), issues);
        }

        using (var notesDialog = new JobNotesDialog(editText, isAppendOnlyMode: false))
        {
            notesDialog.Size = notesDialog.MinimumSize;
            CaptureForm(notesDialog, Path.Combine(outputDirectory, "dialog-notes-edit-minsize.png"), issues);
        }

        // Sample for append-only mode, with text both before and after a separator line.
        var appendText = "Imaging completed at 2026-03-09 08:04:16 +00:00." + Environment.NewLine + Environment.NewLine +
                         "---- Imaging was completed above. Notes below were added later. ----" + Environment.NewLine +
                         "Transferred to evidence storage locker A-12.";
        using (var notesDialog = new JobNotesDialog(appendText, isAppendOnlyMode: true))
        {
            CaptureForm(notesDialog, Path.Combine(outputDirectory, "dialog-notes-append.png"), issues);
        }

        using (var notesDialog = new JobNotesDialog(appendText, isAppendOnlyMode: true))
        {
            notesDialog.Size = notesDialog.MinimumSize;
            CaptureForm(notesDialog, Path.Combine(outputDirectory, "dialog-notes-append-minsize.png"), issues);
        }

        using (var metadataSummaryDialog = new Imgcv2MetadataDialog(@"C:\Cases\compressed.imgcv2", sampleInspection, settingsStore, Imgcv2MetadataDialog.Tab.Summary))
        {
            CaptureForm(metadataSummaryDialog, Path.Combine(outputDirectory, "dialog-metadata-summary.png"), issues);
        }

        using (var metadataJobDialog = new Imgcv2MetadataDialog(@"C:\Cases\compressed.imgcv2", sampleInspection, settingsStore, Imgcv2MetadataDialog.Tab.Job))
        {
            CaptureForm(metadataJobDialog, Path.Combine(outputDirectory, "dialog-metadata-job.png"), issues);
        }

        using (var metadataLogDialog = new Imgcv2MetadataDialog(@"C:\Cases\compressed.imgcv2", sampleInspection, settingsStore, Imgcv2MetadataDialog.Tab.Log))
        {
            CaptureForm(metadataLogDialog, Path.Combine(outputDirectory, "dialog-metadata-log.png"), issues);
        }
    }

    /// <summary>
    /// Assembles a completed sample inspection result for the metadata dialogs without reading any
    /// container file. Its numbers agree with each other: 240 blocks of 16 MiB give the
    /// 4026531840-byte logical size (240 × 16777216). The footer's 18 raw blocks plus 222 LZ4
    /// blocks make up the same 240.
    /// </summary>
    private static Imgcv2InspectionResult BuildSampleInspection()
    {
        var header = new Imgcv2ResumableFixedHeader(
            Flags: Imgcv2HeaderFlags.Resumable | Imgcv2HeaderFlags.JobContextSupported | Imgcv2HeaderFlags.HashReady | Imgcv2HeaderFlags.AnnotationAmendmentsSupported,
            CurrentState: Imgcv2ContainerState.Completed,
            BlockSizeBytes: 16 * 1024 * 1024,
            CompressionAlgorithm: Imgcv2CompressionAlgorithm.Lz4,
            ZeroPrecheckBytes: 128,
            SampleSizeBytes: 128,
            SampleCompressedThresholdBytes: 100,
            CompressionFallbackThresholdPercent: 5,
            LogicalImageSizeBytes: 4026531840L,
            LogicalBlockCount: 240,
            SessionStartUnixMilliseconds: DateTimeOffset.Parse("2026-03-09T08:01:40+00:00").ToUnixTimeMilliseconds(),
            SessionId: Guid.Parse("1c8ff9c1-3db9-4ec0-95e6-f318e3f30774"),
            HeaderMetadataOffset: 208,
            HeaderMetadataLength: 1024,
            FirstAppendRecordOffset: 1232,
            LatestCheckpointRecordOffset: 123456,
            LatestCommittedSourceOffsetBytes: 4026531840L,
            LatestCommittedTargetLogicalOffsetBytes: 4026531840L,
            LatestCommittedLogicalBlockIndex: 240,
            LatestCommittedFileAppendOffset: 4026531840L,
            CompletionFooterTrailerOffset: 4026540032L,
            SourceLogicalSectorSize: 512,
            TargetLogicalSectorSize: 512,
            SourceStartOffsetBytes: 0,
            TargetStartOffsetBytes: 0,
            AcquisitionId: Guid.Parse("41dbef58-7d33-4dd4-89b0-e88a18ce9f16"),
            LatestJobContextRecordOffset: 654321L,
            LatestJobContextRevision: 3
        )
        {
            // Version 2.2 matches the "2.2" strings passed to the compatibility info and
            // capabilities at the end of this method.
            FormatMajorVersion = 2,
            FormatMinorVersion = 2
        };

        var checkpoint = new Imgcv2CheckpointRecord(
            header.SessionId,
            DateTimeOffset.Parse("2026-03-09T08:04:15+00:00").ToUnixTimeMilliseconds(),
            Imgcv2ContainerState.Completed,
            240L,
            4026531840L,
            4026531840L,
            4026540032L,
            150000L,
            12000L,
            4026531840L);

        var footer = new Imgcv2CompletionFooterTrailer(
            FinalState: Imgcv2ContainerState.Completed,
            Flags: Imgcv2FooterFlags.HashSummaryPresent | Imgcv2FooterFlags.FooterMetadataPresent | Imgcv2FooterFlags.LogPresent,
            SessionStopUnixMilliseconds: DateTimeOffset.Parse("2026-03-09T08:04:16+00:00").ToUnixTimeMilliseconds(),
            WallClockElapsedMilliseconds: 155648L,
            ActiveCopyElapsedMilliseconds: 150000L,
            PausedElapsedMilliseconds: 12000L,
            AverageBytesPerSecond: 29360128L,
            EffectiveBytesPerSecond: 25165824L,
            FooterMetadataOffset: 4026538000L,
            FooterMetadataLength: 4096,
            TotalCommittedBlockCount: 240L,
            ZeroBlockCount: 0L,
            FillFFBlockCount: 0L,
            RawBlockCount: 18L,
            Lz4BlockCount: 222L);

        var logText = string.Join(Environment.NewLine, new[]
        {
            "2026-03-09 08:01:40 +00:00   " + AppIdentity.ProductBannerText,
            "2026-03-09 08:01:40 +00:00   Copy session started.",
            "2026-03-09 08:01:40 +00:00   Source: C:\\Cases\\source.img",
            "2026-03-09 08:01:40 +00:00   Target: C:\\Cases\\compressed.imgcv2",
            "2026-03-09 08:04:16 +00:00   Copy complete."
        });

        var sourceInfo = new Imgcv2SourceInfo(
            Kind: "ImageFile",
            Path: @"C:\Cases\source.img",
            DisplayName: @"C:\Cases\source.img",
            Model: "source.img",
            Firmware: null,
            SerialNumber: null,
            SizeBytes: 4026531840L,
            SectorSize: 512,
            BusType: "IMAGE-RAW",
            MaximumTransferBytes: null,
            Removable: false,
            AssociatedVolumes: null,
            StoredFileSizeBytes: 4026531840L);

        var targetInfo = new Imgcv2SourceInfo(
            Kind: "ImageFile",
            Path: @"C:\Cases\compressed.imgcv2",
            DisplayName: @"C:\Cases\compressed.imgcv2",
            Model: "compressed.imgcv2",
            Firmware: null,
            SerialNumber: null,
            SizeBytes: 111000000L,
            SectorSize: 512,
            BusType: "IMAGE-IMGCV2",
            MaximumTransferBytes: null,
            Removable: false,
            AssociatedVolumes: null,
            StoredFileSizeBytes: 111000000L);

        // Timings and throughput are taken from the footer and start offsets from the header, so
        // the summary and footer values cannot disagree.
        var session = new Imgcv2SessionSummary(
            SessionGuid: header.SessionId,
            StartedUtc: DateTimeOffset.Parse("2026-03-09T08:01:40+00:00"),
            StoppedUtc: DateTimeOffset.Parse("2026-03-09T08:04:16+00:00"),
            WallClockElapsedMs: footer.WallClockElapsedMilliseconds,
            ActiveCopyElapsedMs: footer.ActiveCopyElapsedMilliseconds,
            PausedElapsedMs: footer.PausedElapsedMilliseconds,
            AverageBytesPerSecond: (double)footer.AverageBytesPerSecond,
            EffectiveBytesPerSecond: (double)footer.EffectiveBytesPerSecond,
            FinalStatus: footer.FinalState.ToString(),
            SourceStartOffsetBytes: header.SourceStartOffsetBytes,
            TargetStartOffsetBytes: header.TargetStartOffsetBytes);

        // Block counts come from the header and footer, and 111000000 stored bytes matches the
        // target file size above. The ratio 36.2 is a literal, close to 4026531840 / 111000000 ≈
        // 36.27.
        var statistics = new Imgcv2Statistics(
            LogicalImageSizeBytes: header.LogicalImageSizeBytes,
            LogicalBlockCount: header.LogicalBlockCount,
            ZeroBlockCount: footer.ZeroBlockCount,
            FillFFBlockCount: footer.FillFFBlockCount,
            RawBlockCount: footer.RawBlockCount,
            Lz4BlockCount: footer.Lz4BlockCount,
            StoredPayloadBytes: 111000000L,
            RawPayloadBytes: 4026531840L,
            CompressionRatio: 36.2d);

        // The record offset and revision 3 match the header's LatestJobContextRecordOffset and
        // LatestJobContextRevision.
        var latestJobContext = new Imgcv2JobContextEntry(
            RecordOffset: header.LatestJobContextRecordOffset,
            RevisionNumber: 3,
            TimestampUtc: DateTimeOffset.Parse("2026-03-09T08:05:12+00:00"),
            ChangeFlags: Imgcv2JobContextChangeFlags.NotesChanged,
            ContainerState: Imgcv2ContainerState.Completed,
            SourceOffsetBytes: 4026531840L,
            TargetLogicalOffsetBytes: 4026531840L,
            CurrentTag: "CASE-2026-0142",
            PreviousTag: "CASE-2026-0142",
            CurrentNotes: "Initial acquisition completed.\r\n\r\nTransferred to reviewer queue.\r\nRequested follow-up verification on workstation B.",
            PreviousJobContextRecordOffset: 600000L);

        // Section lists are empty and WriterInfo is null. The same targetInfo object serves as
        // both the intended and the final target.
        return new Imgcv2InspectionResult(
            Header: header,
            LatestCheckpoint: checkpoint,
            Footer: footer,
            HeaderSections: Array.Empty<Imgcv2SectionContent>(),
            FooterSections: Array.Empty<Imgcv2SectionContent>(),
            LogText: logText,
            SourceInfo: sourceInfo,
            IntendedTargetInfo: targetInfo,
            FinalTargetInfo: targetInfo,
            WriterInfo: null,
            SessionSummary: session,
            Statistics: statistics,
            LatestJobContext: latestJobContext,
            HashPolicy: new Imgcv2HashPolicyMetadata(true, "MD5, SHA-256", "Optional", "Committed logical acquisition bytes", true),
            HashSummary: new Imgcv2HashSummaryMetadata(4026531840L, 0L, "0123456789abcdef0123456789abcdef", null, "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef", null),
            CompatibilityInfo: new Imgcv2CompatibilityInfo(2, 2, "2.2", Imgcv2RequiredDecodeFeatures.None, Imgcv2OptionalWorkflowFeatures.JobContext | Imgcv2OptionalWorkflowFeatures.CompletedAnnotations | Imgcv2OptionalWorkflowFeatures.Hashing),
            Capabilities: new Imgcv2FormatCapabilities("2.2", "2.2", true, false, true, true, true, true, true, true, null));
    }

    /// <summary>
    /// The order matters. Show and DoEvents create the window and process its pending messages,
    /// then PerformLayout and a second DoEvents settle the layout. The audit runs before drawing,
    /// so every issue describes the layout that is saved. Disposal is left to the caller's using.
    /// </summary>
    private static void CaptureForm(Form form, string outputPath, List<string> issues)
    {
        PrepareFormForCapture(form);
        form.Show();
        System.Windows.Forms.Application.DoEvents();
        form.PerformLayout();
        System.Windows.Forms.Application.DoEvents();
        // The PNG file name serves as the label, so each issue line names the capture it came
        // from.
        AuditControlTree(Path.GetFileName(outputPath), form, issues);

        // The bitmap uses the full window size, so the saved image includes the title bar and
        // borders as DrawToBitmap renders them. Mono's DrawToBitmap paints little of a form, so
        // off Windows the shown form's client area (Mono draws no frame without a window manager)
        // is copied from the screen instead.
        var size = OperatingSystem.IsWindows() ? form.Size : form.ClientSize;
        // The size chosen above sets the bitmap's dimensions, so a form with zero width or height
        // would make the Bitmap constructor throw ArgumentException.
        using var bitmap = new Bitmap(size.Width, size.Height);
        if (OperatingSystem.IsWindows())
        {
            form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, form.Size));
        }
        else
        {
            // Refresh paints the form synchronously, so the screen copy shows current content.
            form.Refresh();
            using var graphics = Graphics.FromImage(bitmap);
            graphics.CopyFromScreen(form.PointToScreen(Point.Empty), Point.Empty, size);
        }

        bitmap.Save(outputPath, ImageFormat.Png);
        form.Close();
    }

    /// <summary>
    /// On Windows the form is placed 50 px right of the primary working area (x = 1970 with the
    /// 1920x1080 fallback). It still renders for DrawToBitmap but stays off the visible desktop;
    /// elsewhere it is copied from the screen, so it is placed on it. It is also kept off the taskbar.
    /// </summary>
    private static void PrepareFormForCapture(Form form)
    {
        // Manual positioning is required; under the default start position, Location would be
        // overridden when the form is first shown.
        form.StartPosition = FormStartPosition.Manual;
        var workingArea = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1920, 1080);
        form.Location = OperatingSystem.IsWindows() ? new Point(workingArea.Right + 50, workingArea.Top + 50) : workingArea.Location;
        form.ShowInTaskbar = false;
    }

    /// <summary>
    /// Writes a header with the capture root and a round-trip ("o") UTC timestamp. It then writes
    /// PASS, or FAIL with the issue count followed by each issue in the order it was recorded.
    /// </summary>
    private static void WriteAudit(string outputDirectory, string auditPath, List<string> issues)
    {
        var lines = new List<string>
        {
            "RawCopy UI Layout Audit",
            $"Timestamp UTC: {DateTimeOffset.UtcNow:o}",
            "Capture root: " + outputDirectory,
            string.Empty
        };

        if (issues.Count == 0)
        {
            lines.Add("Status: PASS");
        }
        else
        {
            lines.Add($"Status: FAIL ({issues.Count} issue(s))");
            lines.Add(string.Empty);
            lines.AddRange(issues);
        }

        File.WriteAllLines(auditPath, lines, Encoding.UTF8);
    }

    /// <summary>
    /// Starts the recursion at the form, checking its top-level controls against the form's client
    /// rectangle.
    /// </summary>
    private static void AuditControlTree(string captureName, Form form, List<string> issues)
    {
        AuditChildren(captureName, form, form.Controls, form.ClientRectangle, issues);
    }

    /// <summary>
    /// Checks one level of visible children against the parent's client rectangle and recurses into
    /// each child's own children. It then tests pairs at this level for overlap. Bounds are in
    /// parent client coordinates, so they are compared with parentClientRect, and only siblings are
    /// compared with each other. Hidden controls and everything beneath them are skipped.
    /// </summary>
    private static void AuditChildren(
        string captureName,
        Control parent,
        Control.ControlCollection children,
        Rectangle parentClientRect,
        List<string> issues)
    {
        var visibleChildren = children
            .Cast<Control>()
            .Where(control => control.Visible)
            .ToArray();

        foreach (var control in visibleChildren)
        {
            // A negative size skips the bounds check and the recursion for that control, but the
            // control still takes part in the overlap pass below.
            if (control.Width < 0 || control.Height < 0)
            {
                issues.Add($"{captureName}: control '{DescribeControl(control)}' has negative size {control.Bounds}.");
                continue;
            }

            // Contains requires the whole control to be inside. For example, a 100-wide client
            // area with a child at X=90, Width=20 fails, because the right edge of 110 exceeds
            // 100. Types not listed in ShouldCheckBounds, such as labels and panels, are never
            // checked.
            if (ShouldCheckBounds(control) && !parentClientRect.Contains(control.Bounds))
            {
                issues.Add($"{captureName}: control '{DescribeControl(control)}' exceeds parent '{DescribeControl(parent)}' client bounds. Control={control.Bounds}, ParentClient={parentClientRect}.");
            }

            if (control.HasChildren)
            {
                AuditChildren(captureName, control, control.Controls, control.ClientRectangle, issues);
            }
        }

        var overlapCandidates = visibleChildren
            .Where(ShouldCheckOverlap)
            .ToArray();

        // Each unordered pair is tested once because j starts after i, so n candidates give
        // n(n-1)/2 checks; 4 controls give 6.
        for (var i = 0; i < overlapCandidates.Length; i++)
        {
            for (var j = i + 1; j < overlapCandidates.Length; j++)
            {
                var first = overlapCandidates[i];
                var second = overlapCandidates[j];

                if (!first.Bounds.IntersectsWith(second.Bounds))
                {
                    continue;
                }

                var intersection = Rectangle.Intersect(first.Bounds, second.Bounds);
                // Overlaps of 2 px or less in either direction are tolerated: a 3×10 intersection
                // is reported, while a 2×50 one is not.
                if (intersection.Width <= 2 || intersection.Height <= 2)
                {
                    continue;
                }

                issues.Add($"{captureName}: controls '{DescribeControl(first)}' and '{DescribeControl(second)}' overlap inside '{DescribeControl(parent)}'. Intersection={intersection}.");
            }
        }
    }

    /// <summary>
    /// Text boxes are checked against the parent's bounds but are left out of the overlap checks in
    /// ShouldCheckOverlap.
    /// </summary>
    private static bool ShouldCheckBounds(Control control)
    {
        return control is Button or CheckBox or RadioButton or ComboBox or LinkLabel or TabControl or TabPage or TextBoxBase;
    }

    private static bool ShouldCheckOverlap(Control control)
    {
        return control is Button or CheckBox or RadioButton or ComboBox or LinkLabel or TabControl or TabPage;
    }

    /// <summary>
    /// Uses Name, or the type name when Name is blank, then the type and the trimmed text, for
    /// example okButton&lt;Button&gt; text='OK'.
    /// </summary>
    private static string DescribeControl(Control control)
    {
        var name = string.IsNullOrWhiteSpace(control.Name) ? control.GetType().Name : control.Name;
        var text = string.IsNullOrWhiteSpace(control.Text) ? string.Empty : " text='" + TrimForAudit(control.Text) + "'";
        return $"{name}<{control.GetType().Name}>{text}";
    }

    private static string TrimForAudit(string text)
    {
        // Line breaks become spaces so each issue stays on one audit line. Text longer than 40
        // characters keeps its first 40 plus "...", so 50 characters become 43.
        var normalized = text.Replace("\r", " ").Replace("\n", " ").Trim();
        return normalized.Length <= 40 ? normalized : normalized[..40] + "...";
    }

    /// <summary>
    /// Returns an empty drive list at once, without touching any device.
    /// </summary>
    private sealed class NullDeviceCatalog : IDeviceCatalog
    {
        public Task<IReadOnlyList<CopyEndpoint>> EnumeratePhysicalDrivesAsync(CancellationToken cancellationToken = default)
        {
            return Task.FromResult<IReadOnlyList<CopyEndpoint>>(Array.Empty<CopyEndpoint>());
        }
    }

    /// <summary>
    /// Any attempt to start a copy from a captured form throws NotSupportedException.
    /// </summary>
    private sealed class NullCopyEngine : ICopyEngine
    {
        public Task ExecuteAsync(CopyPlan plan, IProgress<CopyProgress> progress, IProgress<CopyLogEntry>? logProgress = null, CopyExecutionController? controller = null, CancellationToken cancellationToken = default)
        {
            throw new NotSupportedException("UI capture does not execute live copy operations.");
        }
    }
}
