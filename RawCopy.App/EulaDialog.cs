using RawCopy.Core;

namespace RawCopy.App;

/// <summary>
/// Shows the licence agreement shipped inside the App; the dialog result is OK only when the user
/// chooses "I Accept".
/// </summary>
public sealed class EulaDialog : Form
{
    private const string AgreementResourceName = "RawCopy.App.EULA.txt";

    public EulaDialog()
    {
        Text = AppIdentity.ProductDisplayName + " - License Agreement";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimizeBox = false;
        MaximizeBox = false;
        ShowInTaskbar = true;
        ClientSize = new Size(640, 480);
        MinimumSize = new Size(480, 360);

        var agreementTextBox = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            Text = ReadAgreementText()
        };
        var acceptButton = new Button
        {
            Text = "I Accept",
            DialogResult = DialogResult.OK,
            AutoSize = true
        };
        var declineButton = new Button
        {
            Text = "Decline",
            DialogResult = DialogResult.Cancel,
            AutoSize = true
        };
        var buttonPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Padding = new Padding(8)
        };
        buttonPanel.Controls.Add(declineButton);
        buttonPanel.Controls.Add(acceptButton);

        Controls.Add(agreementTextBox);
        Controls.Add(buttonPanel);
        AcceptButton = acceptButton;
        CancelButton = declineButton;
        // The text box takes the focus first; it should not show the whole agreement selected.
        Shown += (_, _) => agreementTextBox.Select(0, 0);
    }

    private static string ReadAgreementText()
    {
        using var stream = typeof(EulaDialog).Assembly.GetManifestResourceStream(AgreementResourceName)
            ?? throw new InvalidOperationException("The license agreement text is missing from the application.");
        using var reader = new StreamReader(stream);
        // The text box wants Windows line breaks to start new lines.
        return reader.ReadToEnd().Replace("\r\n", "\n").Replace("\n", "\r\n");
    }
}
