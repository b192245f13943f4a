using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace SolviLin.Launcher.Tests;

/// <summary>A loopback server with fixed answers by path (404 for any other), for replies the
/// stand-in never gives: a crafted feed, a missing endpoint, a server error.</summary>
public sealed class CannedServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    public string Url => _app.Urls.First();

    private CannedServer(WebApplication app) => _app = app;

    public static async Task<CannedServer> StartAsync(params (string Path, int Status, string Body)[] answers)
    {
        var builder = WebApplication.CreateSlimBuilder();
        // Port 0 lets the system pick a free port, so tests can run side by side. Url reads the
        // bound address, which exists only after StartAsync.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.Run(http =>
        {
            // The first answer with an exact path match wins. Any other path gets 404 with an
            // empty body.
            var answer = answers.FirstOrDefault(a => a.Path == http.Request.Path, (Path: "", Status: 404, Body: ""));
            http.Response.StatusCode = answer.Status;
            return http.Response.WriteAsync(answer.Body);
        });
        await app.StartAsync();
        return new CannedServer(app);
    }

    /// <summary>A loopback address nothing listens on: a port just freed.</summary>
    public static string ClosedUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
