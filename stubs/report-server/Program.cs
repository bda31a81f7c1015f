// Stand-in for the maker's reports server (the address the bug report preview names), for runs and
// tests on a machine without it. It takes POST /bug-report and POST /launch-usage on 127.0.0.1,
// checks that the body is JSON, stores the body unchanged as <receipt>.json in the store folder and
// answers {"receipt":"<receipt>"}.
// Usage: RawCopy.ReportServer.exe [port] [store-folder]   (defaults: 5080, ./reports)
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.Json;

namespace RawCopy.ReportServer;

internal static class Program
{
    private static readonly string[] ReportKinds = ["bug-report", "launch-usage"];

    private static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 5080;
        var storeDirectory = Path.GetFullPath(args.Length > 1 ? args[1] : "reports");
        Directory.CreateDirectory(storeDirectory);

        var prefix = $"http://127.0.0.1:{port}/";
        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        Console.WriteLine($"Listening on {prefix}; reports go to {storeDirectory}");
        while (true)
        {
            Handle(listener.GetContext(), storeDirectory);
        }
    }

    private static void Handle(HttpListenerContext context, string storeDirectory)
    {
        var kind = context.Request.Url.AbsolutePath.Trim('/');
        if (context.Request.HttpMethod != "POST" || !ReportKinds.Contains(kind))
        {
            Answer(context.Response, 404, "{\"error\":\"POST a report to /bug-report or /launch-usage\"}");
            return;
        }

        byte[] body;
        using (var buffer = new MemoryStream())
        {
            context.Request.InputStream.CopyTo(buffer);
            body = buffer.ToArray();
        }

        if (!IsJson(body))
        {
            Answer(context.Response, 400, "{\"error\":\"the report is not JSON\"}");
            return;
        }

        var receipt = $"{kind}-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid().ToString("N").Substring(0, 8)}";
        File.WriteAllBytes(Path.Combine(storeDirectory, receipt + ".json"), body);
        Console.WriteLine($"Stored {receipt}.json ({body.Length} bytes)");
        Answer(context.Response, 200, $"{{\"receipt\":\"{receipt}\"}}");
    }

    private static bool IsJson(byte[] body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static void Answer(HttpListenerResponse response, int statusCode, string json)
    {
        var bytes = Encoding.UTF8.GetBytes(json);
        response.StatusCode = statusCode;
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
        response.Close();
    }
}
