/*
 * The start: makes and starts the host service before the main window, keeps the tray icon, and
 * joins each new session to its windows on the dispatcher: the banner, chat, files, calls, the
 * trust prompt, the screen stream and the viewer's input.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using GallaNex.Core;
using Microsoft.Win32;

namespace GallaNex;

public partial class App : Application
{
    /// <summary>
    /// Set once in OnStartup; null until then.
    /// </summary>
    public static HostService Host { get; private set; } = null!;

    private System.Windows.Forms.NotifyIcon? tray;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Logs any exception escaping a UI-thread handler and marks it handled, so the program
        // keeps running.
        DispatcherUnhandledException += (_, a) => { Report(a.Exception); a.Handled = true; };
        Host = new HostService();
        // SessionStarted is raised on the relay loop's thread, so Invoke moves Join onto the UI
        // thread and waits for it; the session's handlers are therefore attached before the host
        // sends the viewer its accept.
        Host.SessionStarted += s => Dispatcher.Invoke(() => Join(s));
        // Started only after that handler is attached, so no session goes unseen.
        Host.Start();

        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Open", null, (_, _) => ShowMain());
        menu.Items.Add("Quit", null, (_, _) => Quit());
        tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!),
            Text = "GallaNex", ContextMenuStrip = menu, Visible = true,
        };
        tray.DoubleClick += (_, _) => ShowMain();

        var main = new MainWindow();
        MainWindow = main;
        main.Show();

        // Checked after the window shows, so a slow server does not delay startup; Check returns
        // null on any failure.
        if (await Updater.Check() is UpdateInfo info) main.ShowUpdate(info);
    }

    private void ShowMain()
    {
        MainWindow.Show();
        MainWindow.WindowState = WindowState.Normal;
        MainWindow.Activate();
    }

    public static void Report(Exception ex)
    {
        try { File.AppendAllText(Path.Combine(AppPaths.DataDir, "error.log"), $"{DateTime.Now:u} {ex}\n"); }
        catch { /* nowhere left to report to */ }
    }

    /// <summary>Starts this program with Windows (HKCU Run), or stops doing so.</summary>
    public static void SetAutoStart(bool on)
    {
        using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        // The path is quoted so a folder with spaces still runs; DeleteValue is told not to throw
        // when the value is absent.
        if (on) run.SetValue("GallaNex", $"\"{Environment.ProcessPath}\"");
        else run.DeleteValue("GallaNex", false);
    }

    public static void OpenUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception ex) { Report(ex); }
    }

    public void TrayNote(string text) => tray?.ShowBalloonTip(4000, "GallaNex", text, System.Windows.Forms.ToolTipIcon.Info);

    public void Quit()
    {
        Host.Stop();
        if (tray != null) { tray.Visible = false; tray.Dispose(); }
        Shutdown();
    }

    private void Join(HostSession s)
    {
        // Counts the banners already open: 0 for the first session, 1 for a second one at the same
        // time.
        var banner = new ControlBanner(s, Windows.OfType<ControlBanner>().Count());
        banner.Show();
        // Session events come from the relay loop's thread; BeginInvoke queues the window work
        // without making that loop wait for the UI.
        s.Chat += text => Dispatcher.BeginInvoke(() => banner.AddMessage(s.ViewerName, text, false));
        s.FileReceived += path => Dispatcher.BeginInvoke(() => banner.Note("Received " + Path.GetFileName(path), path));
        s.Call += json => Dispatcher.BeginInvoke(() => CallWindow.Deliver(s, json));
        s.TrustRequest += (name, loc) => Dispatcher.BeginInvoke(() => TrustPrompt.Ask(s, name, loc));
        s.Ended += _ => Dispatcher.BeginInvoke(() => { banner.Close(); CallWindow.CloseFor(s); });
        _ = Task.Run(() => Stream(s));
    }

    /// <summary>Sends the screen to the session until it ends: its size, then the changed tiles.</summary>
    private static async Task Stream(HostSession s)
    {
        try
        {
            using var cap = new Capture();
            bool layout = true;
            s.Screen += m =>
            {
                // The handler runs on the relay loop's thread; the lock keeps it from changing the
                // capture while the loop below grabs.
                lock (cap)
                    switch (Json.Str(m, "t"))
                    {
                        // Switching monitor sets layout, so the next pass sends the new size and
                        // index.
                        case "monitor": cap.Select(m.GetProperty("i").GetInt32()); layout = true; break;
                        case "quality": cap.Quality = m.GetProperty("q").GetInt32(); break;
                        case "full": cap.ForceFull(); break;
                    }
            };
            s.Input += m => Input.Play(m, cap.Bounds);
            while (!s.IsEnded)
            {
                // Declared outside the lock because the sends are awaited, which cannot happen
                // inside a lock block; the lock is held only while grabbing.
                List<(System.Drawing.Rectangle, byte[])> tiles;
                System.Drawing.Rectangle bounds;
                int index;
                bool sendScreen;
                lock (cap)
                {
                    // CheckLayout is called first, so it runs on every pass even when a monitor
                    // switch has already set layout.
                    sendScreen = cap.CheckLayout() || layout;
                    layout = false;
                    (bounds, index) = (cap.Bounds, cap.MonitorIndex);
                    tiles = cap.Grab();
                }
                if (sendScreen) await s.SendScreen(bounds.Width, bounds.Height, index, Capture.Monitors().Length);
                foreach (var (r, jpg) in tiles) await s.SendTile(r.X, r.Y, r.Width, r.Height, jpg);
                // Waits 100 ms after a pass with no changed tiles and 30 ms otherwise, so at most
                // about 33 passes a second while the screen changes.
                await Task.Delay(tiles.Count == 0 ? 100 : 30);
            }
        }
        catch (Exception ex) { Report(ex); }
    }
}
