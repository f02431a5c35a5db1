/*
 * Shows a topmost, borderless WPF window for a running HostSession. The constructor builds two
 * separate visual trees, the full bar and a small chip, and SetSmall swaps which one is the
 * window's Content. Place centres the bar once at the top of the work area. SourceInitialized then
 * hides the window from screen capture and makes it non-activating. The session side calls the
 * public Note and AddMessage to show file and chat events. Send passes typed text to
 * Session.SendChat and echoes it back through AddMessage, which opens the chat drawer via
 * ToggleChat.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using GallaNex.Core;

namespace GallaNex;

/// <summary>Always-on-top bar shown on the host's screen while a session runs.
/// Collapses to a small chip (click to expand) via the ✕ on the bar. It stays out of the way: it's
/// excluded from screen capture via WDA_EXCLUDEFROMCAPTURE, never takes focus, and shows the chat,
/// file and call buttons only for a full-control session. This is the host's visible end-session control.</summary>
public class ControlBanner : Window
{
    /// <summary>Exclude this window from screen capture so the remote viewer never sees it
    /// (WDA_EXCLUDEFROMCAPTURE, Windows 10 2004+).</summary>
    private const uint WDA_EXCLUDEFROMCAPTURE = 0x00000011;

    /// <summary>
    /// Called once from SourceInitialized with the banner's handle; any exception is swallowed so
    /// the bar still appears.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);

    /// <summary>
    /// Index of the extended-style word; every change below reads it first and then ORs bits in or
    /// masks them out, so other extended bits stay intact.
    /// </summary>
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_NOACTIVATE = 0x08000000;  // never takes focus: the host's keyboard/mouse stay on their app
    private const int WS_EX_TOOLWINDOW = 0x00000080;  // not in alt-tab / the taskbar

    [DllImport("user32.dll")] private static extern int GetWindowLong(nint hwnd, int index);
    [DllImport("user32.dll")] private static extern int SetWindowLong(nint hwnd, int index, int value);

    /// <summary>
    /// The buttons act on this session: Stop ends it, Send file streams files into it, and chat
    /// text goes out through it.
    /// </summary>
    public HostSession Session { get; }
    private readonly StackPanel log = new();
    private readonly ScrollViewer logScroll;
    private readonly Border chatPanel;
    private readonly TextBox input = new() { FontSize = 14 };
    private readonly TextBlock noteText = new() { FontSize = 13, TextWrapping = TextWrapping.Wrap, MaxWidth = 360, VerticalAlignment = VerticalAlignment.Center };
    private readonly Button openFile = new() { Content = "Open file", MinHeight = 32, FontSize = 13, Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(10, 0, 0, 0) };
    private readonly Button openFolder = new() { Content = "Open folder", MinHeight = 32, FontSize = 13, Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(6, 0, 0, 0) };
    private readonly StackPanel noteRow = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0), Visibility = Visibility.Collapsed };
    private readonly Border full;
    private readonly Border mini;
    /// <summary>
    /// Example: with index 2 the full bar sits 128 px below the work-area top and the chip sits 12
    /// + 96 = 108 px below it.
    /// </summary>
    private readonly int index;            // stacks concurrent sessions a little so their banners don't overlap
    private string? notePath;              // the transfer this banner is announcing, for Open file / Open folder
    /// <summary>
    /// True while the chip is the Content; it blocks dragging and makes ToggleChat expand the bar
    /// first.
    /// </summary>
    private bool small;
    /// <summary>
    /// Latches only once a real width has been measured, so an early call with zero width does not
    /// stop the later, correct placement.
    /// </summary>
    private bool placed;                   // position once, on first open only, never after (so dragging sticks)

    /// <param name="index">Stacking slot for concurrent sessions, each session's own banner offsets
    /// a little so two simultaneous helpers' bars don't sit exactly on top of each other.</param>
    public ControlBanner(HostSession s, int index = 0)
    {
        Session = s;
        this.index = index;
        WindowStyle = WindowStyle.None;
        // WPF requires WindowStyle.None for a transparent window; the transparent background lets
        // the Border's rounded corners show through.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;          // shown without stealing focus from whatever the host is doing
        ResizeMode = ResizeMode.NoResize;
        // The window resizes to fit whichever Border is current, which raises the SizeChanged
        // event that Place listens to.
        SizeToContent = SizeToContent.WidthAndHeight;
        FontFamily = new FontFamily("Segoe UI");
        Foreground = Ui.B("Text");

        var dot = new Ellipse { Width = 10, Height = 10, Fill = new SolidColorBrush(Color.FromRgb(0xF8, 0x71, 0x71)), VerticalAlignment = VerticalAlignment.Center };
        var text = new TextBlock
        {
            Text = s.ViewOnly ? $"{s.ViewerName} is watching your screen (view only)" : $"{s.ViewerName} is controlling this PC",
            FontWeight = FontWeights.SemiBold, FontSize = 14,
            Margin = new Thickness(10, 0, 16, 0), VerticalAlignment = VerticalAlignment.Center
        };

        var chat = new Button { Content = "Chat", Style = Ui.S("Btn"), MinHeight = 36, Margin = new Thickness(0, 0, 8, 0) };
        var sendFile = new Button { Content = "Send file", Style = Ui.S("Btn"), MinHeight = 36, Margin = new Thickness(0, 0, 8, 0) };
        var call = new Button { Content = "Video call", Style = Ui.S("Btn"), MinHeight = 36, Margin = new Thickness(0, 0, 8, 0) };
        // Opens a CallWindow tied to this same session.
        call.Click += (_, _) => CallWindow.Start(Session, video: true);
        var end = new Button { Content = "Stop", Style = Ui.S("Danger"), MinHeight = 36 };
        end.Click += (_, _) => Session.End("stopped");

        sendFile.Click += (_, _) =>
        {
            // The dialog is owned by the banner, so it stays in front of the topmost bar.
            var dlg = new Microsoft.Win32.OpenFileDialog { Title = "Send a file", Multiselect = true };
            if (dlg.ShowDialog(this) != true) return;
            // Runs off the UI thread and awaits each SendFile in turn, so several selected files
            // go out one after another in selection order.
            _ = Task.Run(async () => { foreach (var f in dlg.FileNames) await Session.SendFile(f); });
        };

        openFile.Style = Ui.S("Btn");
        openFolder.Style = Ui.S("Btn");
        // Does nothing until Note has supplied a path.
        openFile.Click += (_, _) => { if (notePath != null) App.OpenUrl(notePath); };
        openFolder.Click += (_, _) =>
        {
            if (notePath == null) return;
            // Explorer's "/select," opens the containing folder with the file highlighted; the
            // quotes keep a path with spaces as one argument. If the start throws, the folder
            // itself is opened instead.
            try { Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + notePath + "\"") { UseShellExecute = true }); }
            catch { App.OpenUrl(System.IO.Path.GetDirectoryName(notePath)!); }
        };
        noteRow.Children.Add(noteText);
        noteRow.Children.Add(openFile);
        noteRow.Children.Add(openFolder);

        var minimize = new Button
        {
            Content = "✕", Style = Ui.S("Btn"), MinHeight = 36, MinWidth = 36, Padding = new Thickness(0),
            Margin = new Thickness(8, 0, 0, 0), ToolTip = "Make this smaller"
        };
        // Only collapses the bar to the chip; the session keeps running.
        minimize.Click += (_, _) => SetSmall(true);

        // Left to right: status dot, status text, the optional chat, file and call buttons, then
        // Stop and the collapse button.
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(dot);
        row.Children.Add(text);
        // Chat, file and call buttons only for a full (non-view-only) session, a view-only bar is a pure
        // indicator with a Stop control.
        if (!s.ViewOnly)
        {
            row.Children.Add(chat); row.Children.Add(sendFile); row.Children.Add(call);
        }
        row.Children.Add(end);
        row.Children.Add(minimize);

        // Past 220 px the chat log scrolls instead of growing the window.
        logScroll = new ScrollViewer { Content = log, MaxHeight = 220, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var send = new Button { Content = "Send", Style = Ui.S("Primary"), MinHeight = 38, FontSize = 14, Margin = new Thickness(8, 0, 0, 0) };
        var composer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        DockPanel.SetDock(send, Dock.Right);
        composer.Children.Add(send);
        // Added last so it fills the width left after the Send button, which is docked right.
        composer.Children.Add(new Border { Style = Ui.S("Field"), Child = input, Height = 38 });

        var chatStack = new StackPanel { Width = 380 };
        chatStack.Children.Add(logScroll);
        chatStack.Children.Add(composer);
        chatPanel = new Border { Visibility = Visibility.Collapsed, Margin = new Thickness(0, 12, 0, 0), Child = chatStack };
        send.Click += (_, _) => Send();
        // Other keys reach the TextBox unchanged.
        input.KeyDown += (_, e) => { if (e.Key == Key.Enter) Send(); };
        chat.Click += (_, _) => ToggleChat(focus: true);

        // The note row and chat drawer start collapsed, so at first the bar is a single row.
        var inner = new StackPanel();
        inner.Children.Add(row);
        inner.Children.Add(noteRow);
        inner.Children.Add(chatPanel);

        // The small chip: a status dot + "{viewer} connected". Its own bar, since a Border holds one child.
        var miniRow = new StackPanel { Orientation = Orientation.Horizontal };
        miniRow.Children.Add(new Ellipse { Width = 10, Height = 10, Fill = new SolidColorBrush(Color.FromRgb(0xF8, 0x71, 0x71)), VerticalAlignment = VerticalAlignment.Center });
        miniRow.Children.Add(new TextBlock { Text = s.ViewOnly ? $"{s.ViewerName} watching" : $"{s.ViewerName} connected", FontSize = 13, FontWeight = FontWeights.SemiBold, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        mini = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x1A, 0x0E, 0x10)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x7F, 0x1D, 0x1D)), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(999), Padding = new Thickness(12, 7, 14, 7), Cursor = Cursors.Hand,
            ToolTip = "Click to show the full bar (Stop, Chat, Send file)", Child = miniRow
        };
        // Releasing the mouse over the chip expands it; the drag handler ignores clicks while
        // small.
        mini.MouseLeftButtonUp += (_, _) => SetSmall(false);

        full = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0x1A, 0x0E, 0x10)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0x7F, 0x1D, 0x1D)), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(0, 0, 14, 14), Padding = new Thickness(16, 10, 10, 10),
            Child = inner
        };
        Content = full;

        // Both events call Place because ActualWidth can still be zero at Loaded; the later
        // SizeChanged then does the real placement.
        Loaded += (_, _) => Place();
        SizeChanged += (_, _) => Place();
        SourceInitialized += (_, _) =>
        {
            // The handle exists at this point but the window is not yet shown, so the capture
            // exclusion and styles apply before the first frame.
            var bannerHwnd = new WindowInteropHelper(this).Handle;
            try { SetWindowDisplayAffinity(bannerHwnd, WDA_EXCLUDEFROMCAPTURE); } catch { }   // never shows to the remote viewer
            // Never steal the foreground from the host's own app (WS_EX_NOACTIVATE) and stay out of
            // alt-tab/the taskbar (WS_EX_TOOLWINDOW).
            SetWindowLong(bannerHwnd, GWL_EXSTYLE, GetWindowLong(bannerHwnd, GWL_EXSTYLE) | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
        };

        // Drag the full bar by its body.
        MouseLeftButtonDown += (_, e) =>
        {
            if (small) return;                          // the small chip expands on click instead
            // Only a press on the bar's own background or its status text starts a drag; presses
            // on the buttons, dot or chat area are left alone.
            if (e.OriginalSource != full && e.OriginalSource != text) return;   // not the buttons
            // DragMove throws if the left button is no longer pressed; that case is ignored.
            try { DragMove(); } catch { }
        };
    }

    /// <summary>Center at the top of the work area, stacked a little by session index. Only on
    /// first open, after that the user may have dragged it anywhere and it must stay put.</summary>
    private void Place()
    {
        if (placed) return;
        var wa = SystemParameters.WorkArea;
        // Example: a 1920-px-wide work area and a 700-px bar give Left = 610.
        Left = wa.Left + (wa.Width - ActualWidth) / 2;
        Top = wa.Top + index * 64;
        placed = ActualWidth > 0;
    }

    /// <summary>Swap between the full bar and the small corner chip, anchoring to the right side
    /// when small. Re-placed after the swap so its new (differently-sized) bounds stay on-screen.</summary>
    private void SetSmall(bool on)
    {
        small = on;
        Content = on ? mini : full;
        // Deferred so the new Content is laid out first; UpdateLayout then makes ActualWidth
        // reflect the chip or the bar, not the old content.
        Dispatcher.BeginInvoke(() =>
        {
            UpdateLayout();
            var wa = SystemParameters.WorkArea;
            // Example: a 180-px chip on a work area whose right edge is 1920 gives Left = 1724.
            if (on) { Left = wa.Right - ActualWidth - 16; Top = wa.Top + 12 + index * 48; }
            else { Left = wa.Left + (wa.Width - ActualWidth) / 2; Top = wa.Top + index * 64; }
        });
    }

    /// <summary>Open the chat drawer; with focus it also takes the keyboard for typing.</summary>
    private void ToggleChat(bool focus)
    {
        // Expands first so the drawer opens inside a visible bar.
        if (small) SetSmall(false);
        if (chatPanel.Visibility != Visibility.Visible)
        {
            chatPanel.Visibility = Visibility.Visible;
            // The chat drawer needs focus to type in it, so drop the no-activate style while it's open.
            var hwnd = new WindowInteropHelper(this).Handle;
            // Nothing in this class sets the flag back, so once the drawer has opened the window
            // can be activated.
            SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) & ~WS_EX_NOACTIVATE);
        }
        else if (!focus) return;
        // Activate only works because the no-activate style was removed above.
        if (focus) { Activate(); input.Focus(); }
    }

    public void Note(string text, string? path = null)
    {
        // Each call replaces the previous note; a null path hides both open buttons.
        notePath = path;
        noteText.Text = text;
        openFile.Visibility = openFolder.Visibility = path != null ? Visibility.Visible : Visibility.Collapsed;
        noteRow.Visibility = Visibility.Visible;
        // A received file, not an incoming chat: show it even when the bar is small, or the
        // host would never know a file landed. Chat does NOT auto-expand.
        if (small && path != null) SetSmall(false);
    }

    public void AddMessage(string who, string text, bool mine)
    {
        // Opens the drawer without activating the window, expanding the chip first if it is small.
        ToggleChat(focus: false);
        log.Children.Add(new Border
        {
            Background = mine ? Ui.B("AccentSoft") : Ui.B("Card2"),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(mine ? 40 : 0, 0, mine ? 0 : 40, 6),
            HorizontalAlignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Child = new TextBlock { Text = mine ? text : who + ": " + text, TextWrapping = TextWrapping.Wrap, FontSize = 14 }
        });
        // Keeps the newest message in view once the log is taller than its 220 px cap.
        logScroll.ScrollToEnd();
    }

    private void Send()
    {
        // Example: "  hi " is sent as "hi", while whitespace-only input sends nothing.
        var t = input.Text.Trim();
        if (t.Length == 0) return;
        Session.SendChat(t);
        // The echo shows only the text, since own bubbles omit the "You: " prefix.
        AddMessage("You", t, mine: true);
        input.Clear();
    }
}
