/*
 * Shows the inspection result for one imgcv2 file as a window with three switchable views: a
 * summary, the latest job tag and notes, and the embedded log. The constructor fills each
 * read-only text box from the inspection result and the report builder, then BuildUi lays out the
 * controls and shows the requested view. The three save actions ask for a target with a save
 * dialog, write plain text there, and record that folder in the settings store. Later saves then
 * start in the same folder. The summary, latest-job and log text come from the in-memory
 * inspection result, but the full job history is read again from the file on disk.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using RawCopy.Core.Imgcv2;

namespace RawCopy.App;

/// <summary>
/// A plain Form whose tabs are hand-built: each "tab" is a Panel whose visibility is switched, with
/// a flat Button per tab.
/// </summary>
public sealed class Imgcv2MetadataDialog : Form
{
    /// <summary>
    /// Chooses which view is showing when the dialog opens.
    /// </summary>
    public enum Tab
    {
        Summary,
        Job,
        Log
    }

    /// <summary>
    /// Source file path, used for the window title, the default export file names, the export
    /// folder fallback and re-reading the job history.
    /// </summary>
    private readonly string path;
    private readonly Imgcv2InspectionResult inspection;
    private readonly AppSettingsStore settingsStore;
    private readonly Button summaryTabButton = new() { Text = "Summary", Width = 104, Height = 34 };
    private readonly Button jobTabButton = new() { Text = "Job", Width = 88, Height = 34 };
    private readonly Button logTabButton = new() { Text = "Log", Width = 88, Height = 34 };
    /// <summary>
    /// All three views are docked Fill inside this host and overlap exactly, so only their Visible
    /// flags decide which one is seen.
    /// </summary>
    private readonly Panel contentHost = new() { Dock = DockStyle.Fill, BackColor = SurfaceColor };
    private readonly Panel summaryView = new() { Dock = DockStyle.Fill, BackColor = SurfaceColor };
    private readonly Panel jobView = new() { Dock = DockStyle.Fill, BackColor = SurfaceColor };
    private readonly Panel logView = new() { Dock = DockStyle.Fill, BackColor = SurfaceColor };
    private readonly TextBox summaryBox = new()
    {
        Multiline = true,
        ReadOnly = true,
        ScrollBars = ScrollBars.Vertical,
        WordWrap = true,
        BorderStyle = BorderStyle.FixedSingle,
        Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point)
    };
    /// <summary>
    /// Log text is shown unwrapped in a monospaced font, so its lines keep their own breaks and
    /// column alignment.
    /// </summary>
    private readonly TextBox logBox = new()
    {
        Multiline = true,
        ReadOnly = true,
        ScrollBars = ScrollBars.Vertical,
        WordWrap = false,
        BorderStyle = BorderStyle.FixedSingle,
        Font = new Font("Consolas", 9F, FontStyle.Regular, GraphicsUnit.Point)
    };
    private readonly Button saveLogButton = new() { Text = "Save Log...", AutoSize = true };
    private readonly TextBox jobBox = new()
    {
        Multiline = true,
        ReadOnly = true,
        ScrollBars = ScrollBars.Vertical,
        WordWrap = true,
        BorderStyle = BorderStyle.FixedSingle,
        Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point)
    };
    private readonly Button saveLatestJobButton = new() { Text = "Save Latest...", AutoSize = true };
    private readonly Button saveAllJobChangesButton = new() { Text = "Save All Changes...", AutoSize = true };

    public Imgcv2MetadataDialog(string path, Imgcv2InspectionResult inspection, AppSettingsStore settingsStore, Tab initialTab = Tab.Summary)
    {
        this.path = path;
        this.inspection = inspection;
        this.settingsStore = settingsStore;

        Text = $"imgcv2 Metadata - {Path.GetFileName(path)}";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new System.Drawing.Size(760, 560);
        Width = 900;
        Height = 680;
        BackColor = BackgroundColor;
        ForeColor = TextPrimaryColor;
        Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

        summaryBox.Dock = DockStyle.Fill;
        summaryBox.BackColor = SurfaceRaisedColor;
        summaryBox.ForeColor = ForeColor;
        summaryBox.Text = Imgcv2TextReportBuilder.BuildSummaryText(path, inspection);

        logBox.Dock = DockStyle.Fill;
        logBox.BackColor = SurfaceRaisedColor;
        logBox.ForeColor = TextMutedColor;
        // A null, empty or whitespace-only log shows a placeholder here; SaveLog applies the same
        // test, so the placeholder itself is never written to a file.
        logBox.Text = string.IsNullOrWhiteSpace(inspection.LogText)
            ? "No embedded log found."
            : inspection.LogText;
        saveLogButton.Click += (_, _) => SaveLog();
        StyleButton(saveLogButton, accent: false);

        jobBox.Dock = DockStyle.Fill;
        jobBox.BackColor = SurfaceRaisedColor;
        jobBox.ForeColor = ForeColor;
        jobBox.Text = Imgcv2TextReportBuilder.BuildLatestJobText(inspection);
        saveLatestJobButton.Click += (_, _) => SaveLatestJobContext();
        // The handler awaits the history read, so the save dialog appears only after the file has
        // been read again.
        saveAllJobChangesButton.Click += async (_, _) => await SaveAllJobChangesAsync();
        // Save Latest is enabled only when a job context exists, while Save All depends on the
        // capability flag; SaveAllJobChangesAsync still handles an empty history on its own.
        saveLatestJobButton.Enabled = inspection.LatestJobContext is not null;
        saveAllJobChangesButton.Enabled = inspection.Capabilities.CanExportJobHistory;
        StyleButton(saveLatestJobButton, accent: false);
        StyleButton(saveAllJobChangesButton, accent: false);

        BuildUi(initialTab);
    }

    private void BuildUi(Tab initialTab)
    {
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = BackgroundColor,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(10)
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // The tab strip gets a fixed 44 px row and the content takes all remaining height.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = false,
            BackColor = BackgroundColor,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(0),
            Margin = new Padding(0, 0, 0, 8)
        };

        StyleTabButton(summaryTabButton);
        StyleTabButton(jobTabButton);
        StyleTabButton(logTabButton);
        summaryTabButton.Click += (_, _) => SelectTab(summaryView);
        jobTabButton.Click += (_, _) => SelectTab(jobView);
        logTabButton.Click += (_, _) => SelectTab(logView);

        buttons.Controls.Add(summaryTabButton);
        buttons.Controls.Add(jobTabButton);
        buttons.Controls.Add(logTabButton);
        var jobActions = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 56,
            BackColor = SurfaceColor,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(10, 10, 10, 8)
        };
        jobActions.Controls.Add(saveLatestJobButton);
        jobActions.Controls.Add(saveAllJobChangesButton);

        var logActions = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 56,
            BackColor = SurfaceColor,
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            Padding = new Padding(10, 10, 10, 8)
        };
        logActions.Controls.Add(saveLogButton);

        // The Fill text box is added before the Bottom action bar on purpose: WinForms docks the
        // last-added control first, so the bar takes its 56 px strip and the box fills what is
        // left instead of running underneath it.
        summaryView.Controls.Add(summaryBox);
        jobView.Controls.Add(jobBox);
        jobView.Controls.Add(jobActions);
        logView.Controls.Add(logBox);
        logView.Controls.Add(logActions);

        contentHost.Controls.Add(summaryView);
        contentHost.Controls.Add(jobView);
        contentHost.Controls.Add(logView);

        root.Controls.Add(buttons, 0, 0);
        root.Controls.Add(contentHost, 0, 1);
        Controls.Add(root);

        // The discard arm also catches any Tab value outside the three named ones, so an
        // out-of-range value opens the summary.
        var tab = initialTab switch
        {
            Tab.Job => jobView,
            Tab.Log => logView,
            _ => summaryView
        };
        SelectTab(tab);
    }

    /// <summary>
    /// Visibility is decided by reference equality, so exactly one view shows when given one of the
    /// three panels; any other control would hide all three. Button colours follow from each view's
    /// Visible state, so the tab strip and the content stay in step.
    /// </summary>
    private void SelectTab(Control selectedView)
    {
        summaryView.Visible = ReferenceEquals(selectedView, summaryView);
        jobView.Visible = ReferenceEquals(selectedView, jobView);
        logView.Visible = ReferenceEquals(selectedView, logView);

        UpdateTabButtonState(summaryTabButton, summaryView.Visible);
        UpdateTabButtonState(jobTabButton, jobView.Visible);
        UpdateTabButtonState(logTabButton, logView.Visible);
    }

    /// <summary>
    /// Sets the unselected look; UpdateTabButtonState later swaps in the raised colours and accent
    /// border for whichever tab is selected.
    /// </summary>
    private void StyleTabButton(Button button)
    {
        button.UseVisualStyleBackColor = false;
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = BorderColor;
        button.FlatAppearance.MouseOverBackColor = SurfaceRaisedColor;
        button.FlatAppearance.MouseDownBackColor = SurfaceRaisedColor;
        button.Margin = new Padding(0, 0, 8, 0);
        button.BackColor = SurfaceColor;
        button.ForeColor = TextMutedColor;
    }

    private void UpdateTabButtonState(Button button, bool selected)
    {
        button.BackColor = selected ? SurfaceRaisedColor : SurfaceColor;
        button.ForeColor = selected ? TextPrimaryColor : TextMutedColor;
        button.FlatAppearance.BorderColor = selected ? AccentColor : BorderColor;
    }

    /// <summary>
    /// With accent false the button blends into the background with a grey border; with accent true
    /// it is filled with the accent colour and uses black text for contrast.
    /// </summary>
    private static void StyleButton(Button button, bool accent)
    {
        button.UseVisualStyleBackColor = false;
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = accent ? AccentColor : BorderColor;
        button.FlatAppearance.MouseOverBackColor = accent
            ? System.Drawing.Color.FromArgb(72, 201, 255)
            : System.Drawing.Color.FromArgb(35, 40, 50);
        button.FlatAppearance.MouseDownBackColor = accent
            ? System.Drawing.Color.FromArgb(35, 151, 204)
            : System.Drawing.Color.FromArgb(28, 33, 43);
        button.BackColor = accent ? AccentColor : BackgroundColor;
        button.ForeColor = accent ? System.Drawing.Color.Black : TextPrimaryColor;
    }

    private void SaveLog()
    {
        if (string.IsNullOrWhiteSpace(inspection.LogText))
        {
            MessageBox.Show(this, "There is no embedded log to save.", "Save Log", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dialog = new SaveFileDialog
        {
            Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
            FileName = Path.GetFileNameWithoutExtension(path) + "-log.txt",
            OverwritePrompt = true,
            InitialDirectory = GetPreferredExportDirectory()
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // The dialog has already confirmed any overwrite. The folder is recorded only after the
        // write returns, so a write that throws leaves the stored folder unchanged.
        File.WriteAllText(dialog.FileName, inspection.LogText);
        RememberExportDirectory(dialog.FileName);
    }

    private void SaveLatestJobContext()
    {
        if (inspection.LatestJobContext is null)
        {
            MessageBox.Show(this, "There is no Job Tag / Notes data to save.", "Save Latest", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dialog = new SaveFileDialog
        {
            Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
            FileName = Path.GetFileNameWithoutExtension(path) + "-job-latest.txt",
            OverwritePrompt = true,
            InitialDirectory = GetPreferredExportDirectory()
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // Rebuilds the text with the same builder the Job view used, rather than reading jobBox,
        // so the saved file matches what the view shows.
        File.WriteAllText(dialog.FileName, Imgcv2TextReportBuilder.BuildLatestJobText(inspection));
        RememberExportDirectory(dialog.FileName);
    }

    private async Task SaveAllJobChangesAsync()
    {
        // The history is read from the file at path when the button is clicked, not taken from the
        // inspection result. A file that changed since the dialog opened is therefore exported in
        // its current state.
        var history = await Imgcv2MetadataReader.ReadJobContextHistoryAsync(path);
        if (history.Count == 0)
        {
            MessageBox.Show(this, "There are no Job Tag / Notes revisions to save.", "Save All Changes", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        using var dialog = new SaveFileDialog
        {
            Filter = "Text files (*.txt)|*.txt|All files (*.*)|*.*",
            FileName = Path.GetFileNameWithoutExtension(path) + "-job-history.txt",
            OverwritePrompt = true,
            InitialDirectory = GetPreferredExportDirectory()
        };

        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // The file path is passed along with the history, so the report can name its source.
        File.WriteAllText(dialog.FileName, Imgcv2TextReportBuilder.BuildAllJobChangesText(path, history));
        RememberExportDirectory(dialog.FileName);
    }

    /// <summary>
    /// Uses the last stored export folder, then the source file's folder (a relative path resolves
    /// against the current directory), then My Documents. The middle step is null only when the
    /// full path is a root such as "C:\".
    /// </summary>
    private string GetPreferredExportDirectory()
    {
        return settingsStore.GetLastExportDirectory()
            ?? Path.GetDirectoryName(Path.GetFullPath(path))
            ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
    }

    private void RememberExportDirectory(string filePath)
    {
        // The folder is taken from the full path of the chosen file, e.g. "D:\out\disk01-log.txt"
        // gives "D:\out", and an empty result is not stored.
        var directory = Path.GetDirectoryName(Path.GetFullPath(filePath));
        if (string.IsNullOrWhiteSpace(directory))
        {
            return;
        }

        settingsStore.SetLastExportDirectory(directory);
    }

    /// <summary>
    /// Dark palette shared by all controls here. Selected tabs use SurfaceRaisedColor with an
    /// AccentColor border and TextPrimaryColor text; unselected tabs use SurfaceColor, BorderColor
    /// and TextMutedColor.
    /// </summary>
    private static readonly System.Drawing.Color BackgroundColor = System.Drawing.Color.FromArgb(11, 13, 18);
    private static readonly System.Drawing.Color SurfaceColor = System.Drawing.Color.FromArgb(20, 23, 30);
    private static readonly System.Drawing.Color SurfaceRaisedColor = System.Drawing.Color.FromArgb(27, 31, 40);
    private static readonly System.Drawing.Color BorderColor = System.Drawing.Color.FromArgb(54, 61, 74);
    private static readonly System.Drawing.Color AccentColor = System.Drawing.Color.FromArgb(56, 189, 248);
    private static readonly System.Drawing.Color TextPrimaryColor = System.Drawing.Color.FromArgb(238, 242, 247);
    private static readonly System.Drawing.Color TextMutedColor = System.Drawing.Color.FromArgb(148, 163, 184);
}
