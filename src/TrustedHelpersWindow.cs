/*
 * Shows a window listing saved trusted helpers, those with the latest activity first, each with a
 * Remove button. The constructor builds a fixed header and a scrolling panel, then calls Fill,
 * which clears and rebuilds that panel from App.Host.Id.Trusted. Removing asks for confirmation
 * and passes App.Host.SaveIdentity a change that deletes the entry. It then calls Fill again, so
 * the list matches the saved data.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GallaNex.Core;

namespace GallaNex;

public class TrustedHelpersWindow : Window
{
    /// <summary>
    /// Holds one row per helper; Fill clears and refills it, so it is the only part of the window
    /// rebuilt after a removal.
    /// </summary>
    private readonly StackPanel list = new();

    public TrustedHelpersWindow()
    {
        Title = "GallaNex · Trusted helpers";
        Width = 520; Height = 460;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Ui.B("Bg"); Foreground = Ui.B("Text");
        FontFamily = new FontFamily("Segoe UI");

        var root = new DockPanel { Margin = new Thickness(24) };
        var head = new StackPanel();
        head.Children.Add(new TextBlock { Text = "Trusted helpers", FontSize = 20, FontWeight = FontWeights.SemiBold });
        head.Children.Add(new TextBlock { Text = "These people can connect to this PC without asking for a password. You always see when they do, and Stop works as usual.",
            FontSize = 13, Foreground = Ui.B("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 14) });
        DockPanel.SetDock(head, Dock.Top);
        root.Children.Add(head);
        var scroll = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        root.Children.Add(scroll);
        Content = root;
        Fill();
    }

    private void Fill()
    {
        list.Children.Clear();
        // The sort key is whichever of LastUsed and Added is later, so a helper added long ago but
        // used today sorts above one added yesterday and never used.
        var helpers = App.Host.Id.Trusted.OrderByDescending(t => t.LastUsed > t.Added ? t.LastUsed : t.Added).ToList();
        if (helpers.Count == 0)
        {
            list.Children.Add(new TextBlock { Text = "Nobody yet. When someone helping you presses Save, you'll be asked first.",
                FontSize = 14, Foreground = Ui.B("Muted"), TextWrapping = TextWrapping.Wrap });
            return;
        }
        foreach (var t in helpers)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
            var remove = new Button { Content = "Remove", Style = Ui.S("Danger"), MinHeight = 34, Padding = new Thickness(14, 0, 14, 0) };
            // The click handler removes by Dev, so every saved entry sharing that Dev goes, not
            // just this row's.
            remove.Click += (_, _) =>
            {
                // Any answer other than Yes, including closing the box, leaves the list untouched.
                if (MessageBox.Show(this, "Remove " + t.Name + "? They'll need your ID and password again next time.", "GallaNex", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                App.Host.SaveIdentity(i => i.Trusted.RemoveAll(x => x.Dev == t.Dev));
                Fill();
            };
            DockPanel.SetDock(remove, Dock.Right);
            row.Children.Add(remove);
            var txt = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            txt.Children.Add(new TextBlock { Text = t.Name, FontSize = 15, FontWeight = FontWeights.SemiBold });
            // A helper never connected since being added shows only the added date, without a
            // time.
            string seen = t.LastUsed > t.Added ? $"last connected {t.LastUsed:MMM d, h:mm tt}" : $"added {t.Added:MMM d}";
            // Loc is dropped when null or empty, so such a row shows only the date text with no
            // separator.
            txt.Children.Add(new TextBlock { Text = string.Join(" · ", new[] { t.Loc, seen }.Where(x => !string.IsNullOrEmpty(x))),
                FontSize = 12, Foreground = Ui.B("Muted") });
            row.Children.Add(txt);
            list.Children.Add(new Border { Style = Ui.S("Well"), Padding = new Thickness(14, 10, 14, 10), Child = row, Margin = new Thickness(0, 0, 0, 8) });
        }
    }
}
