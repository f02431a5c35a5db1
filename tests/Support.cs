/*
 * Shared test scaffolding: RelayFixture runs the relay server in this process and publishes its
 * address through GALLANEX_SERVER, Temp supplies throwaway folders, polling and ready hosts, and
 * Viewer plays the helper's side over a WebSocket. Parallel tests are disabled because that
 * environment variable is process-wide and tests restart the relay.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using GallaNex.Core;
using GallaNex.Relay;
using Microsoft.AspNetCore.Builder;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GallaNex.Tests;

/// <summary>The relay stand-in, started in this process on a free loopback port; GALLANEX_SERVER points at it.</summary>
public sealed class RelayFixture : IAsyncLifetime
{
    public string Url { get; private set; } = "";
    /// <summary>
    /// A fresh folder per fixture, passed to the relay as its updates source.
    /// </summary>
    public string Updates { get; } = Temp.Dir();
    private WebApplication app;

    /// <summary>
    /// Port 0 lets the OS choose a free port; the real address is read back from app.Urls after
    /// start.
    /// </summary>
    public async Task InitializeAsync() => await Start("http://127.0.0.1:0");

    private async Task Start(string url)
    {
        app = RelayServer.Build(new[] { "--urls", url, "--updates", Updates });
        await app.StartAsync();
        Url = app.Urls.First();
        Environment.SetEnvironmentVariable("GALLANEX_SERVER", Url);
    }

    public async Task Restart()
    {
        await DisposeAsync();
        // Restarting on the saved Url keeps the same port, so hosts can reconnect to the address
        // they already know.
        await Start(Url);
    }

    public async Task DisposeAsync()
    {
        // Stopping waits at most one second; a cancelled graceful stop is ignored and the app is
        // disposed anyway.
        using var quick = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        try { await app.StopAsync(quick.Token); } catch (OperationCanceledException) { }
        await app.DisposeAsync();
    }
}

public static class Temp
{
    public static string Dir()
    {
        var d = Path.Combine(Path.GetTempPath(), "gallanex-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    public static void Until(Func<bool> condition)
    {
        // Polls every 20 ms and gives up with TimeoutException after 10 seconds.
        var end = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condition not met in 10 s");
            Thread.Sleep(20);
        }
    }

    /// <summary>A host service in its own data folder, started and online.</summary>
    public static HostService OnlineHost(string dir = null)
    {
        var host = new HostService(dir ?? Dir());
        host.Start();
        Until(() => host.IsOnline);
        return host;
    }
}

/// <summary>A helper's side of the relay, as the viewer portal speaks it.</summary>
public sealed class Viewer : IAsyncDisposable
{
    private readonly ClientWebSocket ws = new();

    public static async Task<Viewer> Join(string hostId, object join)
    {
        var v = new Viewer();
        await v.ws.ConnectAsync(new Uri("ws" + HostService.Server[4..] + "/view?id=" + hostId), CancellationToken.None);
        await v.Send(join);
        return v;
    }

    public Task Send(object message) => ws.SendAsync(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message)),
        WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>The next message of type t, skipping others; null once the relay closed this viewer.</summary>
    public async Task<JsonElement?> Next(string t)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Messages of other types are skipped; the loop ends once Receive returns no text, meaning
        // the socket closed.
        while (await HostService.Receive(ws, timeout.Token) is string text)
        {
            var m = JsonSerializer.Deserialize<JsonElement>(text);
            if (Json.Str(m, "t") == t) return m;
        }
        return null;
    }

    public async ValueTask DisposeAsync()
    {
        // Close is limited to one second and any error ignored, since the relay may already have
        // closed the socket.
        try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, new CancellationTokenSource(1000).Token); }
        catch (Exception) { }
        ws.Dispose();
    }
}
