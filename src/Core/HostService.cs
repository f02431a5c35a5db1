/*
 * Keeps this PC registered on the relay ({server}/host) and decides who may join: a watcher with
 * the share token (view only), a trusted helper with its device secret, the one-time password
 * (used once), or the permanent password on a Premium unattended PC. Each accepted viewer becomes
 * a HostSession; the relay tells which viewer a message belongs to by its "sid".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace GallaNex.Core;

public sealed class HostService
{
    /// <summary>The server for the relay, licences and updates: GALLANEX_SERVER, else the maker's.</summary>
    public static string Server =>
        (Environment.GetEnvironmentVariable("GALLANEX_SERVER") ?? "https://deskassist.example").TrimEnd('/');

    public event Action? Changed;
    public event Action<HostSession>? SessionStarted;

    public Identity Id { get; }
    public string OneTimePassword { get; private set; } = "";
    public bool IsOnline { get; private set; }
    public string? WatchToken { get; private set; }

    /// <summary>The newest control session, or null.</summary>
    public HostSession? Active { get { lock (sessions) return sessions.LastOrDefault(s => !s.ViewOnly); } }
    public int WatcherCount { get { lock (sessions) return sessions.Count(s => s.ViewOnly); } }

    private readonly string dataDir;
    private readonly List<HostSession> sessions = new();
    private readonly SemaphoreSlim sendLock = new(1, 1);
    private ClientWebSocket? socket;
    private CancellationTokenSource? stop;

    public HostService(string? dataDir = null)
    {
        this.dataDir = dataDir ?? AppPaths.DataDir;
        Id = Identity.LoadOrCreate(this.dataDir);
        OneTimePassword = MakePassword();
    }

    private static string MakePassword() =>
        new string(RandomNumberGenerator.GetItems("abcdefghjkmnpqrstuvwxyz23456789".AsSpan(), 6));

    public void NewPassword()
    {
        OneTimePassword = MakePassword();
        Changed?.Invoke();
    }

    /// <summary>Applies a change to the identity, saves it and tells the windows.</summary>
    public void SaveIdentity(Action<Identity> change)
    {
        lock (Id)
        {
            change(Id);
            Id.Save(dataDir);
        }
        Changed?.Invoke();
    }

    public void EndActive() => Active?.End("ended");

    /// <summary>Starts sharing this screen view-only and returns the link for the watchers.</summary>
    public string StartSharing()
    {
        WatchToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        Changed?.Invoke();
        return $"https://deskassist.example/app/#id={Id.Id}&watch={WatchToken}";
    }

    public void StopSharing()
    {
        WatchToken = null;
        foreach (var s in Sessions().Where(s => s.ViewOnly)) s.End("sharing stopped");
        Changed?.Invoke();
    }

    private List<HostSession> Sessions() { lock (sessions) return sessions.ToList(); }

    internal void Remove(HostSession s)
    {
        lock (sessions) sessions.Remove(s);
        Changed?.Invoke();
    }

    public void Start()
    {
        stop = new CancellationTokenSource();
        _ = Task.Run(() => Run(stop.Token));
    }

    public void Stop()
    {
        foreach (var s in Sessions()) s.End("closed");
        stop?.Cancel();
    }

    private async Task Run(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var ws = new ClientWebSocket();
                await ws.ConnectAsync(new Uri("ws" + Server[4..] + "/host"), ct);
                socket = ws;
                await Send(JsonSerializer.Serialize(new { t = "hello", id = Id.Id, tok = Id.Token, name = Id.FriendlyName }));
                while (await Receive(ws, ct) is string text)
                {
                    try { Handle(JsonSerializer.Deserialize<JsonElement>(text)); }
                    catch (Exception) { /* one bad message does not drop the connection */ }
                }
            }
            catch (Exception) { /* offline: retried below */ }
            socket = null;
            foreach (var s in Sessions()) s.End("offline");
            if (IsOnline) { IsOnline = false; Changed?.Invoke(); }
            try { await Task.Delay(2000, ct); } catch (OperationCanceledException) { }
        }
    }

    /// <summary>One whole text message, or null once the socket is closed.</summary>
    internal static async Task<string?> Receive(WebSocket ws, CancellationToken ct)
    {
        var buf = new byte[16384];
        using var ms = new MemoryStream();
        while (true)
        {
            var r = await ws.ReceiveAsync(buf, ct);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buf, 0, r.Count);
            if (r.EndOfMessage) return Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
        }
    }

    /// <summary>Sends one message to the relay; dropped while offline.</summary>
    internal async Task Send(string text)
    {
        await sendLock.WaitAsync();
        try
        {
            if (socket is { State: WebSocketState.Open } ws)
                await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (Exception) { /* the connection loop notices the drop */ }
        finally { sendLock.Release(); }
    }

    private void Handle(JsonElement m)
    {
        var sid = Json.Str(m, "sid");
        switch (Json.Str(m, "t"))
        {
            case "ready":
                IsOnline = true;
                Changed?.Invoke();
                break;
            case "join":
                Join(sid, m);
                break;
            case "gone":
                Sessions().FirstOrDefault(s => s.Sid == sid)?.End("gone");
                break;
            default:
                Sessions().FirstOrDefault(s => s.Sid == sid)?.Handle(m);
                break;
        }
    }

    private void Join(string sid, JsonElement m)
    {
        string pw = Json.Str(m, "pw"), tdev = Json.Str(m, "tdev"), watch = Json.Str(m, "watch");
        bool ok, viewOnly = false;
        if (watch.Length > 0)
        {
            ok = watch == WatchToken;
            viewOnly = true;
        }
        else if (tdev.Length > 0)
        {
            var helper = Id.Trusted.FirstOrDefault(t => t.Dev == tdev && t.Secret == Json.Str(m, "secret"));
            ok = helper != null;
            if (ok) SaveIdentity(_ => helper!.LastUsed = DateTime.Now);
        }
        else if (pw.Length > 0 && pw == OneTimePassword)
        {
            ok = true;
            NewPassword();
        }
        else ok = pw.Length > 0 && pw == Id.PermanentPassword && Id.Unattended
                  && License.IsPremium(License.Load(dataDir)) && Id.PermanentPassword.Length >= 8;

        if (!ok)
        {
            _ = Send(JsonSerializer.Serialize(new { t = "deny", sid, text = "Wrong password." }));
            return;
        }
        var session = new HostSession(this, sid, Json.Str(m, "name"), viewOnly);
        lock (sessions) sessions.Add(session);
        // The session's windows are joined before the viewer hears that it is in.
        SessionStarted?.Invoke(session);
        _ = Send(JsonSerializer.Serialize(new { t = "accept", sid, name = Id.FriendlyName }));
        Changed?.Invoke();
    }
}
