/*
 * Builds and lays out the main window as a three-step flow (source, target, run), with the
 * controls placed by hand inside a scrolling viewport instead of by docking. The constructor
 * stores the injected services, sizes the window to the monitor under the cursor and builds the
 * control tree. It then wires events and syncs the mode, job-context and summary state. Every
 * layout pass calls LayoutUi, which asks MeasureRootLayout for card heights and whether a vertical
 * scrollbar is needed. It then stacks the header, source, target and run cards top to bottom. Only
 * the card of the active workflow step is laid out expanded; the others are measured and placed
 * collapsed.
 */
using RawCopy.Core;
using RawCopy.Core.Imgcv2;
using RawCopy.Win32.Imaging;

namespace RawCopy.App
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Services passed in through the constructor and kept for the lifetime of the form.
        /// </summary>
        private readonly IDeviceCatalog deviceCatalog;
        private readonly ICopyEngine copyEngine;
        private readonly EndpointStreamFactory endpointStreamFactory;
        private readonly AppSettingsStore settingsStore;
        private readonly bool autoRefreshOnLoad;

        /// <summary>
        /// Dock is None because LayoutUi sets the viewport bounds itself on every layout pass.
        /// </summary>
        private readonly ScrollViewportPanel viewportPanel = new ScrollViewportPanel { Dock = DockStyle.None, BackColor = BackgroundColor };
        /// <summary>
        /// The content panel is taller than the viewport when scrolling is needed. LayoutUi scrolls
        /// it by giving it a negative Y equal to rootScrollOffset.
        /// </summary>
        private readonly Panel contentPanel = new Panel { Dock = DockStyle.None, BackColor = BackgroundColor };
        /// <summary>
        /// A sibling of the viewport on the form, not inside it, so it stays fixed while the
        /// content moves. It stays hidden until the measured content is taller than the client
        /// area.
        /// </summary>
        private readonly VScrollBar rootScrollBar = new VScrollBar { Visible = false };
        private readonly CardPanel headerCard = CreateCard();
        private readonly CardPanel sourceCard = CreateCard();
        private readonly CardPanel targetCard = CreateCard();
        private readonly CardPanel runCard = CreateCard();
        /// <summary>
        /// Raised panels nested in the run card: the first holds the selection summary label, the
        /// second the session log box.
        /// </summary>
        private readonly CardPanel runSummaryPanel = CreateRaisedCard();
        private readonly CardPanel runLogPanel = CreateRaisedCard();

        private readonly Label titleLabel = new Label { Text = AppIdentity.ProductDisplayName, AutoSize = true };
        private readonly Label subtitleLabel = new Label { Text = "Select a source, choose a target, then start the raw copy.", AutoSize = true };
        private readonly LinkLabel bannerLinkLabel = new LinkLabel { Text = "vendor-site.example", AutoSize = true };
        private readonly LinkLabel bugReportLinkLabel = new LinkLabel { Text = "submit bug report", AutoSize = true };
        private readonly Label jobTagCaptionLabel = new Label { Text = "Job Tag", AutoSize = true };
        private readonly TextBox jobTagTextBox = new TextBox();
        private readonly Button jobTagSaveButton = new Button { Text = "Save" };
        private readonly Button jobNotesButton = new Button { Text = "Notes..." };
        private readonly Button jobContextInfoButton = new Button { Text = "i" };

        private readonly Label sourceStepLabel = new Label { Text = "1", AutoSize = false };
        private readonly Label sourceTitleLabel = new Label { Text = "Source", AutoSize = true };
        private readonly Label sourceDescriptionLabel = new Label { Text = "Pick the device or image file you want to read from.", AutoSize = true };
        private readonly Button refreshDrivesButton = new Button { Text = "Refresh" };
        /// <summary>
        /// Button-style radio buttons act as a toggle pair. Physical drive is the default source
        /// mode, and MeasureRootLayout reads its Checked state to choose between the drive layout
        /// and the image layout.
        /// </summary>
        private readonly RadioButton sourceDriveMode = new RadioButton { Text = "Physical drive", Appearance = Appearance.Button, Checked = true, AutoSize = false };
        private readonly RadioButton sourceImageMode = new RadioButton { Text = "Image file", Appearance = Appearance.Button, AutoSize = false };
        private readonly Label sourceFieldLabel = new Label { Text = "Physical drive", AutoSize = true };
        private readonly ComboBox sourceDriveList = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly TextBox sourceImagePath = new TextBox { AccessibleDescription = "Select a source image (.imgcv2, .imgc, or any raw image file such as .img, .iso, .bin, .dd)" };
        private readonly Button browseSourceButton = new Button { Text = "Browse" };
        private readonly Button viewSourceMetadataButton = new Button { Text = "View Metadata" };
        private readonly Label sourceSelectionStateLabel = new Label { AutoSize = true };

        private readonly Label targetStepLabel = new Label { Text = "2", AutoSize = false };
        private readonly Label targetTitleLabel = new Label { Text = "Target", AutoSize = true };
        private readonly Label targetDescriptionLabel = new Label { Text = "Choose where the raw data should be written.", AutoSize = true };
        private readonly RadioButton targetDriveMode = new RadioButton { Text = "Physical drive", Appearance = Appearance.Button, AutoSize = false };
        /// <summary>
        /// Image file is the default target mode, so a new window starts with the drive-to-image
        /// direction.
        /// </summary>
        private readonly RadioButton targetImageMode = new RadioButton { Text = "Image file", Appearance = Appearance.Button, Checked = true, AutoSize = false };
        private readonly RadioButton targetReadOnlyMode = new RadioButton { Text = "Read Only", Appearance = Appearance.Button, AutoSize = false };
        private readonly Label targetFieldLabel = new Label { Text = "Target image", AutoSize = true };
        private readonly ComboBox targetDriveList = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
        private readonly TextBox targetImagePath = new TextBox { AccessibleDescription = "Choose a target image (.img or .imgcv2)" };
        private readonly Button browseTargetButton = new Button { Text = "Browse" };
        private readonly Label targetSelectionStateLabel = new Label { AutoSize = true };

        private readonly Label runStepLabel = new Label { Text = "3", AutoSize = false };
        private readonly Label runTitleLabel = new Label { Text = "Run", AutoSize = true };
        private readonly Label runDescriptionLabel = new Label { Text = "Review the plan, then start the copy.", AutoSize = true };
        private readonly Label hashCaptionLabel = new Label { Text = "Hashes", AutoSize = true };
        private readonly CheckBox hashMd5CheckBox = new CheckBox { Text = "MD5", AutoSize = true };
        private readonly CheckBox hashSha1CheckBox = new CheckBox { Text = "SHA-1", AutoSize = true };
        private readonly CheckBox hashSha256CheckBox = new CheckBox { Text = "SHA-256", AutoSize = true };
        private readonly CheckBox hashSha512CheckBox = new CheckBox { Text = "SHA-512", AutoSize = true };
        private readonly Label selectionSummaryLabel = new Label { AutoSize = false };
        private readonly TextBox sessionLogBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = false };
        private readonly Button startButton = new Button { Text = "Start Copy" };
        private readonly Button exitButton = new Button { Text = "Exit", Visible = false };
        private readonly Button openOutputFolderButton = new Button { Text = "Open Output Folder", Visible = false };
        private readonly Button saveReportButton = new Button { Text = "Save Report..." };
        private readonly Button saveLogButton = new Button { Text = "Save Log..." };
        private readonly Button pauseButton = new Button { Text = "Pause", Visible = false };
        private readonly Button stopButton = new Button { Text = "Stop", Visible = false };
        private readonly Button cancelButton = new Button { Text = "Cancel", Enabled = false };
        private readonly Label statusLabel = new Label { Text = "Ready.", AutoSize = false };
        /// <summary>
        /// A Maximum of 1000 gives the bar a resolution of one tenth of a percent.
        /// </summary>
        private readonly ProgressBar progressBar = new ProgressBar { Maximum = 1000, Style = ProgressBarStyle.Continuous };
        private CancellationTokenSource? currentCopy;
        private WorkflowStep activeStep;
        private bool suppressWorkflowAdvance;
        /// <summary>
        /// Timestamped byte-count samples, kept as a queue so the oldest entries come out first.
        /// </summary>
        private readonly Queue<(DateTimeOffset At, long Bytes)> speedSamples = new Queue<(DateTimeOffset At, long Bytes)>();
        private CopyExecutionController? executionController;
        private CopyPlan? currentExecutionPlan;
        private bool copyStoppingForResume;
        private string lastProgressStatusLine = string.Empty;
        private bool sessionFrozenAfterCompletion;
        private readonly ToolTip toolTip = new ToolTip();
        private bool suppressJobContextEvents;
        private string currentJobTag = string.Empty;
        private string currentJobNotes = string.Empty;
        private string? currentJobContextPath;
        private string? stagedJobContextTargetPath;
        private Imgcv2ContainerState? currentJobContextState;
        private bool currentJobContextSupported;
        private bool currentJobTagEditable;
        private bool currentJobNotesAppendOnly;
        private int jobContextRefreshVersion;
        private readonly List<JobContextChangeRequest> stagedJobContextChanges = new List<JobContextChangeRequest>();
        private string currentJobContextInfoMessage = "Job Tag and Notes are stored only inside the TARGET .imgcv2 file. Select an .imgcv2 target to enable them. If you only need to add or review notes for an existing .imgcv2, open that file as the TARGET and leave Source empty.";
        /// <summary>
        /// Compared case-insensitively, so two paths that differ only in letter case count as the
        /// same entry.
        /// </summary>
        private readonly HashSet<string> shownSourceCompatibilityWarnings = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool hashSelectionLocked;
        private bool jobTagDirty;
        private CopyCompletionInfo? lastCompletionInfo;
        private CopyPlan? lastCompletedPlan;
        /// <summary>
        /// Vertical scroll position of the content panel in pixels. LayoutUi clamps it to the
        /// current content height and resets it to zero when no scrollbar is shown.
        /// </summary>
        private int rootScrollOffset;
        private string? allowedDamagedSourcePath;
        private string? allowedDamagedSourceWarning;

        /// <summary>
        /// The calls after the property setup run in a fixed order. The control tree is built
        /// before events are wired, and mode, job-context and summary state are synced only after
        /// both exist. Finally the banner line is written to the session log.
        /// </summary>
        public MainForm(IDeviceCatalog deviceCatalog, ICopyEngine copyEngine, EndpointStreamFactory endpointStreamFactory, AppSettingsStore settingsStore, bool autoRefreshOnLoad = true)
        {
            this.deviceCatalog = deviceCatalog;
            this.copyEngine = copyEngine;
            this.endpointStreamFactory = endpointStreamFactory;
            this.settingsStore = settingsStore;
            this.autoRefreshOnLoad = autoRefreshOnLoad;

            // Turns off the automatic WinForms scaling of control sizes; dimensions in this form
            // are computed explicitly in the layout code.
            AutoScaleMode = AutoScaleMode.None;
            Text = AppIdentity.ProductDisplayName;
            StartPosition = FormStartPosition.WindowsDefaultLocation;
            // The minimum size is enforced by WinForms even if the working area computed below is
            // smaller.
            MinimumSize = new Size(800, 670);

            // Open at 1200 × 1020 (or as close as the working area allows).
            Rectangle cursorScreen = Screen.FromPoint(Cursor.Position).WorkingArea;
            Width = Math.Min(1200, cursorScreen.Width);
            Height = Math.Min(1020, cursorScreen.Height);

            BackColor = BackgroundColor;
            ForeColor = TextPrimaryColor;
            Font = new Font("Segoe UI", 9.5f, FontStyle.Regular, GraphicsUnit.Point);
            // Double buffering lowers flicker when the cards are repositioned during resizing.
            DoubleBuffered = true;
            this.Icon = LoadApplicationIcon();

            ConfigureTheme();
            BuildVisualTree();
            WireEvents();
            SyncModeState();
            UpdateJobContextControls();
            UpdateSelectionSummary();
            AddLogLine(AppIdentity.ProductBannerText);
        }

        /// <summary>
        /// Reads the icon from the embedded manifest resource. If the resource is absent it returns
        /// null through the null-forgiving operator, so the form keeps no custom icon.
        /// </summary>
        private static Icon LoadApplicationIcon()
        {
            using System.IO.Stream? stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("RawCopy.AppIcon.ico");
            if (stream is null)
            {
                return null!;
            }

            using Icon icon = new Icon(stream);
            // The clone is returned because the Icon built from the stream is disposed by its
            // using declaration when the method exits.
            return (Icon)icon.Clone();
        }

        /// <summary>
        /// The base layout runs first, then the manual layout repositions every card and control on
        /// each layout event.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            LayoutUi();
        }

        /// <summary>
        /// Parent chain: form, then viewport, then content panel, then the four cards, then each
        /// card's controls. The scroll bar sits directly on the form so it is not moved by the
        /// content offset.
        /// </summary>
        private void BuildVisualTree()
        {
            Controls.Add(viewportPanel);
            Controls.Add(rootScrollBar);
            viewportPanel.Controls.Add(contentPanel);

            // Header
            contentPanel.Controls.Add(headerCard);
            contentPanel.Controls.Add(sourceCard);
            contentPanel.Controls.Add(targetCard);
            contentPanel.Controls.Add(runCard);

            headerCard.Controls.Add(titleLabel);
            headerCard.Controls.Add(subtitleLabel);
            headerCard.Controls.Add(bannerLinkLabel);
            headerCard.Controls.Add(bugReportLinkLabel);
            headerCard.Controls.Add(jobTagCaptionLabel);
            headerCard.Controls.Add(jobTagTextBox);
            headerCard.Controls.Add(jobTagSaveButton);
            headerCard.Controls.Add(jobNotesButton);
            headerCard.Controls.Add(jobContextInfoButton);

            // Source card
            sourceCard.Controls.Add(sourceStepLabel);
            sourceCard.Controls.Add(sourceTitleLabel);
            sourceCard.Controls.Add(sourceDescriptionLabel);
            sourceCard.Controls.Add(refreshDrivesButton);
            sourceCard.Controls.Add(sourceDriveMode);
            sourceCard.Controls.Add(sourceImageMode);
            sourceCard.Controls.Add(sourceFieldLabel);
            sourceCard.Controls.Add(sourceDriveList);
            sourceCard.Controls.Add(sourceImagePath);
            sourceCard.Controls.Add(browseSourceButton);
            sourceCard.Controls.Add(viewSourceMetadataButton);
            sourceCard.Controls.Add(sourceSelectionStateLabel);

            // Target card
            targetCard.Controls.Add(targetStepLabel);
            targetCard.Controls.Add(targetTitleLabel);
            targetCard.Controls.Add(targetDescriptionLabel);
            targetCard.Controls.Add(targetDriveMode);
            targetCard.Controls.Add(targetImageMode);
            targetCard.Controls.Add(targetReadOnlyMode);
            targetCard.Controls.Add(targetFieldLabel);
            targetCard.Controls.Add(targetDriveList);
            targetCard.Controls.Add(targetImagePath);
            targetCard.Controls.Add(browseTargetButton);
            targetCard.Controls.Add(targetSelectionStateLabel);

            // Run card
            runCard.Controls.Add(runStepLabel);
            runCard.Controls.Add(runTitleLabel);
            runCard.Controls.Add(runDescriptionLabel);
            runCard.Controls.Add(statusLabel);
            runCard.Controls.Add(hashCaptionLabel);
            runCard.Controls.Add(hashMd5CheckBox);
            runCard.Controls.Add(hashSha1CheckBox);
            runCard.Controls.Add(hashSha256CheckBox);
            runCard.Controls.Add(hashSha512CheckBox);
            runCard.Controls.Add(runSummaryPanel);
            runCard.Controls.Add(runLogPanel);
            runCard.Controls.Add(startButton);
            runCard.Controls.Add(exitButton);
            runCard.Controls.Add(openOutputFolderButton);
            runCard.Controls.Add(saveReportButton);
            runCard.Controls.Add(saveLogButton);
            runCard.Controls.Add(pauseButton);
            runCard.Controls.Add(stopButton);
            runCard.Controls.Add(cancelButton);
            runCard.Controls.Add(progressBar);

            // The summary label and the log box live inside their raised panels rather than
            // directly on the run card.
            runSummaryPanel.Controls.Add(selectionSummaryLabel);
            runLogPanel.Controls.Add(sessionLogBox);
        }

        /// <summary>
        /// First measures at full client width to decide whether a scrollbar is needed. It then
        /// measures again at the width left after the scrollbar. If that second result changes the
        /// scrollbar decision, it switches once more and remeasures. With a 1200-pixel client and a
        /// 17-pixel scrollbar, the cards get 1183 pixels.
        /// </summary>
        private void LayoutUi()
        {
            int safetyGap = Px(6);
            int outer = Px(10);
            int viewportWidth = Math.Max(1, ClientSize.Width);
            int viewportHeight = Math.Max(1, ClientSize.Height);
            bool showRootScrollBar = MeasureRootLayout(viewportWidth, viewportHeight).NeedsVerticalScrollbar;
            int scrollBarWidth = showRootScrollBar ? SystemInformation.VerticalScrollBarWidth : 0;
            int cardWidth = Math.Max(1, ClientSize.Width - scrollBarWidth);
            RootLayoutMetrics layout = MeasureRootLayout(cardWidth, viewportHeight);
            if (layout.NeedsVerticalScrollbar != showRootScrollBar)
            {
                showRootScrollBar = layout.NeedsVerticalScrollbar;
                scrollBarWidth = showRootScrollBar ? SystemInformation.VerticalScrollBarWidth : 0;
                cardWidth = Math.Max(1, ClientSize.Width - scrollBarWidth);
                layout = MeasureRootLayout(cardWidth, viewportHeight);
            }

            viewportPanel.Bounds = new Rectangle(0, 0, cardWidth, ClientSize.Height);
            rootScrollBar.Visible = showRootScrollBar;
            if (showRootScrollBar)
            {
                rootScrollBar.Bounds = new Rectangle(cardWidth, 0, scrollBarWidth, ClientSize.Height);
                rootScrollBar.Minimum = 0;
                // Maximum is content height minus one and LargeChange is the viewport height, so
                // the largest reachable value is content minus viewport. For content 1500 and
                // viewport 1000, Maximum is 1499 and maxOffset is 1499 − 1000 + 1 = 500.
                rootScrollBar.LargeChange = Math.Max(1, viewportHeight);
                rootScrollBar.SmallChange = Px(32);
                rootScrollBar.Maximum = Math.Max(0, layout.ContentHeight - 1);
                int maxOffset = Math.Max(0, rootScrollBar.Maximum - rootScrollBar.LargeChange + 1);
                // Clamping keeps a previous offset from pointing past the end after the content
                // shrinks or the window grows.
                rootScrollOffset = Math.Min(rootScrollOffset, maxOffset);
                rootScrollBar.Value = rootScrollOffset;
            }
            else
            {
                // Without a scrollbar all content fits, so the offset resets and the content panel
                // sits at the top.
                rootScrollOffset = 0;
                rootScrollBar.Value = 0;
            }

            int contentWidth = layout.AvailableWidth;
            // The content panel spans the card width but is shifted up by the scroll offset. The
            // cards inside are placed at the outer margin using the measured available width.
            contentPanel.Bounds = new Rectangle(0, -rootScrollOffset, cardWidth, layout.ContentHeight);

            int y = outer;

            // ---------- Header ----------
            int headerCardHeight = layout.HeaderHeight;
            headerCard.Bounds = new Rectangle(outer, y, contentWidth, headerCardHeight);
            LayoutHeaderCard();
            y += headerCardHeight + safetyGap;

            // Exactly one of these flags is true when activeStep is one of the three steps. The
            // matching card gets its expanded layout and the others collapse.
            bool showSource = activeStep == WorkflowStep.Source;
            bool showTarget = activeStep == WorkflowStep.Target;
            bool showRun = activeStep == WorkflowStep.Run;

            // ---------- Source card ----------
            int sourceCardHeight = layout.SourceHeight;
            sourceCard.Bounds = new Rectangle(outer, y, contentWidth, sourceCardHeight);
            LayoutSourceCard(showSource);
            y += sourceCardHeight + safetyGap;

            // ---------- Target card ----------
            int targetCardHeight = layout.TargetHeight;
            targetCard.Bounds = new Rectangle(outer, y, contentWidth, targetCardHeight);
            LayoutTargetCard(showTarget);
            y += targetCardHeight + safetyGap;

            // ---------- Run card ----------
            int runCardHeight = layout.RunHeight;
            runCard.Bounds = new Rectangle(outer, y, contentWidth, runCardHeight);
            LayoutRunCard(showRun);

            EnsureNoHorizontalOverflow(cardWidth, layout.ContentHeight);
        }

        /// <summary>
        /// Computes every card height and whether the content overflows the viewport. It repeats up
        /// to three passes and returns as soon as a pass gives the same scrollbar decision and card
        /// width as the previous one. If no pass agrees, one final measurement is taken with the
        /// last width.
        /// </summary>
        private RootLayoutMetrics MeasureRootLayout(int viewportWidth, int viewportHeight)
        {
            int safetyGap = Px(6);
            int outer = Px(10);
            bool showSource = activeStep == WorkflowStep.Source;
            bool showTarget = activeStep == WorkflowStep.Target;
            bool showRun = activeStep == WorkflowStep.Run;
            bool hadScrollbar = false;
            int cardWidth = MeasureAvailableCardWidth(viewportWidth, outer);

            // Measure up to three passes and stop as soon as the scrollbar
            // state and card width are self-consistent.
            for (int pass = 0; pass < 3; pass++)
            {
                int candidateHeaderHeight = MeasureHeaderHeight(cardWidth);
                int candidateSourceHeight = MeasureEndpointCardHeight(sourceCard, sourceTitleLabel, sourceDescriptionLabel, refreshDrivesButton, sourceDriveMode, sourceFieldLabel, sourceDriveMode.Checked, cardWidth, showSource);
                int candidateTargetHeight = MeasureTargetCardHeight(cardWidth, showTarget);
                // Space taken above the run card: top margin plus header, source and target
                // heights, each followed by a gap.
                int candidateFixedItemsHeight = outer + candidateHeaderHeight + safetyGap + candidateSourceHeight + safetyGap + candidateTargetHeight + safetyGap;
                int candidateRunHeight = MeasureRunCardHeight(cardWidth, showRun);
                bool candidateNeedsScrollbar = candidateFixedItemsHeight + candidateRunHeight + outer > viewportHeight;
                int candidateWidth = MeasureAvailableCardWidth(viewportWidth, outer);
                if (hadScrollbar == candidateNeedsScrollbar && cardWidth == candidateWidth)
                {
                    // When the run step is active and everything fits, the run card stretches to
                    // fill the rest of the viewport. With viewport 1000, fixed items 600, run 250
                    // and margin 10, it becomes max(250, 390) = 390, so the content height equals
                    // the viewport.
                    int candidateExpandedRunHeight = showRun && !candidateNeedsScrollbar ? Math.Max(candidateRunHeight, viewportHeight - candidateFixedItemsHeight - outer) : candidateRunHeight;
                    int candidateContentHeight = candidateFixedItemsHeight + candidateExpandedRunHeight + outer;
                    return new RootLayoutMetrics(candidateWidth, candidateHeaderHeight, candidateSourceHeight, candidateTargetHeight, candidateExpandedRunHeight, candidateContentHeight, candidateNeedsScrollbar);
                }

                hadScrollbar = candidateNeedsScrollbar;
                cardWidth = candidateWidth;
            }

            int headerHeight = MeasureHeaderHeight(cardWidth);
            int sourceHeight = MeasureEndpointCardHeight(sourceCard, sourceTitleLabel, sourceDescriptionLabel, refreshDrivesButton, sourceDriveMode, sourceFieldLabel, sourceDriveMode.Checked, cardWidth, showSource);
            int targetHeight = MeasureTargetCardHeight(cardWidth, showTarget);
            int fixedItemsHeight = outer + headerHeight + safetyGap + sourceHeight + safetyGap + targetHeight + safetyGap;
            int runHeight = MeasureRunCardHeight(cardWidth, showRun);
            bool needsScrollbar = fixedItemsHeight + runHeight + outer > viewportHeight;
            int expandedRunHeight = showRun && !needsScrollbar ? Math.Max(runHeight, viewportHeight - fixedItemsHeight - outer) : runHeight;
            int contentHeight = fixedItemsHeight + expandedRunHeight + outer;
            return new RootLayoutMetrics(cardWidth, headerHeight, sourceHeight, targetHeight, expandedRunHeight, contentHeight, needsScrollbar);
        }

        /// <summary>
        /// Card width is the viewport width minus the outer margin on both sides, but never below
        /// Px(400), even in a narrower viewport.
        /// </summary>
        private int MeasureAvailableCardWidth(int viewportWidth, int outer)
        {
            return Math.Max(Px(400), viewportWidth - outer * 2);
        }

        /// <summary>
        /// Gives the title the width left after padding and the two link labels with their spacing,
        /// so a long title wraps rather than overlapping them. The title row is as tall as the
        /// tallest of the three; the tag layout height and padding are added. Note that measuring
        /// also sets titleLabel.MaximumSize.
        /// </summary>
        private int MeasureHeaderHeight(int cardWidth)
        {
            int pad = Px(12);
            int linkDock = bannerLinkLabel.Width + Px(12) + bugReportLinkLabel.Width + Px(12);
            titleLabel.MaximumSize = new Size(cardWidth - pad * 2 - linkDock, 0);
            int titleRowHeight = Math.Max(
                Math.Max(titleLabel.GetPreferredSize(titleLabel.MaximumSize).Height, bannerLinkLabel.GetPreferredSize(Size.Empty).Height),
                bugReportLinkLabel.GetPreferredSize(Size.Empty).Height);
            HeaderTagLayout tagLayout = MeasureHeaderTagLayout(cardWidth);
            return pad + titleRowHeight + Px(10) + tagLayout.TotalHeight + pad;
        }

        /// <summary>
        /// Measures a source or target card. The title's MaximumSize is set here, so measuring also
        /// changes how the title wraps when shown. A fixed strip is reserved left of the toolbar,
        /// plus room for the action button only when the card is expanded. The title width is
        /// floored at Px(200).
        /// </summary>
        private int MeasureEndpointCardHeight(Control card, Label title, Label description, Button? actionButton, RadioButton driveMode, Label fieldLabel, bool showDrive, int cardWidth, bool expanded)
        {
            int pad = Px(12);
            int radioBandHeight = Px(22);
            int toolbarLeft = pad + Px(22) + Px(10);
            int actionButtonReserve = expanded && actionButton != null ? actionButton.Width + Px(16) : 0;
            int maxWidth = Math.Max(Px(200), cardWidth - toolbarLeft - pad - actionButtonReserve);
            title.MaximumSize = new Size(maxWidth, 0);
            int titleHeight = title.GetPreferredSize(title.MaximumSize).Height;
            // The toolbar row is as tall as the tallest of the radio band, the title and, only
            // when expanded, the action button.
            int toolbarHeight = Math.Max(Math.Max(radioBandHeight, titleHeight), expanded ? actionButton?.Height ?? 0 : 0);
            int selectedStateHeight = GetSelectedStateHeight(cardWidth);

            if (!expanded)
            {
                // Collapsed cards add a row for the metadata button only for the source card in
                // image mode whose path is an .imgcv2 file.
                bool showInlineMetadata = fieldLabel == sourceFieldLabel && !showDrive && IsImgcv2Path(sourceImagePath.Text);
                int inlineMetadataExtra = showInlineMetadata ? viewSourceMetadataButton.Height + Px(6) : 0;
                // Collapsed height: padding, toolbar, a small gap, the selected-state text, the
                // optional metadata row and bottom padding.
                return pad + toolbarHeight + Px(6) + selectedStateHeight + inlineMetadataExtra + pad;
            }

            int titleToRadio = Px(6);
            int radioToSelected = Px(6);
            int selectedToPadding = pad;

            // Expanded height adds the radio button row, a fixed-height picker row for the drive
            // list or path box, and the gaps between rows. This total does not depend on
            // showDrive.
            int expandedHeight = pad + toolbarHeight + titleToRadio + driveMode.Height + radioToSelected;
            int pickerHeight = Px(30);
            expandedHeight += pickerHeight + Px(6);
            expandedHeight += selectedStateHeight;
            expandedHeight += selectedToPadding;
            return expandedHeight;
        }
    }
}
