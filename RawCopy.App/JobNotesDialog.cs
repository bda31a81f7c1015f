using System.Drawing;
using System.Windows.Forms;

namespace RawCopy.App;

/// <summary>
/// Edits the Job Notes of an .imgcv2 target. In append-only mode (a completed image) the existing
/// notes are shown read-only and the user writes only the text to add below them.
/// </summary>
public sealed class JobNotesDialog : Form
{
    private static readonly Color BackgroundColor = Color.FromArgb(11, 13, 18);
    private static readonly Color SurfaceColor = Color.FromArgb(20, 23, 30);
    private static readonly Color BorderColor = Color.FromArgb(54, 61, 74);
    private static readonly Color AccentColor = Color.FromArgb(56, 189, 248);
    private static readonly Color TextPrimaryColor = Color.FromArgb(238, 242, 247);
    private static readonly Color TextMutedColor = Color.FromArgb(148, 163, 184);

    private readonly string originalNotes;
    private readonly bool isAppendOnlyMode;
    private readonly Label introLabel = new() { AutoSize = true, Margin = new Padding(0, 0, 0, 8) };
    private readonly TextBox existingNotesBox = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true, Dock = DockStyle.Fill };
    private readonly Label addLabel = new() { Text = "Add below:", AutoSize = true, Margin = new Padding(0, 8, 0, 4) };
    private readonly TextBox notesBox = new() { Multiline = true, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical, WordWrap = true, Dock = DockStyle.Fill };
    /// <summary>
    /// DialogResult on the button closes the dialog with OK when clicked, so no click handler is
    /// needed; the caller reads ResultingNotes afterwards.
    /// </summary>
    private readonly Button saveButton = new() { Text = "Save", DialogResult = DialogResult.OK, Width = 96, Height = 32 };
    private readonly Button cancelButton = new() { Text = "Cancel", DialogResult = DialogResult.Cancel, Width = 96, Height = 32 };

    public JobNotesDialog(string notes, bool isAppendOnlyMode)
    {
        // Null notes become empty, so ResultingNotes can always read Length and call TrimEnd on
        // originalNotes.
        originalNotes = notes ?? string.Empty;
        this.isAppendOnlyMode = isAppendOnlyMode;

        Text = isAppendOnlyMode ? "Job Notes - Append" : "Job Notes";
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = false;
        MinimumSize = new Size(520, 400);
        Width = 680;
        // Append-only mode stacks two text boxes, so the window is taller.
        Height = isAppendOnlyMode ? 600 : 480;
        BackColor = BackgroundColor;
        ForeColor = TextPrimaryColor;
        Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

        introLabel.ForeColor = TextMutedColor;
        introLabel.Text = isAppendOnlyMode
            ? "This image is completed. Its notes cannot be changed; text written below is added after them."
            : "Notes are stored inside the TARGET .imgcv2 file and every change is kept in its history.";
        addLabel.ForeColor = TextPrimaryColor;
        StyleTextBox(existingNotesBox, TextMutedColor);
        StyleTextBox(notesBox, TextPrimaryColor);
        existingNotesBox.Text = originalNotes;
        // In append-only mode the editable box starts empty. Everything typed there is only the
        // addition, which ResultingNotes joins below originalNotes.
        notesBox.Text = isAppendOnlyMode ? string.Empty : originalNotes;
        StyleButton(saveButton, accent: true);
        StyleButton(cancelButton, accent: false);
        // Escape triggers the Cancel button and closes the dialog with DialogResult.Cancel.
        CancelButton = cancelButton;
        // The read-only notes take no tab stop, so the box being written in gets the focus.
        existingNotesBox.TabStop = false;

        BuildUi();
    }

    /// <summary>
    /// The notes to store: the edited text, or in append-only mode the existing notes with the
    /// added text on the lines below (unchanged when nothing was added).
    /// </summary>
    public string ResultingNotes
    {
        get
        {
            if (!isAppendOnlyMode)
            {
                return notesBox.Text;
            }

            // Whitespace-only input counts as nothing added. The stored notes then stay exactly as
            // they were, trailing whitespace included.
            var addition = notesBox.Text.Trim();
            if (addition.Length == 0)
            {
                return originalNotes;
            }

            // TrimEnd drops trailing blank lines from the old notes so the addition starts on the
            // next line. Example: "Seen bad sector\r\n\r\n" plus " recheck " gives "Seen bad
            // sector" + NewLine + "recheck".
            return originalNotes.Length == 0
                ? addition
                : originalNotes.TrimEnd() + Environment.NewLine + addition;
        }
    }

    private void BuildUi()
    {
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            BackColor = BackgroundColor,
            ColumnCount = 1,
            Padding = new Padding(12)
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoSize = true,
            BackColor = BackgroundColor,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Margin = new Padding(0, 10, 0, 0)
        };
        cancelButton.Margin = new Padding(8, 0, 0, 0);
        saveButton.Margin = new Padding(8, 0, 0, 0);
        // With RightToLeft flow, the first control added sits at the right edge. Cancel is
        // therefore rightmost, with Save to its left.
        buttons.Controls.Add(cancelButton);
        buttons.Controls.Add(saveButton);

        root.Controls.Add(introLabel);
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        if (isAppendOnlyMode)
        {
            root.Controls.Add(existingNotesBox);
            // The remaining height is split 55 to 45 between the old notes and the addition.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 55F));
            root.Controls.Add(addLabel);
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.Controls.Add(notesBox);
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 45F));
        }
        else
        {
            root.Controls.Add(notesBox);
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        }

        root.Controls.Add(buttons);
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // There is one row per added control, in order: three rows normally and five in
        // append-only mode.
        root.RowCount = root.RowStyles.Count;
        Controls.Add(root);
    }

    private static void StyleTextBox(TextBox textBox, Color foreColor)
    {
        textBox.BorderStyle = BorderStyle.FixedSingle;
        textBox.BackColor = SurfaceColor;
        textBox.ForeColor = foreColor;
        textBox.Margin = new Padding(0);
    }

    private static void StyleButton(Button button, bool accent)
    {
        button.UseVisualStyleBackColor = false;
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = accent ? AccentColor : BorderColor;
        button.BackColor = accent ? AccentColor : SurfaceColor;
        button.ForeColor = accent ? Color.FromArgb(9, 13, 18) : TextPrimaryColor;
    }
}
