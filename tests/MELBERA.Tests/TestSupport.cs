/*
 * RecordingHandler answers each HTTP request from a callback and keeps every request with its
 * body. TestData builds vless links and VlessNode records around one fixed user id and finds the
 * repository root.
 */
using System.Net;
using Melbera.Windows.Services;

namespace Melbera.Tests;

/// <summary>Answers HTTP requests in the test and keeps what was sent.</summary>
internal sealed class RecordingHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    public List<HttpRequestMessage> Requests { get; } = [];
    public List<string?> Bodies { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        Requests.Add(request);
        // Bodies is filled in step with Requests, so Bodies[i] belongs to Requests[i], and a
        // request without content is stored as null.
        Bodies.Add(request.Content is null ? null : await request.Content.ReadAsStringAsync(ct));
        return answer(request);
    }

    public static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK)
        => new(status) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };
}

internal static class TestData
{
    public const string UserId = "0b5e2f4e-3c1d-4d8a-9a77-4c1e2c9f6a10";

    public static string Link(string host, string name, string query = "type=tcp&security=tls&sni=edge.example")
        => $"vless://{UserId}@{host}:443?{query}#{Uri.EscapeDataString(name)}";

    public static VlessNode Node(string host, int port, string name = "Finland")
        => new(UserId, host, port, name, "tcp", "tls", null, null, null, null, null, null, null, null, null, []);

    public static string RepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the build output directory until it finds a folder that contains stubs,
        // and throws if it passes the file system root.
        while (directory is not null && !Directory.Exists(Path.Combine(directory.FullName, "stubs")))
            directory = directory.Parent;
        return directory?.FullName ?? throw new DirectoryNotFoundException("Repository root with stubs/ not found.");
    }
}
