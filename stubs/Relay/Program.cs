/*
 * STAND-IN for the deskassist.example server, which is the maker's and is not part of this
 * project. It does the real relay work of ../../../shared/DESIGN.md: hosts register on /host,
 * viewers join on /view?id=..., and messages are forwarded between them by "sid". It also answers
 * /license/activate (always refusing: it issues no licence) and serves /update.json and the file
 * it names from the folder given as --updates (nothing when no folder is given).
 *
 *   dotnet run --project stubs/Relay -- --urls http://127.0.0.1:5080 [--updates DIR]
 */
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.FileProviders;

namespace GallaNex.Relay;

public static class RelayServer
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var hosts = new ConcurrentDictionary<string, HostPeer>();
        var tokens = new ConcurrentDictionary<string, string>();

        app.UseWebSockets();
        if (app.Configuration["updates"] is string updates)
            app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.GetFullPath(updates)), ServeUnknownFileTypes = true });

        app.MapPost("/license/activate", () => Results.Json(new
        {
            ok = false,
            msg = "This key is not valid. Keys are issued by the GallaNex store only.",
        }));

        app.Map("/host", async ctx =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            var host = new HostPeer(await ctx.WebSockets.AcceptWebSocketAsync());
            string? id = null;
            try
            {
                while (await host.Receive() is string text)
                {
                    var m = JsonNode.Parse(text)!.AsObject();
                    var t = (string?)m["t"];
                    if (id == null)
                    {
                        // An ID belongs to the token that first registered it.
                        var (hid, tok) = ((string?)m["id"] ?? "", (string?)m["tok"] ?? "");
                        if (t != "hello" || hid.Length == 0 || tokens.GetOrAdd(hid, tok) != tok) break;
                        id = hid;
                        if (hosts.TryGetValue(id, out var old)) await old.Close();
                        hosts[id] = host;
                        await host.Send("{\"t\":\"ready\"}");
                    }
                    else if ((string?)m["sid"] is string sid && host.Viewers.TryGetValue(sid, out var viewer))
                    {
                        if (t == "end") host.Viewers.TryRemove(sid, out _);
                        await viewer.Send(text);
                        if (t == "end") await viewer.Close();
                    }
                }
            }
            catch (Exception) { /* a broken host connection ends like a closed one */ }
            if (id != null) hosts.TryRemove(new(id, host));
            foreach (var sid in host.Viewers.Keys)
                if (host.Viewers.TryRemove(sid, out var viewer))
                {
                    await viewer.Send(Ended("This computer went offline."));
                    await viewer.Close();
                }
            await host.Close();
        });

        app.Map("/view", async ctx =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest) { ctx.Response.StatusCode = 400; return; }
            var viewer = new Peer(await ctx.WebSockets.AcceptWebSocketAsync());
            if (!hosts.TryGetValue(ctx.Request.Query["id"].ToString(), out var host))
            {
                await viewer.Send(Ended("This computer is not online. Check the ID and ask them to open GallaNex."));
                await viewer.Close();
                return;
            }
            var sid = Guid.NewGuid().ToString("N");
            host.Viewers[sid] = viewer;
            try
            {
                while (await viewer.Receive() is string text)
                {
                    var m = JsonNode.Parse(text)!.AsObject();
                    m["sid"] = sid;
                    await host.Send(m.ToJsonString());
                }
            }
            catch (Exception) { /* a broken viewer connection ends like a closed one */ }
            if (host.Viewers.TryRemove(sid, out _))
                await host.Send(JsonSerializer.Serialize(new { t = "gone", sid }));
            await viewer.Close();
        });

        return app;
    }

    private static string Ended(string text) => JsonSerializer.Serialize(new { t = "ended", text });
}

/// <summary>One WebSocket, with sends taken one at a time.</summary>
public class Peer(WebSocket ws)
{
    private readonly SemaphoreSlim sendLock = new(1, 1);

    public async Task<string?> Receive()
    {
        var buf = new byte[16384];
        using var ms = new MemoryStream();
        while (true)
        {
            var r = await ws.ReceiveAsync(buf, CancellationToken.None);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buf, 0, r.Count);
            if (r.EndOfMessage) return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
        }
    }

    public Task Send(string text) => Locked(() =>
        ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None));

    public Task Close() => Locked(() =>
        ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None));

    private async Task Locked(Func<Task> send)
    {
        await sendLock.WaitAsync();
        try { if (ws.State is WebSocketState.Open or WebSocketState.CloseReceived) await send(); }
        catch (Exception) { /* the other side is gone; its receive loop ends it */ }
        finally { sendLock.Release(); }
    }
}

public class HostPeer(WebSocket ws) : Peer(ws)
{
    public ConcurrentDictionary<string, Peer> Viewers { get; } = new();
}
