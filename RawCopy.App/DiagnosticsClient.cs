using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace RawCopy.App;

/// <summary>
/// Posts reports to the reports server. The address is the maker's unless the environment variable
/// RAWCOPY_REPORTS_URL names another (a run or test points it at a server on this machine).
/// </summary>
internal static class DiagnosticsClient
{
    public const string ServerAddressVariable = "RAWCOPY_REPORTS_URL";

    /// <summary>The maker's reports address, the one the bug report preview names.</summary>
    public const string DefaultServerAddress = "https://reports.example/";

    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static Uri ServerAddress
    {
        get
        {
            var configured = Environment.GetEnvironmentVariable(ServerAddressVariable);
            var address = string.IsNullOrWhiteSpace(configured) ? DefaultServerAddress : configured!.Trim();
            // A trailing slash keeps the report kind below the configured path instead of replacing its last part.
            return new Uri(address.EndsWith("/", StringComparison.Ordinal) ? address : address + "/");
        }
    }

    /// <summary>
    /// Sends the payload in the background; a failure is dropped, so the window neither waits on
    /// the report nor fails because of it.
    /// </summary>
    public static void QueueLaunchUsageReport(string payloadJson)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                await PostAsync("launch-usage", payloadJson, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // A usage report is best effort.
            }
        });
    }

    /// <summary>
    /// Posts the report text unchanged and returns the server's receipt.
    /// </summary>
    public static Task<string> SendBugReportAsync(string reportJson, CancellationToken cancellationToken) =>
        PostAsync("bug-report", reportJson, cancellationToken);

    private static async Task<string> PostAsync(string reportKind, string json, CancellationToken cancellationToken)
    {
        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await Client.PostAsync(new Uri(ServerAddress, reportKind), content, cancellationToken).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"The report server answered {(int)response.StatusCode} {response.ReasonPhrase}: {body}");
        }

        using var answer = JsonDocument.Parse(body);
        return answer.RootElement.GetProperty("receipt").GetString() ?? string.Empty;
    }
}
