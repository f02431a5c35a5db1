/*
 * Keeps at most one call window, held in a static field, and relays call signalling between the
 * call page in WebView2 and the helper's session. Messages from the session arrive through Deliver
 * and are queued until the page reports ready, then flushed in order. Call messages from the page
 * go back out through SendCallJson. A ring for a session with no matching window opens a new one
 * when no other call window is open, and other messages for such a session are dropped. Closing
 * sends an end signal unless the page itself asked to close, and it clears the static field.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using GallaNex.Core;
using Wpf = Microsoft.Web.WebView2.Wpf;

namespace GallaNex;

/// A small always-on-top window for one voice/video call with the helper.
public class CallWindow : Window
{
    /// <summary>
    /// The open call window, or null; Show sets it, and a window's Closing handler clears it only
    /// if it still points at that window.
    /// </summary>
    static CallWindow current;

    readonly HostSession session;
    readonly Wpf.WebView2 web = new();
    readonly List<string> queue = new();
    bool ready, ended;

    [DllImport("user32.dll")] static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);
    const uint WDA_EXCLUDEFROMCAPTURE = 0x11;

    /// The helper pressed Start call in the portal; open the window and ring them.
    public static void Start(HostSession s, bool video)
    {
        // A second Start while any window is open just brings that window forward, even for
        // another session.
        if (current != null) { current.Activate(); return; }
        Show(s, outgoing: true, video);
    }

    /// A signalling message from the portal for this session.
    public static void Deliver(HostSession s, string json)
    {
        if (current != null && ReferenceEquals(current.session, s)) { current.Post(json); return; }
        // Another session's call window is open: at most one window, so the ring is dropped.
        if (current != null) return;
        // No window yet: a cold incoming ring opens one to hear the answer.
        try { using var d = JsonDocument.Parse(json); if (Json.Str(d.RootElement, "a") != "ring") return; }
        catch { return; }
        // Incoming rings open with video on, and the ring itself is queued as the page's first
        // message.
        Show(s, outgoing: false, video: true).Post(json);
    }

    public static void CloseFor(HostSession s)
    {
        if (current != null && ReferenceEquals(current.session, s)) current.Close();
    }

    static CallWindow Show(HostSession s, bool outgoing, bool video)
    {
        var w = new CallWindow(s, outgoing, video);
        current = w;
        w.Show(); w.Activate();
        return w;
    }

    public static void AllowCallDevices(object sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        // Only microphone and camera requests from pages under this origin are allowed; every
        // other request keeps its default state.
        if (e.PermissionKind is CoreWebView2PermissionKind.Microphone or CoreWebView2PermissionKind.Camera
            && FromPortal(e.Uri))
            e.State = CoreWebView2PermissionState.Allow;
    }

    /// True for a page under the portal's origin; the viewer and call windows heed no other page.
    public static bool FromPortal(string uri) => uri.StartsWith("https://gallanex.example/", StringComparison.OrdinalIgnoreCase);

    CallWindow(HostSession s, bool outgoing, bool video)
    {
        session = s;
        Title = "GallaNex · Call with " + s.ViewerName;
        Width = 380; Height = 580;
        Topmost = true;
        Background = new SolidColorBrush(Color.FromRgb(17, 24, 39));
        var wa = SystemParameters.WorkArea;
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Places the window 20 px in from the bottom-right of the work area, so on a 1920×1040
        // area it lands at Left 1520, Top 440.
        Left = wa.Right - Width - 20;
        Top = wa.Bottom - Height - 20;
        Content = web;
        // Keep the call card off the screen share, so the helper can't see
        // their own face/video going back out to the client.
        SourceInitialized += (_, _) =>
        {
            // Hides this window from screen capture; if the call fails, the window simply stays
            // capturable.
            try { SetWindowDisplayAffinity(new WindowInteropHelper(this).Handle, WDA_EXCLUDEFROMCAPTURE); }
            catch { }
        };
        Loaded += async (_, _) =>
        {
            try
            {
                var env = await CoreWebView2Environment.CreateAsync(userDataFolder: AppPaths.WebViewDir);
                await web.EnsureCoreWebView2Async(env);
                web.CoreWebView2.Settings.AreDevToolsEnabled = false;
                web.CoreWebView2.Settings.IsStatusBarEnabled = false;
                web.CoreWebView2.PermissionRequested += AllowCallDevices;
                web.CoreWebView2.WebMessageReceived += OnPage;
                var frag = "me=" + Uri.EscapeDataString(App.Host.Id.FriendlyName)
                         + "&peer=" + Uri.EscapeDataString(s.ViewerName)
                         + (outgoing ? $"&out=1&video={(video ? 1 : 0)}" : "");
                web.CoreWebView2.Navigate("https://gallanex.example/app/call.html#" + frag);
            }
            catch { Close(); }
        };
        Closing += (_, _) =>
        {
            // Tells the helper the call ended, unless the page already closed the call itself.
            if (!ended) { try { session.SendCallJson("{\"t\":\"call\",\"a\":\"end\",\"reason\":\"ended\"}"); } catch { } }
            try { web.CoreWebView2?.Navigate("about:blank"); } catch { }
            if (ReferenceEquals(current, this)) current = null;
        };
    }

    void Post(string json)
    {
        // Until the page reports ready, messages wait in the queue so none are posted to a page
        // that isn't listening yet.
        if (!ready) { queue.Add(json); return; }
        try { web.CoreWebView2.PostWebMessageAsJson(json); } catch { }
    }

    void OnPage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Only the portal's own call page may signal; a page reached by a link or redirect may not.
        if (!FromPortal(e.Source)) return;
        try
        {
            var json = e.WebMessageAsJson;
            using var doc = JsonDocument.Parse(json);
            var m = doc.RootElement;
            switch (Json.Str(m, "t"))
            {
                case "call":                        // a signal to relay to the portal
                    session.SendCallJson(json);
                    break;
                case "callwin":
                    if (Json.Str(m, "a") == "ready")
                    {
                        ready = true;
                        // Sends the queued messages in the order they arrived.
                        foreach (var j in queue) web.CoreWebView2.PostWebMessageAsJson(j);
                        queue.Clear();
                    }
                    else if (Json.Str(m, "a") == "close") { ended = true; Close(); }
                    break;
            }
        }
        catch { }
    }
}
