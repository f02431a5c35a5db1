/*
 * Drives the main screen from the shared host service. Every Changed event from App.Host is queued
 * onto the window's dispatcher and redraws the ID, password, QR code, status pill, share text,
 * session bar and plan card in one Refresh pass. Button handlers call into the host, License, App
 * or Updater, and a few call Refresh directly afterwards. Premium status gates three things:
 * unattended access, invite links, and whether closing the window hides it to the tray or quits
 * the app. Each outgoing connection opens its own ViewerWindow.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using QRCoder;
using GallaNex.Core;

namespace GallaNex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set by ShowUpdate and read by Update_Click; it stays null until an update bar has been
    /// shown.
    /// </summary>
    private UpdateInfo? pendingUpdate;
    /// <summary>
    /// Limits the tray balloon to the first hide in this window's lifetime.
    /// </summary>
    private bool trayNoteShown;
    private HostService Host => App.Host;

    public MainWindow()
    {
        InitializeComponent();
        // Queuing SafeRefresh through BeginInvoke means controls are only touched on the UI
        // thread, whichever thread raises Changed.
        Host.Changed += () => Dispatcher.BeginInvoke(SafeRefresh);
        SafeRefresh();
    }

    /// <summary>
    /// Sends an exception thrown during redraw to App.Report instead of letting it escape the
    /// dispatcher callback or the constructor.
    /// </summary>
    private void SafeRefresh()
    {
        try
        {
            Refresh();
        }
        catch (Exception ex)
        {
            App.Report(ex);
        }
    }

    /// <summary>
    /// Holds the last link that was encoded, so the bitmap is rebuilt only when the ID or the
    /// one-time password changes, not on every Refresh.
    /// </summary>
    private string qrFor = "";
    private void UpdateQr()
    {
        // The password is percent-escaped so that characters such as & or # cannot split the
        // key=value pairs of the fragment.
        var link = $"https://deskassist.example/app/#id={Host.Id.Id}&pw={Uri.EscapeDataString(Host.OneTimePassword)}&qr=1";
        if (link == qrFor) return;
        qrFor = link;
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(link, QRCodeGenerator.ECCLevel.M);
        // Uses 8 pixels per module, with the two byte arrays as the dark and light colours.
        var png = new PngByteQRCode(data).GetGraphic(8, new byte[] { 11, 18, 32, 255 }, new byte[] { 255, 255, 255, 255 });
        var bmp = new System.Windows.Media.Imaging.BitmapImage();
        using (var ms = new MemoryStream(png))
        {
            bmp.BeginInit();
            // OnLoad makes the decoder read the whole stream inside EndInit, which is why the
            // MemoryStream can be disposed right after this block.
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.StreamSource = ms;
            bmp.EndInit();
        }
        bmp.Freeze();
        QrImage.Source = bmp;
    }

    /// <summary>
    /// Rebuilds every displayed value from the current state, so calling it more often than needed
    /// only costs work.
    /// </summary>
    public void Refresh()
    {
        IdText.Text = Host.Id.PrettyId;
        // For example, with 2 trusted entries the button reads "Trusted helpers (2)".
        TrustedBtn.Content = Host.Id.Trusted.Count > 0 ? $"Trusted helpers ({Host.Id.Trusted.Count})" : "Trusted helpers";
        PwText.Text = Host.OneTimePassword;
        UpdateQr();
        if (Host.IsOnline)
        {
            StatusPill.Background = (System.Windows.Media.Brush)FindResource("OkBg");
            StatusDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(52, 211, 153));
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource("Ok");
            StatusText.Text = "Ready · deskassist.example";
        }
        else
        {
            StatusPill.Background = (System.Windows.Media.Brush)FindResource("Card2");
            StatusDot.Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(100, 116, 139));
            StatusText.Foreground = (System.Windows.Media.Brush)FindResource("Text");
            StatusText.Text = "Connecting…";
        }

        // Sharing state comes only from whether WatchToken is set.
        var sharing = Host.WatchToken != null;
        ShareBtn.Content = sharing ? "Stop sharing" : "Share my screen";
        ShareText.Text = sharing
            ? $"Sharing · {Host.WatcherCount} watching · link copied to clipboard"
            : "Anyone with the link can watch. View only, nobody can touch.";

        var session = Host.Active;
        SessionBar.Visibility = session != null ? Visibility.Visible : Visibility.Collapsed;
        if (session != null) SessionText.Text = session.ViewerName + " is controlling this PC";

        // The license is loaded afresh on each refresh rather than kept in a field.
        var lic = License.Load();
        var prem = License.IsPremium(lic);
        PlanText.Text = prem ? "Premium · " + lic.PlanName : "Free plan";
        PlanSub.Text = prem ? "Unattended access is unlocked." : "Free covers helping people with a one-time password. Premium adds unattended access to your own PCs.";
        KeyBtn.Content = prem ? "Remove key" : "Enter key";
        BuyBtn.Visibility = prem ? Visibility.Collapsed : Visibility.Visible;

        // The box shows checked only when both the stored flag and Premium hold, so a stored
        // Unattended=true without Premium appears unchecked and the password panel stays hidden.
        UnattendedBox.IsChecked = Host.Id.Unattended && prem;
        PermPanel.Visibility = UnattendedBox.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        // Uses the same 8-character minimum that SavePerm_Click enforces, so a shorter or empty
        // stored password reads as unset.
        PermLabel.Text = Host.Id.PermanentPassword.Length >= 8
            ? "Permanent password is set. Type a new one to change it."
            : "Permanent password (8+ characters)";
    }

    private void CopyId_Click(object s, RoutedEventArgs e) => SetClipboard(Host.Id.Id);
    private void CopyPw_Click(object s, RoutedEventArgs e) => SetClipboard(Host.OneTimePassword);
    private void NewPw_Click(object s, RoutedEventArgs e) => Host.NewPassword();

    // The clipboard can be busy for a moment, so retry a few times.
    private static void SetClipboard(string text)
    {
        // Makes up to three attempts, 50 ms apart; if all three fail, nothing is copied and no
        // error is shown.
        for (int i = 0; i < 3; i++)
        {
            try { Clipboard.SetText(text); break; }
            catch { Thread.Sleep(50); }
        }
    }

    /// <summary>
    /// Autostart is turned on only when a permanent password of 8 or more characters already
    /// exists. Otherwise the flag is saved and focus moves to the password box.
    /// </summary>
    private void Unattended_Click(object s, RoutedEventArgs e)
    {
        var on = UnattendedBox.IsChecked == true;
        if (on && !License.IsPremium())
        {
            // Unticks the box before asking, so it does not stay checked if the user answers No.
            UnattendedBox.IsChecked = false;
            if (MessageBox.Show(this, "Unattended access is part of Premium.\n\nDo you have a ELLENIA key to enter now?", "GallaNex",
                MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes) Key_Click(s, e);
            return;
        }
        Host.SaveIdentity(i => i.Unattended = on);
        // Example: turning this on with a 5-character stored password saves Unattended=true but
        // leaves autostart off until SavePerm_Click succeeds.
        App.SetAutoStart(on && Host.Id.PermanentPassword.Length >= 8);
        // Changed only queues the redraw, so Refresh shows the panel before the box takes focus.
        if (on && Host.Id.PermanentPassword.Length < 8) { Refresh(); PermBox.Focus(); }
    }

    /// <summary>
    /// The password panel is visible only while the unattended box is checked, so a successful save
    /// also turns autostart on unconditionally.
    /// </summary>
    private void SavePerm_Click(object s, RoutedEventArgs e)
    {
        var pw = PermBox.Password;
        if (pw.Length < 8)
        {
            MessageBox.Show(this, "Use at least 8 characters. Longer is safer.", "GallaNex", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        Host.SaveIdentity(i => i.PermanentPassword = pw);
        // Clears the box so the typed password does not remain in the control; PermLabel reports
        // it as set once Refresh runs.
        PermBox.Clear();
        App.SetAutoStart(true);
        MessageBox.Show(this, "Saved. This PC now starts GallaNex with Windows, so you can reach it any time with its ID and this password.", "GallaNex", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void EndSession_Click(object s, RoutedEventArgs e) => Host.EndActive();

    private void Share_Click(object s, RoutedEventArgs e)
    {
        // Acts as a toggle: a present token means this click stops sharing.
        if (Host.WatchToken != null) { Host.StopSharing(); return; }
        var link = Host.StartSharing();
        SetClipboard(link);
        MessageBox.Show(this, "Your share link is copied. Paste it to anyone you want to watch your screen:\n\n" + link + "\n\nThey can only watch, not control. Click Stop sharing when you're done.",
            "GallaNex", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Invite_Click(object s, RoutedEventArgs e)
    {
        // Uses the same Premium gate and key-entry offer as Unattended_Click.
        if (!License.IsPremium())
        {
            if (MessageBox.Show(this, "Invite links are part of Pro, for tech support.\n\nDo you have a ELLENIA key to enter now?", "GallaNex", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                Key_Click(s, e);
            return;
        }
        ViewerWindow.ForInvite(Environment.UserName).Show();
    }

    /// <summary>
    /// Guards against re-entry, because assigning PartnerId.Text below raises TextChanged again.
    /// </summary>
    private bool formatting;
    private void PartnerId_Changed(object s, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (formatting) return;
        formatting = true;
        // Example: "12a3456789 0" gives the digits "1234567890", which are cut to "123456789" and
        // grouped as "123 456 789". The (?=\d) lookahead stops a trailing space, so "123456"
        // becomes "123 456".
        var raw = Regex.Replace(PartnerId.Text, @"\D", "");
        if (raw.Length > 9) raw = raw.Substring(0, 9);
        var grouped = Regex.Replace(raw, @"(\d{3})(?=\d)", "$1 ");
        // Text is replaced only when it differs, and the caret is moved to the end because
        // replacing Text would otherwise leave it out of place.
        if (grouped != PartnerId.Text) { PartnerId.Text = grouped; PartnerId.CaretIndex = grouped.Length; }
        formatting = false;
    }

    private void PartnerPw_KeyDown(object s, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Enter) Connect_Click(s, e);
    }

    private void Saved_Click(object s, RoutedEventArgs e) => ViewerWindow.ForSaved(Environment.UserName).Show();
    private void Trusted_Click(object s, RoutedEventArgs e) => new TrustedHelpersWindow { Owner = this }.ShowDialog();

    private void Connect_Click(object s, RoutedEventArgs e)
    {
        // Strips the grouping spaces again, so "123 456 789" is checked as 9 digits.
        var id = Regex.Replace(PartnerId.Text, @"\D", "");
        ConnectMsg.Text = "";
        if (id.Length != 9) { ConnectMsg.Text = "The ID has 9 digits."; return; }
        if (id == Host.Id.Id) { ConnectMsg.Text = "That's this computer's own ID."; return; }
        if (PartnerPw.Password.Length == 0) { ConnectMsg.Text = "Enter their password."; return; }

        var win = new ViewerWindow(id, PartnerPw.Password, Environment.UserName, false);
        win.Show();
        // Cleared after being handed to the viewer, so the next connection needs the password
        // typed again.
        PartnerPw.Clear();
    }

    private async void Key_Click(object s, RoutedEventArgs e)
    {
        // With Premium present, the button removes the key; removal also clears the unattended
        // flag and autostart.
        if (License.IsPremium())
        {
            if (MessageBox.Show(this, "Remove the Premium key from this PC?", "GallaNex", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                License.Remove();
                Host.SaveIdentity(i => i.Unattended = false);
                App.SetAutoStart(false);
            }
            // Runs whether or not the user confirmed removal.
            Refresh();
            return;
        }

        var key = InputDialog.Ask(this, "Enter your ELLENIA key", "It looks like ELLENIA-XXXX-XXXX-XXXX-XXXX. You got it by email after paying, or from a family invite.");
        if (string.IsNullOrWhiteSpace(key)) return;
        // Disabled while Activate is awaited, so a second click cannot start another activation.
        KeyBtn.IsEnabled = false;
        // The first tuple item is ignored, msg is shown to the user, and ok picks the icon.
        var (_, msg, ok) = await License.Activate(key);
        KeyBtn.IsEnabled = true;
        MessageBox.Show(this, msg, "GallaNex", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
        Refresh();
    }

    private void Buy_Click(object s, RoutedEventArgs e) => App.OpenUrl("https://deskassist.example/pricing.php");

    public void ShowUpdate(UpdateInfo info)
    {
        pendingUpdate = info;
        // Notes are appended after two spaces only when they are non-empty.
        UpdateText.Text = $"GallaNex {info.Version} is ready." + (info.Notes.Length > 0 ? "  " + info.Notes : "");
        UpdateBar.Visibility = Visibility.Visible;
    }

    private async void Update_Click(object s, RoutedEventArgs e)
    {
        if (pendingUpdate == null) return;
        // Refuses to update while someone is connected.
        if (Host.Active != null)
        {
            MessageBox.Show(this, "Finish the current session first, then update.", "GallaNex");
            return;
        }
        UpdateBtn.IsEnabled = false;
        try
        {
            // A Progress<int> created on the UI thread posts its reports back to that thread, so
            // the lambda can set the button text, for example "Downloading 40%". On success the
            // app quits; on an exception the button is restored.
            await Updater.DownloadAndRun(pendingUpdate, new Progress<int>(p => UpdateBtn.Content = $"Downloading {p}%"));
            ((App)Application.Current).Quit();
        }
        catch (Exception ex)
        {
            UpdateBtn.IsEnabled = true;
            UpdateBtn.Content = "Update now";
            MessageBox.Show(this, ex.Message, "Update failed", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Closing ends in one of three ways: hide to the tray for a Premium unattended PC, stay open
    /// if the user declines to end an active session, or quit the whole app.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // A Premium unattended PC keeps serving in the tray.
        if (Host.Id.Unattended && License.IsPremium())
        {
            // Cancelling keeps the window alive, so it can be shown again later.
            e.Cancel = true;
            Hide();
            if (!trayNoteShown) { trayNoteShown = true; ((App)Application.Current).TrayNote("Still running in the tray, so you can reach this PC any time."); }
            return;
        }
        if (Host.Active != null &&
            MessageBox.Show(this, "Someone is connected. Close anyway? This ends the session.", "GallaNex", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            e.Cancel = true;
            return;
        }
        // After the base handler, App.Quit is called rather than just letting this window close.
        base.OnClosing(e);
        ((App)Application.Current).Quit();
    }
}
