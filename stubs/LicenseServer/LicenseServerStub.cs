// Stand-in for CaptureStudio's licence server, which cannot be had here. It listens on 127.0.0.1 at the
// port it is given and answers every POST to activate, revalidate and deactivate under its base path the
// way the licence server refuses: status 403 with {"error": "..."} naming why. It never issues a token.
using System.Net;
using System.Text.Json;

namespace CaptureStudio.LicenseServer;

/// <summary>
/// Refuses the licence operations on http://127.0.0.1:port/license/ until disposed.
/// </summary>
public sealed class LicenseServerStub : IDisposable
{
    private const string BasePath = "/license/";
    private const string NoLicences = "dieser Ersatz-Lizenzserver stellt keine Lizenzen aus.";

    private static readonly Dictionary<string, string> Refusals = new()
    {
        ["activate"] = "Der Lizenzschlüssel wurde nicht angenommen: " + NoLicences,
        ["revalidate"] = "Für diesen Arbeitsplatz besteht keine gültige Lizenz: " + NoLicences,
        ["deactivate"] = "Für diesen Arbeitsplatz ist keine Lizenz aktiviert: " + NoLicences,
    };

    private readonly HttpListener _listener = new();

    public LicenseServerStub(int port)
    {
        _listener.Prefixes.Add($"http://127.0.0.1:{port}{BasePath}");
        _listener.Start();
        _ = ServeAsync();
    }

    public string BaseUrl => _listener.Prefixes.Single();

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            var response = context.Response;
            // Each answer closes its connection, so a client never reuses one of a stopped server.
            response.KeepAlive = false;
            var operation = context.Request.Url!.AbsolutePath[BasePath.Length..].TrimEnd('/');
            if (context.Request.HttpMethod != "POST" || !Refusals.TryGetValue(operation, out var why))
            {
                response.StatusCode = (int)HttpStatusCode.NotFound;
                response.Close();
                continue;
            }

            response.StatusCode = (int)HttpStatusCode.Forbidden;
            response.ContentType = "application/json; charset=utf-8";
            response.Close(JsonSerializer.SerializeToUtf8Bytes(new { error = why }), willBlock: false);
        }
    }

    public void Dispose() => _listener.Close();
}
