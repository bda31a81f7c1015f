/*
 * A modal form that lets the user choose which diagnostic items a bug report should include and
 * write a free-text description. The constructor builds the controls, applies the dark theme and
 * seeds them from the previous selection or the defaults. Each layout pass repositions every
 * control from the current client size. Continue copies the controls into a new
 * BugReportSelectionState in Selection and closes with OK. Cancel closes with Cancel and leaves
 * Selection as it was seeded, so callers must check DialogResult before trusting it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RawCopy.App
{
    internal sealed class BugReportSelectionDialog : Form
    {
        private static readonly Color BackgroundColor = Color.FromArgb(11, 13, 18);
        private static readonly Color SurfaceColor = Color.FromArgb(20, 23, 30);
        private static readonly Color BorderColor = Color.FromArgb(54, 61, 74);
        private static readonly Color AccentColor = Color.FromArgb(56, 189, 248);
        private static readonly Color TextPrimaryColor = Color.FromArgb(238, 242, 247);
        private static readonly Color TextMutedColor = Color.FromArgb(148, 163, 184);

        private readonly Label introLabel;
        private readonly CheckBox includeSessionLogCheckBox;
        private readonly CheckBox includeSourcePathCheckBox;
        private readonly CheckBox includeTargetPathCheckBox;
        private readonly CheckBox includeAppAndOsVersionCheckBox;
        private readonly CheckBox includeDesktopResolutionCheckBox;
        private readonly CheckBox includeScreenshotCheckBox;
        private readonly CheckBox includeCurrentStateSummaryCheckBox;
        private readonly CheckBox includeJobTagCheckBox;
        private readonly CheckBox includeJobNotesCheckBox;
        private readonly CheckBox redactFileNamesCheckBox;
        private readonly Label commentLabel;
        private readonly TextBox commentTextBox;
        private readonly Button nextButton;
        private readonly Button cancelButton;

        /// <summary>
        /// Holds the seed state (the last selection or the defaults) until Continue replaces it
        /// with a snapshot of the controls. After Cancel or Escape it still holds the seed, not any
        /// edits made in the dialog.
        /// </summary>
        public BugReportSelectionState Selection { get; private set; }

        /// <summary>
        /// Starts from the last selection used, or from the defaults when there is none.
        /// </summary>
        public BugReportSelectionDialog(BugReportSelectionState? lastSelection)
        {
            introLabel = new Label
            {
                AutoSize = false,
                Text = "Choose what the bug report includes. The next step shows the exact report; nothing is sent before you press Send there.",
            };
            includeSessionLogCheckBox = new CheckBox { Text = "Session log", AutoSize = true };
            includeSourcePathCheckBox = new CheckBox { Text = "Source path", AutoSize = true };
            includeTargetPathCheckBox = new CheckBox { Text = "Target path", AutoSize = true };
            includeAppAndOsVersionCheckBox = new CheckBox { Text = "App and OS version", AutoSize = true };
            includeDesktopResolutionCheckBox = new CheckBox { Text = "Desktop resolution", AutoSize = true };
            includeScreenshotCheckBox = new CheckBox { Text = "Screenshot of the window (PNG)", AutoSize = true };
            includeCurrentStateSummaryCheckBox = new CheckBox { Text = "Current state summary", AutoSize = true };
            includeJobTagCheckBox = new CheckBox { Text = "Job Tag", AutoSize = true };
            includeJobNotesCheckBox = new CheckBox { Text = "Job notes", AutoSize = true };
            redactFileNamesCheckBox = new CheckBox { Text = "Redact file names (the screenshot is sent as it is)", AutoSize = true };
            commentLabel = new Label { Text = "What went wrong?", AutoSize = true };
            commentTextBox = new TextBox
            {
                Multiline = true,
                AcceptsReturn = true,
                ScrollBars = ScrollBars.Vertical,
            };
            nextButton = new Button { Text = "Continue" };
            cancelButton = new Button { Text = "Cancel" };

            Text = "Submit Bug Report";
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(640, 760);
            Size = new Size(720, 820);
            BackColor = BackgroundColor;
            ForeColor = TextPrimaryColor;
            Font = new Font("Segoe UI", 9.5f, FontStyle.Regular, GraphicsUnit.Point);
            // Assigning the form's CancelButton makes Escape click cancelButton, so Escape runs
            // the same handler and closes with DialogResult.Cancel.
            CancelButton = cancelButton;

            Controls.AddRange(new Control[]
            {
                introLabel,
                includeSessionLogCheckBox,
                includeSourcePathCheckBox,
                includeTargetPathCheckBox,
                includeAppAndOsVersionCheckBox,
                includeDesktopResolutionCheckBox,
                includeScreenshotCheckBox,
                includeCurrentStateSummaryCheckBox,
                includeJobTagCheckBox,
                includeJobNotesCheckBox,
                redactFileNamesCheckBox,
                commentLabel,
                commentTextBox,
                nextButton,
                cancelButton,
            });

            ConfigureTheme();
            // A null lastSelection falls back to the default state, so ApplyState always receives
            // a non-null state.
            Selection = lastSelection ?? BugReportSelectionState.CreateDefault();
            ApplyState(Selection);

            // Handlers are attached only after the controls are seeded, and the only handlers are
            // these two button clicks.
            nextButton.Click += OnNextButtonClick;
            cancelButton.Click += OnCancelButtonClick;
        }

        /// <summary>
        /// Runs on every layout pass, including resizes. Calling base first and then LayoutUi means
        /// the absolute positions set here are the ones that stay.
        /// </summary>
        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            LayoutUi();
        }

        /// <summary>
        /// Copies each state field into its matching control, field for field. It is the inverse of
        /// CaptureState, so a field added to one must be added to the other.
        /// </summary>
        private void ApplyState(BugReportSelectionState state)
        {
            commentTextBox.Text = state.FreeformCommentText;
            includeSessionLogCheckBox.Checked = state.IncludeSessionLog;
            includeSourcePathCheckBox.Checked = state.IncludeSourcePath;
            includeTargetPathCheckBox.Checked = state.IncludeTargetPath;
            includeAppAndOsVersionCheckBox.Checked = state.IncludeAppAndOsVersion;
            includeDesktopResolutionCheckBox.Checked = state.IncludeDesktopResolution;
            includeScreenshotCheckBox.Checked = state.IncludeScreenshot;
            includeCurrentStateSummaryCheckBox.Checked = state.IncludeCurrentStateSummary;
            includeJobTagCheckBox.Checked = state.IncludeJobTag;
            includeJobNotesCheckBox.Checked = state.IncludeJobNotes;
            redactFileNamesCheckBox.Checked = state.RedactFileNames;
        }

        /// <summary>
        /// The arguments are positional and all but the first are bools. Their order must match the
        /// BugReportSelectionState constructor exactly, because swapping two of them still compiles
        /// but records the wrong choice.
        /// </summary>
        private BugReportSelectionState CaptureState()
        {
            return new BugReportSelectionState(
                commentTextBox.Text,
                includeSessionLogCheckBox.Checked,
                includeSourcePathCheckBox.Checked,
                includeTargetPathCheckBox.Checked,
                includeAppAndOsVersionCheckBox.Checked,
                includeDesktopResolutionCheckBox.Checked,
                includeScreenshotCheckBox.Checked,
                includeCurrentStateSummaryCheckBox.Checked,
                includeJobTagCheckBox.Checked,
                includeJobNotesCheckBox.Checked,
                redactFileNamesCheckBox.Checked);
        }

        /// <summary>
        /// Stacks the controls top to bottom with a running y: the intro, the ten checkboxes, the
        /// comment label, then the comment box, which absorbs whatever height is left above a
        /// 72-pixel button strip at the bottom. For example, with a client area of 704×781,
        /// buttonTop = 781 − 20 − 72 = 689 (when that exceeds the minimum), the comment box ends at
        /// 677, and the buttons sit at y = 705.
        /// </summary>
        private void LayoutUi()
        {
            const int outerMargin = 20;
            const int sectionSpacing = 12;
            const int rowSpacing = 8;
            const int buttonAreaHeight = 72;
            const int buttonHeight = 40;
            const int buttonWidth = 112;
            const int buttonSpacing = 10;

            int contentLeft = outerMargin;
            // The 100-pixel floor keeps widths positive when the client area is narrower than the
            // two margins.
            int contentWidth = Math.Max(100, ClientSize.Width - (outerMargin * 2));
            int y = outerMargin;

            // The intro label has AutoSize turned off, so its text wraps inside this fixed
            // 48-pixel-high box.
            introLabel.Bounds = new Rectangle(contentLeft, y, contentWidth, 48);
            y = introLabel.Bottom + sectionSpacing;

            // The checkboxes are AutoSize, so each row's height comes from the font. y advances by
            // that height plus rowSpacing, in the order listed here, not in the order of Controls.
            foreach (var control in new Control[]
                     {
                         includeSessionLogCheckBox,
                         includeSourcePathCheckBox,
                         includeTargetPathCheckBox,
                         includeAppAndOsVersionCheckBox,
                         includeDesktopResolutionCheckBox,
                         includeScreenshotCheckBox,
                         includeCurrentStateSummaryCheckBox,
                         includeJobTagCheckBox,
                         includeJobNotesCheckBox,
                         redactFileNamesCheckBox
                     })
            {
                control.Location = new Point(contentLeft, y);
                y += control.Height + rowSpacing;
            }

            y += sectionSpacing;
            commentLabel.Location = new Point(contentLeft, y);
            y = commentLabel.Bottom + rowSpacing;

            // This reserves at least 160 pixels for the comment box plus the spacing below it.
            // When the client area is too short for that, the buttons are pushed further down
            // instead of the box shrinking.
            int minimumButtonTop = y + 160 + sectionSpacing;
            int buttonTop = Math.Max(minimumButtonTop, ClientSize.Height - outerMargin - buttonAreaHeight);
            int commentBottom = buttonTop - sectionSpacing;
            // The box's bottom edge stops sectionSpacing above the button strip. Because buttonTop
            // is at least y + 172, commentBottom − y is at least 160 here.
            commentTextBox.Bounds = new Rectangle(
                contentLeft,
                y,
                contentWidth,
                Math.Max(160, commentBottom - y));

            // Centres the 40-pixel buttons vertically in the 72-pixel strip: (72 − 40) / 2 = 16.
            int buttonY = buttonTop + ((buttonAreaHeight - buttonHeight) / 2);
            // This is the right edge of Cancel, inset 16 pixels beyond the outer margin. With a
            // client width of 704, Cancel spans 556–668 and Continue spans 434–546.
            int cancelLeft = ClientSize.Width - outerMargin - 16;
            cancelButton.SetBounds(cancelLeft - buttonWidth, buttonY, buttonWidth, buttonHeight);
            // This reads cancelButton.Left, so it must run after Cancel's SetBounds.
            nextButton.SetBounds(cancelButton.Left - buttonSpacing - buttonWidth, buttonY, buttonWidth, buttonHeight);
        }

        private void ConfigureTheme()
        {
            introLabel.ForeColor = TextMutedColor;
            commentLabel.ForeColor = TextPrimaryColor;
            // Each call creates a new Font object, and this one is assigned only to the comment
            // label.
            commentLabel.Font = new Font("Segoe UI Semibold", 8f, FontStyle.Regular, GraphicsUnit.Point);

            foreach (var checkBox in new[]
                     {
                         includeSessionLogCheckBox,
                         includeSourcePathCheckBox,
                         includeTargetPathCheckBox,
                         includeAppAndOsVersionCheckBox,
                         includeDesktopResolutionCheckBox,
                         includeScreenshotCheckBox,
                         includeCurrentStateSummaryCheckBox,
                         includeJobTagCheckBox,
                         includeJobNotesCheckBox,
                         redactFileNamesCheckBox
                     })
            {
                // The checkboxes get a flat style, and their BackColor is set to the form
                // background so they blend into it.
                checkBox.FlatStyle = FlatStyle.Flat;
                checkBox.ForeColor = TextPrimaryColor;
                checkBox.BackColor = BackgroundColor;
            }

            commentTextBox.BorderStyle = BorderStyle.FixedSingle;
            commentTextBox.BackColor = SurfaceColor;
            commentTextBox.ForeColor = TextPrimaryColor;

            ConfigureButton(nextButton, emphasized: true);
            ConfigureButton(cancelButton, emphasized: false);
        }

        /// <summary>
        /// The emphasized button gets an accent fill and border with near-black text. The other
        /// gets the surface fill with the neutral border and primary text.
        /// </summary>
        private static void ConfigureButton(Button button, bool emphasized)
        {
            // Turning off UseVisualStyleBackColor lets the BackColor assigned below take effect.
            button.UseVisualStyleBackColor = false;
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 1;
            button.BackColor = emphasized ? AccentColor : SurfaceColor;
            button.ForeColor = emphasized ? Color.FromArgb(9, 13, 18) : TextPrimaryColor;
            button.FlatAppearance.BorderColor = emphasized ? AccentColor : BorderColor;
            button.Font = new Font("Segoe UI Semibold", 8.5f, FontStyle.Regular, GraphicsUnit.Point);
        }

        /// <summary>
        /// Snapshots the controls into Selection before closing, so the caller reads the user's
        /// choices once ShowDialog returns OK.
        /// </summary>
        private void OnNextButtonClick(object sender, EventArgs e)
        {
            Selection = CaptureState();
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Closes without touching Selection, so it keeps its seeded value.
        /// </summary>
        private void OnCancelButtonClick(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }
}
