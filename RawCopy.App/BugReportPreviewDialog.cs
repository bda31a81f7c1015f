/*
 * Shows a modal window with the bug report JSON in a read-only, unwrapped monospace box, together
 * with the server authority it will be posted to. Send closes the window with DialogResult.OK and
 * Back closes it with Cancel, so the caller can tell from the result whether to send. Controls are
 * positioned by hand in OnLayout instead of by docking. ConfigureTheme applies the dark palette
 * after construction.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RawCopy.App;

internal sealed class BugReportPreviewDialog : Form
{
    private static readonly Color BackgroundColor = Color.FromArgb(11, 13, 18);
    private static readonly Color SurfaceColor = Color.FromArgb(20, 23, 30);
    private static readonly Color BorderColor = Color.FromArgb(54, 61, 74);
    private static readonly Color AccentColor = Color.FromArgb(56, 189, 248);
    private static readonly Color TextPrimaryColor = Color.FromArgb(238, 242, 247);
    private static readonly Color TextMutedColor = Color.FromArgb(148, 163, 184);

    private readonly Label introLabel;
    private readonly TextBox jsonTextBox;
    private readonly Button sendButton;
    private readonly Button backButton;

    public BugReportPreviewDialog(string json)
    {
        this.introLabel = new Label
        {
            AutoSize = false,
        };

        this.jsonTextBox = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            WordWrap = false,
        };

        this.sendButton = new Button { Text = "Send" };
        this.backButton = new Button { Text = "Back" };

        this.Text = "Bug Report Preview";
        this.StartPosition = FormStartPosition.CenterParent;
        this.MinimumSize = new Size(960, 820);
        this.Size = new Size(1040, 900);
        this.BackColor = BackgroundColor;
        this.ForeColor = TextPrimaryColor;
        this.Font = new Font("Segoe UI", 9.5f, FontStyle.Regular, GraphicsUnit.Point);

        // The label shows only the authority part of DiagnosticsClient.ServerAddress, not the full
        // address.
        this.introLabel.Text = $"This exact JSON will be posted to {DiagnosticsClient.ServerAddress.Authority}.";
        this.jsonTextBox.Text = json;

        this.Controls.Add(this.introLabel);
        this.Controls.Add(this.jsonTextBox);
        this.Controls.Add(this.sendButton);
        this.Controls.Add(this.backButton);

        // ConfigureTheme reads the control fields, so it has to run after they are assigned above.
        this.ConfigureTheme();

        this.sendButton.Click += (_, _) =>
        {
            this.DialogResult = DialogResult.OK;
            this.Close();
        };

        this.backButton.Click += (_, _) =>
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        };
    }

    /// <summary>
    /// Everything is recomputed from ClientSize on each layout pass. With a client area of
    /// 1000x850: the label is 960 wide at y 20 and ends at 74. footerTop is max(346, 758) = 758.
    /// The text box starts at 86 and is 672 high. The buttons sit at y 774, with Back at x 852 and
    /// Send at x 728.
    /// </summary>
    protected override void OnLayout(LayoutEventArgs levent)
    {
        base.OnLayout(levent);

        const int horizontalMargin = 20;
        const int verticalMargin = 12;
        const int footerHeight = 72;
        const int buttonHeight = 40;
        const int buttonWidth = 112;

        // The 100-pixel floor keeps the width positive when the client area is very narrow.
        var contentWidth = Math.Max(100, this.ClientSize.Width - (horizontalMargin * 2));
        this.introLabel.Bounds = new Rectangle(horizontalMargin, horizontalMargin, contentWidth, 54);
        // The first term keeps the footer at least 260 pixels below the label's gap, so on short
        // windows the buttons are pushed down instead of covering the text box.
        var footerTop = Math.Max(this.introLabel.Bottom + verticalMargin + 260, this.ClientSize.Height - horizontalMargin - footerHeight);
        this.jsonTextBox.Bounds = new Rectangle(
            horizontalMargin,
            this.introLabel.Bottom + verticalMargin,
            contentWidth,
            Math.Max(260, footerTop - verticalMargin - this.introLabel.Bottom));

        var buttonTop = footerTop + ((footerHeight - buttonHeight) / 2);
        // The extra 16 pixels indent the buttons further from the right edge than the content
        // margin.
        var buttonRight = this.ClientSize.Width - horizontalMargin - 16;
        this.backButton.SetBounds(buttonRight - buttonWidth, buttonTop, buttonWidth, buttonHeight);
        // Send is placed to the left of Back, separated by the 12-pixel gap.
        this.sendButton.SetBounds(this.backButton.Left - verticalMargin - buttonWidth, buttonTop, buttonWidth, buttonHeight);
    }

    private void ConfigureTheme()
    {
        this.introLabel.ForeColor = TextMutedColor;

        this.jsonTextBox.BorderStyle = BorderStyle.FixedSingle;
        this.jsonTextBox.BackColor = SurfaceColor;
        this.jsonTextBox.ForeColor = TextPrimaryColor;
        this.jsonTextBox.Font = new Font("Consolas", 8.5f, FontStyle.Regular, GraphicsUnit.Point);

        ConfigureButton(this.sendButton, emphasized: true);
        ConfigureButton(this.backButton, emphasized: false);
    }

    /// <summary>
    /// The emphasized style uses dark text on the accent fill with a matching border; the other
    /// style uses a surface fill with a muted border.
    /// </summary>
    private static void ConfigureButton(Button button, bool emphasized)
    {
        button.UseVisualStyleBackColor = false;
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 1;
        button.BackColor = emphasized ? AccentColor : SurfaceColor;
        button.ForeColor = emphasized ? Color.FromArgb(9, 13, 18) : TextPrimaryColor;
        button.FlatAppearance.BorderColor = emphasized ? AccentColor : BorderColor;
        button.Font = new Font("Segoe UI Semibold", 8.5f, FontStyle.Regular, GraphicsUnit.Point);
    }
}
