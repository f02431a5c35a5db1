/*
 * Shows a single always-on-top dialog asking the local user whether a helper may reconnect later
 * without a one-time password. While the dialog is open, the session's input is paused and the
 * dialog is hidden from screen capture. Answer runs once, from either button or from closing the
 * window. A yes stores a new trusted entry with a fresh device id and secret and sends both back
 * over the session; any other outcome sends a refusal.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using GallaNex.Core;

namespace GallaNex;

/// Asked on this computer when a helper asks to be trusted,
/// so nobody can pair a helper by mistake. Yes issues a device secret for a
/// pairing that skips the one-time password on future visits.
public class TrustPrompt : Window
{
    [DllImport("user32.dll")] static extern bool SetWindowDisplayAffinity(IntPtr hwnd, uint affinity);
    const uint WDA_EXCLUDEFROMCAPTURE = 0x11;

    public static void Ask(HostSession s, string name, string loc)
    {
        // Only one prompt at a time: a request that arrives while one is open is dropped, not
        // queued.
        if (open != null) return;
        // A blank name falls back to the session's viewer name, and a null location becomes empty.
        open = new TrustPrompt(s, string.IsNullOrWhiteSpace(name) ? s.ViewerName : name.Trim(), (loc ?? "").Trim());
        open.Show(); open.Activate();
    }

    static TrustPrompt open;

    readonly HostSession session;
    bool answered;

    TrustPrompt(HostSession s, string name, string loc)
    {
        session = s;
        // Name and location are cut to 40 characters before they are shown or stored.
        if (name.Length > 40) name = name[..40];
        if (loc.Length > 40) loc = loc[..40];

        Title = "GallaNex";
        Width = 440;
        SizeToContent = SizeToContent.Height;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Background = Ui.B("Bg");
        Foreground = Ui.B("Text");
        FontFamily = new FontFamily("Segoe UI");

        var sub = loc.Length > 0 ? name + " · " + loc : name;
        var root = new StackPanel { Margin = new Thickness(26) };
        root.Children.Add(new TextBlock { Text = "Let " + name + " connect again without asking for a password?", FontSize = 18, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        root.Children.Add(new TextBlock { Text = sub, FontSize = 14, Margin = new Thickness(0, 8, 0, 0), Foreground = Ui.B("Muted"), TextWrapping = TextWrapping.Wrap });
        root.Children.Add(new TextBlock
        {
            Text = "You'll always see when they connect, and you can stop them anytime. You can remove them later under Trusted helpers.",
            FontSize = 13, Margin = new Thickness(0, 12, 0, 0), Foreground = Ui.B("Muted"), TextWrapping = TextWrapping.Wrap
        });
        var yes = new Button { Content = "Allow", Style = Ui.S("Primary"), MinHeight = 42, FontSize = 15, Margin = new Thickness(0, 0, 8, 0) };
        var no = new Button { Content = "No", Style = Ui.S("Btn"), MinHeight = 42, FontSize = 15 };
        var row = new UniformGrid { Columns = 2, Margin = new Thickness(0, 18, 0, 0) };
        row.Children.Add(yes); row.Children.Add(no);
        root.Children.Add(row);
        Content = root;

        // The user here is choosing; don't let the helper's input slip to the screen.
        session.InputPaused = true;
        SourceInitialized += (_, _) =>
        {
            try { SetWindowDisplayAffinity(new WindowInteropHelper(this).Handle, WDA_EXCLUDEFROMCAPTURE); }
            catch { }
        };

        yes.Click += (_, _) => Answer(true, name, loc);
        no.Click += (_, _) => Answer(false, name, loc);
        // Closing without an answer counts as No; closing: true keeps Answer from calling Close
        // again inside Closing.
        Closing += (_, _) => { if (!answered) Answer(false, name, loc, closing: true); session.InputPaused = false; if (ReferenceEquals(open, this)) open = null; };
    }

    void Answer(bool yes, string name, string loc, bool closing = false)
    {
        // The answered flag keeps Answer to a single run, even when a button click is followed by
        // the Closing handler.
        if (answered) return;
        answered = true;
        session.InputPaused = false;
        if (yes)
        {
            // Re-trusting from the same place replaces the old entry.
            var dev = Convert.ToHexString(RandomNumberGenerator.GetBytes(12)).ToLowerInvariant();
            // The device id comes from 12 random bytes and the secret from 32, written as 24 and
            // 64 lowercase hex characters.
            var secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
            App.Host.SaveIdentity(i =>
            {
                // Matching needs the exact name and location, as trimmed and cut above.
                i.Trusted.RemoveAll(t => t.Name == name && t.Loc == loc);
                i.Trusted.Add(new TrustedHelper { Dev = dev, Name = name, Loc = loc, Secret = secret, Added = DateTime.Now });
            });
            // Sends the new device id and secret along with this computer's friendly name.
            session.SendControl(new { t = "trust-ok", tdev = dev, secret, name = App.Host.Id.FriendlyName });
        }
        else session.SendControl(new { t = "trust-no" });
        if (!closing) Close();
    }
}
