using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using RawCopy.Core;

namespace RawCopy.App;

public sealed partial class MainForm : Form
{
    private BugReportSelectionState? lastBugReportSelection;

    /// <summary>
    /// Asks what to include, shows the exact report, and posts that text on Send. Back in the
    /// preview returns to the selection with the choices kept.
    /// </summary>
    private async Task SubmitBugReportAsync()
    {
        // Taken before any dialog covers the window.
        var screenshotPng = CaptureWindowPng();
        string reportJson;
        while (true)
        {
            using var selectionDialog = new BugReportSelectionDialog(lastBugReportSelection);
            if (selectionDialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            lastBugReportSelection = selectionDialog.Selection;
            reportJson = DiagnosticsPayloadBuilder.BuildBugReport(lastBugReportSelection, CaptureBugReportSnapshot(screenshotPng));
            using var previewDialog = new BugReportPreviewDialog(reportJson);
            if (previewDialog.ShowDialog(this) == DialogResult.OK)
            {
                break;
            }
        }

        bugReportLinkLabel.Enabled = false;
        try
        {
            var receipt = await DiagnosticsClient.SendBugReportAsync(reportJson, CancellationToken.None);
            AddLogLine($"Bug report sent to {DiagnosticsClient.ServerAddress}; receipt {receipt}.");
            // The choices stay for the next report; the comment was about this one.
            lastBugReportSelection = lastBugReportSelection with { FreeformCommentText = string.Empty };
            MessageBox.Show(this, $"The bug report was sent. Receipt: {receipt}", "Bug Report Sent", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            // Whatever stopped the report is told, never thrown into the window.
            AddLogLine($"Bug report could not be sent to {DiagnosticsClient.ServerAddress}: {ex.Message}");
            MessageBox.Show(this, "The bug report could not be sent: " + ex.Message, "Bug Report Not Sent", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            bugReportLinkLabel.Enabled = true;
        }
    }

    private BugReportSnapshot CaptureBugReportSnapshot(byte[]? screenshotPng)
    {
        var sourcePath = GetBugReportPath(isSource: true);
        var targetPath = GetBugReportPath(isSource: false);
        var filePaths = new List<string>();
        if (sourceImageMode.Checked && sourcePath is not null)
        {
            filePaths.Add(sourcePath);
        }

        if (targetImageMode.Checked && targetPath is not null)
        {
            filePaths.Add(targetPath);
        }

        var screen = Screen.FromControl(this).Bounds;
        return new BugReportSnapshot(
            sessionLogBox.Text,
            sourcePath,
            targetPath,
            $"{screen.Width}x{screen.Height}",
            screenshotPng,
            statusLabel.Text + Environment.NewLine + selectionSummaryLabel.Text,
            jobTagTextBox.Text.Trim(),
            currentJobNotes,
            filePaths);
    }

    /// <summary>
    /// The image file's path, or the selected drive's device path; null when nothing is chosen or
    /// the target is Read Only.
    /// </summary>
    private string? GetBugReportPath(bool isSource)
    {
        if (isSource ? sourceImageMode.Checked : targetImageMode.Checked)
        {
            var path = (isSource ? sourceImagePath : targetImagePath).Text.Trim();
            return path.Length == 0 ? null : path;
        }

        if (isSource ? sourceDriveMode.Checked : targetDriveMode.Checked)
        {
            return ((isSource ? sourceDriveList : targetDriveList).SelectedItem as CopyEndpoint)?.Path;
        }

        return null;
    }

    /// <summary>
    /// Copies the window's area of the screen (DrawToBitmap paints little of the window under Mono).
    /// </summary>
    private byte[]? CaptureWindowPng()
    {
        try
        {
            using var bitmap = new Bitmap(Width, Height);
            using (var graphics = Graphics.FromImage(bitmap))
            {
                graphics.CopyFromScreen(Bounds.Location, Point.Empty, Bounds.Size);
            }

            using var png = new MemoryStream();
            bitmap.Save(png, ImageFormat.Png);
            return png.ToArray();
        }
        catch (Exception ex)
        {
            AddLogLine("No screenshot for the bug report: " + ex.Message);
            return null;
        }
    }
}
