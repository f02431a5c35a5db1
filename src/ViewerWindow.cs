/*
 * Hosts the web viewer in an embedded WebView2 browser in one of three modes: connecting to a
 * given id and password, listing saved computers, or inviting a client. After the window loads, it
 * packs the mode, the user's name, an optional premium key and this host's own id and token into
 * the URL fragment. The page answers through web messages, either asking for this host's
 * credentials or reporting that the session ended. If the browser runtime can't start, the viewer
 * URL opens in the default browser instead.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Text.Json;
using System.Windows;
using GallaNex.Core;

namespace GallaNex;

public class ViewerWindow : Window
{
    const string ViewerUrl = "https://gallanex.example/app/";

    /// <summary>
    /// Saved and invite modes pass no id or password, so the constructor builds a saved=1 or
    /// invite=1 fragment instead; saved=false selects invite.
    /// </summary>
    public static ViewerWindow ForSaved(string myName)
        => new(null, null, myName, true) { Title = "GallaNex · Saved computers", Width = 980, Height = 760 };

    public static ViewerWindow ForInvite(string myName)
        => new(null, null, myName, false) { Title = "GallaNex · Invite a client", Width = 900, Height = 700 };

    readonly Microsoft.Web.WebView2.Wpf.WebView2 web = new();

    public ViewerWindow(string id, string password, string myName, bool saved = false)
    {
        // Groups the id in threes for the title, which needs at least six characters: 123456789
        // shows as 123 456 789.
        Title = id == null ? "GallaNex" : $"GallaNex · {id[..3]} {id.Substring(3, 3)} {id[6..]}";
        Width = 1280; Height = 800;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Ui.B("Bg");
        Content = web;
        Loaded += async (_, _) =>
        {
            try
            {
                // Uses the same WebView2 user data folder as the call window, so both share one
                // browser profile.
                var env = await CoreWebView2Environment.CreateAsync(userDataFolder: AppPaths.WebViewDir);
                await web.EnsureCoreWebView2Async(env);
                web.CoreWebView2.Settings.AreDevToolsEnabled = false;
                web.CoreWebView2.Settings.IsStatusBarEnabled = false;
                web.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
                web.CoreWebView2.WebMessageReceived += OnWebMessage;
                web.CoreWebView2.PermissionRequested += CallWindow.AllowCallDevices;
                var license = License.Load();
                // The pro flag and key are added only for a premium license; otherwise this part
                // of the fragment is empty.
                var pro = License.IsPremium(license) ? "&pro=1&key=" + Uri.EscapeDataString(license.Key) : "";
                var me = "&me=" + App.Host.Id.Id + "&tok=" + App.Host.Id.Token;
                // Everything goes after '#', which browsers keep out of the HTTP request; the
                // password and name are URL-escaped.
                var frag = id != null
                    ? $"id={id}&pw={Uri.EscapeDataString(password)}&name={Uri.EscapeDataString(myName)}&src=app{pro}{me}"
                    : $"{(saved ? "saved=1" : "invite=1")}&src=app{pro}{me}&name={Uri.EscapeDataString(myName)}";
                // Always the live portal, so viewer updates ship without an app update.
                web.CoreWebView2.Navigate(ViewerUrl + "#" + frag);
            }
            catch
            {
                MessageBox.Show(this, "This viewer needs Microsoft Edge WebView2, which comes with Windows 10 and 11. You can also open gallanex.example in your browser.",
                    "GallaNex", MessageBoxButton.OK, MessageBoxImage.Warning);
                App.OpenUrl(ViewerUrl);
                Close();
            }
        };
        // Stop playback when closed so audio can't leak out of a dead window.
        Closing += (_, _) => { try { web.CoreWebView2?.Navigate("about:blank"); } catch { } };
    }

    void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // Only the portal's own pages are answered; a page reached by a link or redirect is not.
        if (!CallWindow.FromPortal(e.Source)) return;
        try
        {
            using var doc = JsonDocument.Parse(e.WebMessageAsJson);
            var m = doc.RootElement;
            switch (Json.Str(m, "t"))
            {
                case "swap":
                    // Replies with this host's own id and current one-time password.
                    web.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(new { t = "swap-creds", id = App.Host.Id.Id, pw = App.Host.OneTimePassword }));
                    break;
                case "ended":
                    var t = Json.Str(m, "text");
                    // An empty text closes the window without a message box.
                    if (t.Length > 0) MessageBox.Show(this, t, "GallaNex", MessageBoxButton.OK, MessageBoxImage.Information);
                    Close();
                    break;
            }
        }
        catch { }
    }
}
