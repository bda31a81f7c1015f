/*
 * Tests the diagnostics path. DiagnosticsPayloadBuilder turns a snapshot and a selection into
 * JSON, and DiagnosticsClient sends bug and launch reports to a report server process that stores
 * each payload as a file in storeDirectory. StartServer has to run before any client call, because
 * it sets the variable that gives the client the server address. Dispose kills the server and
 * clears that variable.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using RawCopy.App;

namespace RawCopy.Tests;

public sealed class ReportTests : IDisposable
{
    private readonly string storeDirectory = Path.Combine(Path.GetTempPath(), "rawcopy-reports-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Set only by StartServer; it stays null in the builder-only test, so Dispose then has no
    /// process to kill.
    /// </summary>
    private Process? server;

    public void Dispose()
    {
        if (server is not null)
        {
            server.Kill();
            server.WaitForExit();
            server.Dispose();
            Environment.SetEnvironmentVariable(DiagnosticsClient.ServerAddressVariable, null);
        }

        if (Directory.Exists(storeDirectory))
        {
            Directory.Delete(storeDirectory, recursive: true);
        }
    }

    [Fact]
    public void BugReportHoldsOnlyTheSelectedItemsWithFileNamesRedacted()
    {
        var target = Path.Combine(Path.GetTempPath(), "cases", "customer-disk.imgcv2");
        var snapshot = new BugReportSnapshot(
            "Copy to " + target + " failed\nRetrying",
            "/dev/sdb",
            target,
            "1920x1080",
            new byte[] { 1, 2, 3 },
            "Target: " + target,
            "CASE-7",
            "private notes",
            new[] { target });
        // Starts from the defaults, turns off the source path, versions, resolution and
        // screenshot, and turns on the job tag and file name redaction.
        var selection = BugReportSelectionState.CreateDefault() with
        {
            FreeformCommentText = "Stops at 40% on CUSTOMER-DISK.imgcv2",
            IncludeSourcePath = false,
            IncludeAppAndOsVersion = false,
            IncludeDesktopResolution = false,
            IncludeScreenshot = false,
            IncludeJobTag = true,
            RedactFileNames = true,
        };

        var json = DiagnosticsPayloadBuilder.BuildBugReport(selection, snapshot);

        using var report = JsonDocument.Parse(json);
        // ToString on an array value gives raw JSON text, so sessionLog is read again below
        // through GetProperty.
        var items = report.RootElement.EnumerateObject().ToDictionary(item => item.Name, item => item.Value.ToString());
        var redactedTarget = Path.Combine(Path.GetTempPath(), "cases", "[redacted].imgcv2");
        // Only the selected items appear, in this order; the notes, resolution and screenshot
        // bytes are absent.
        Assert.Equal(new[] { "comment", "sessionLog", "targetPath", "stateSummary", "jobTag" }, items.Keys);
        // The upper-case CUSTOMER-DISK in the comment is redacted too, so name matching ignores
        // case; the extension is kept.
        Assert.Equal("Stops at 40% on [redacted].imgcv2", items["comment"]);
        // The session log is split at the newline into an array of lines.
        Assert.Equal(new[] { "Copy to " + redactedTarget + " failed", "Retrying" }, report.RootElement.GetProperty("sessionLog").EnumerateArray().Select(line => line.GetString()));
        Assert.Equal(redactedTarget, items["targetPath"]);
        Assert.Equal("Target: " + redactedTarget, items["stateSummary"]);
        Assert.Equal("CASE-7", items["jobTag"]);
    }

    [Fact]
    public async Task ClientPostsBugReportThatTheServerStores()
    {
        StartServer();
        // The non-ASCII characters and the newline check that the stored file matches the sent
        // text exactly.
        var json = "{\n  \"comment\": \"Copy stops at 40% – ü\"\n}";

        // The returned receipt names the stored file.
        var receipt = await DiagnosticsClient.SendBugReportAsync(json, CancellationToken.None);

        Assert.Equal(json, File.ReadAllText(Path.Combine(storeDirectory, receipt + ".json")));
    }

    [Fact]
    public async Task LaunchPayloadReachesTheServer()
    {
        StartServer();

        // Queued without being awaited, so the loop below polls for the stored file.
        DiagnosticsClient.QueueLaunchUsageReport(DiagnosticsPayloadBuilder.BuildLaunchPayload(true, launchMode: "ui"));

        string[] stored = [];
        // Polls up to 100 × 100 ms = 10 s; Assert.Single then requires exactly one stored launch
        // file.
        for (var attempt = 0; attempt < 100 && stored.Length == 0; attempt++)
        {
            await Task.Delay(100);
            stored = Directory.GetFiles(storeDirectory, "launch-usage-*.json");
        }

        using var payload = JsonDocument.Parse(File.ReadAllText(Assert.Single(stored)));
        Assert.Equal("ui", payload.RootElement.GetProperty("launchMode").GetString());
        Assert.True(payload.RootElement.GetProperty("isAdministrator").GetBoolean());
    }

    /// <summary>
    /// Starts the report server stand-in on a free port of 127.0.0.1 and points the client at it.
    /// </summary>
    private void StartServer()
    {
        // Port 0 lets the operating system pick a free port; the listener is stopped so the server
        // can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var exe = Path.Combine(Path.GetDirectoryName(typeof(ReportTests).Assembly.Location)!, "RawCopy.ReportServer.exe");
        var arguments = $"{port} \"{storeDirectory}\"";
        // Under Mono the exe runs through the mono command, with its path as the first argument.
        var onMono = Type.GetType("Mono.Runtime") is not null;
        server = Process.Start(new ProcessStartInfo(onMono ? "mono" : exe, onMono ? $"\"{exe}\" {arguments}" : arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
        })!;
        // Blocks until the server's first output line, so the client is not pointed at the server
        // before it listens.
        Assert.StartsWith("Listening on", server.StandardOutput.ReadLine());
        Environment.SetEnvironmentVariable(DiagnosticsClient.ServerAddressVariable, $"http://127.0.0.1:{port}");
    }
}
