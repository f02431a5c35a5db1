/*
 * One viewer joined to this PC through the relay. Messages from that viewer arrive through Handle
 * and are raised as events; the Send methods add this session's "sid" so the relay forwards them
 * to that viewer alone. Input is never raised while the session is view-only or paused.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace GallaNex.Core;

public sealed class HostSession
{
    /// <summary>Raw bytes per file chunk, before base64.</summary>
    private const int Chunk = 192 * 1024;

    private readonly HostService host;
    /// <summary>
    /// Open only between the first and last chunk of an incoming file, so one transfer is received
    /// at a time.
    /// </summary>
    private FileStream? incoming;
    /// <summary>
    /// Kept after the stream closes so FileReceived can report where the file went.
    /// </summary>
    private string incomingPath = "";

    public string Sid { get; }
    public string ViewerName { get; }
    public bool ViewOnly { get; }
    public bool InputPaused { get; set; }
    public bool IsEnded { get; private set; }

    public event Action<string>? Chat;
    public event Action<string>? FileReceived;
    public event Action<string>? Call;
    public event Action<string, string>? TrustRequest;
    public event Action<JsonElement>? Input;
    public event Action<JsonElement>? Screen;
    public event Action<string>? Ended;

    internal HostSession(HostService host, string sid, string viewerName, bool viewOnly)
    {
        this.host = host;
        Sid = sid;
        ViewerName = viewerName;
        ViewOnly = viewOnly;
    }

    public void End(string reason)
    {
        // Check and set under one lock, so when several callers end the session only the first
        // sends the end message, raises Ended and removes it from the host.
        lock (this)
        {
            if (IsEnded) return;
            IsEnded = true;
        }
        // An unfinished download is closed with what was written so far.
        incoming?.Dispose();
        _ = Send(new { t = "end", reason });
        Ended?.Invoke(reason);
        host.Remove(this);
    }

    public Task SendChat(string text) => Send(new { t = "chat", text });

    public async Task SendFile(string path)
    {
        var name = Path.GetFileName(path);
        using var f = File.OpenRead(path);
        var buf = new byte[Chunk];
        int n;
        // Stops after the last chunk or, without sending one, once the session has ended.
        do
        {
            n = f.Read(buf, 0, Chunk);
            // A 500 KiB file goes as 192, 192 and 116 KiB, the third marked last, each full chunk
            // becoming 256 KiB of base64; an empty file sends one empty chunk marked last.
            bool last = f.Position >= f.Length;
            await Send(new { t = "file", name, data = Convert.ToBase64String(buf, 0, n), last });
            if (last) break;
        } while (!IsEnded);
    }

    public Task SendCallJson(string json) => Send(JsonNode.Parse(json)!.AsObject());

    public Task SendControl(object message) => Send(message);

    public Task SendScreen(int w, int h, int i, int n) => Send(new { t = "screen", w, h, i, n });

    public Task SendTile(int x, int y, int w, int h, byte[] jpg) =>
        Send(new { t = "tile", x, y, w, h, jpg = Convert.ToBase64String(jpg) });

    private Task Send(object message) => Send(JsonSerializer.SerializeToNode(message)!.AsObject());

    private Task Send(JsonObject message)
    {
        // Overwrites any sid already in the message, including one inside a call payload passed
        // through SendCallJson.
        message["sid"] = Sid;
        return host.Send(message.ToJsonString());
    }

    internal void Handle(JsonElement m)
    {
        switch (Json.Str(m, "t"))
        {
            case "chat": Chat?.Invoke(Json.Str(m, "text")); break;
            // A malformed chunk throws here; HostService's per-message catch drops that message.
            case "file": Receive(m); break;
            case "trust": TrustRequest?.Invoke(Json.Str(m, "name"), Json.Str(m, "loc")); break;
            // The raw text is forwarded whole, sid included.
            case "call": Call?.Invoke(m.GetRawText()); break;
            case "input": if (!ViewOnly && !InputPaused) Input?.Invoke(m); break;
            case "monitor" or "quality" or "full": Screen?.Invoke(m); break;
            case "end": End("ended by " + ViewerName); break;
        }
    }

    /// <summary>Appends a chunk to the file being received, opened in Downloads under a free name.</summary>
    private void Receive(JsonElement m)
    {
        if (incoming == null)
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            Directory.CreateDirectory(dir);
            // GetFileName drops any folders from the sender's name, so the file lands directly in
            // Downloads.
            var name = Path.GetFileName(Json.Str(m, "name"));
            if (name.Length == 0) name = "file";
            incomingPath = Path.Combine(dir, name);
            // If "a.txt" exists this tries "a (1).txt", then "a (2).txt", until a name is free.
            for (int i = 1; File.Exists(incomingPath); i++)
                incomingPath = Path.Combine(dir, $"{Path.GetFileNameWithoutExtension(name)} ({i}){Path.GetExtension(name)}");
            // CreateNew throws if the chosen name appeared in the meantime.
            incoming = new FileStream(incomingPath, FileMode.CreateNew);
        }
        incoming.Write(Convert.FromBase64String(Json.Str(m, "data")));
        // Only a JSON true ends the file; any other or missing value keeps it open for more
        // chunks.
        if (m.TryGetProperty("last", out var last) && last.ValueKind == JsonValueKind.True)
        {
            incoming.Dispose();
            incoming = null;
            FileReceived?.Invoke(incomingPath);
        }
    }
}
