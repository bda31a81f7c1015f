/*
 * Entry point that sends the process to help or error text, to a command-line run, or to the
 * windowed UI. Arguments are parsed first, and help or a parse error ends the run before anything
 * else starts. Visual styles and the settings store come next, followed by the optional EULA
 * reset. Command-line runs then return with the runner's exit code, skipping elevation and the
 * EULA dialog. The UI path relaunches itself elevated when needed, makes sure the EULA is
 * accepted, then opens either the test menu or the main form.
 */
using System.Diagnostics;
using RawCopy.Core;
using RawCopy.Win32.Devices;
using RawCopy.Win32.Imaging;

namespace RawCopy.App;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        if (!CliCommandLine.TryParse(args, out var options, out var errorMessage))
        {
            // Parsing failed, so options cannot be trusted. --non-interactive is found by scanning
            // the raw arguments case-insensitively, which decides between console output and a
            // message box.
            ShowHelpOrError(errorMessage ?? "Invalid command line.", showHelp: false, cliRequested: true, nonInteractive: args.Any(arg => string.Equals(arg, "--non-interactive", StringComparison.OrdinalIgnoreCase)));
            Environment.ExitCode = 1;
            return;
        }

        if (options.ShowHelp)
        {
            // Help leaves the exit code at its default, while a parse error sets it to 1.
            ShowHelpOrError(CliCommandLine.HelpText, showHelp: true, cliRequested: options.IsCliCommand, nonInteractive: options.NonInteractive);
            return;
        }

        // The visual styles are set before any window is created; command-line runs also pass
        // through here, because the runner may show dialogs.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        var settingsStore = new AppSettingsStore();
        // The reset comes before the command-line branch, so it also applies to command-line runs.
        // The --accept-eula handling further down is reached only on the UI path.
        if (options.ResetEula)
        {
            settingsStore.ResetEula();
        }

        if (options.IsCliCommand)
        {
            // Main is synchronous and runs on an STA thread, so the async runner is blocked on and
            // its integer result becomes the process exit code.
            Environment.ExitCode = CliRunner.RunAsync(options, settingsStore).GetAwaiter().GetResult();
            return;
        }

        // The test menu and --no-elevation both skip elevation. When a relaunch starts, this
        // instance exits at once and leaves the work to the elevated copy.
        if (!options.TestMenu && !RawCopy.Win32.Security.WindowsSecurity.IsRunningAsAdministrator() && !options.NoElevation)
        {
            if (TryRelaunchElevated(args))
            {
                return;
            }

            MessageBox.Show(
                "Administrator elevation was cancelled. Launch with --no-elevation for file-only .img / .imgcv2 / .imgc workflows.",
                "Elevation Cancelled",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }

        if (options.AcceptEula)
        {
            settingsStore.AcceptEula();
        }

        if (!settingsStore.IsEulaAccepted())
        {
            using var eulaDialog = new EulaDialog();
            // Declining the EULA dialog ends the process without opening any window.
            if (eulaDialog.ShowDialog() != DialogResult.OK)
            {
                return;
            }

            settingsStore.AcceptEula();
        }

        var catalog = new PhysicalDriveCatalog();
        var streamFactory = new EndpointStreamFactory();
        var copyEngine = new CopyEngine(streamFactory);
        // The catalog, stream factory and engine are created before this check, but the test menu
        // uses only the settings store.
        if (options.TestMenu)
        {
            Application.Run(new TestMenuForm(settingsStore));
            return;
        }

        DiagnosticsClient.QueueLaunchUsageReport(DiagnosticsPayloadBuilder.BuildLaunchPayload(
            RawCopy.Win32.Security.WindowsSecurity.IsRunningAsAdministrator(),
            launchMode: "ui"));

        Application.Run(new MainForm(catalog, copyEngine, streamFactory, settingsStore, autoRefreshOnLoad: true));
    }

    private static void ShowHelpOrError(string text, bool showHelp, bool cliRequested, bool nonInteractive)
    {
        // Command-line and non-interactive runs write to the console: help goes to standard output
        // and errors go to standard error.
        if (nonInteractive || cliRequested)
        {
            if (showHelp)
            {
                Console.WriteLine(text);
            }
            else
            {
                Console.Error.WriteLine(text);
            }

            return;
        }

        MessageBox.Show(
            text,
            showHelp ? "Command Line Help" : "Command Line Error",
            MessageBoxButtons.OK,
            showHelp ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    private static bool TryRelaunchElevated(string[] args)
    {
        // A missing process path makes the caller report the elevation as cancelled.
        var executablePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return false;
        }

        // The "runas" verb takes effect only through the shell, hence UseShellExecute.
        // ArgumentList passes each original argument through as its own argument.
        var startInfo = new ProcessStartInfo
        {
            FileName = executablePath,
            UseShellExecute = true,
            Verb = "runas"
        };

        foreach (var arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }

        try
        {
            Process.Start(startInfo);
            return true;
        }
        catch (System.ComponentModel.Win32Exception win32Exception) when (win32Exception.NativeErrorCode == 1223)
        {
            return false;
        }
    }

}
