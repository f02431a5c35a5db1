/*
 * Ui looks up brushes and styles from application resources by key. InputDialog uses them to build
 * a modal prompt with a single text field. Ask is the only way to create the dialog, because the
 * constructor is private. It returns the typed text when Activate is clicked, or null when the
 * window is closed any other way.
 */
using System.Windows;
using System.Windows.Media;

namespace GallaNex;

/// <summary>Small helpers for building the interface in code.</summary>
internal static class Ui
{
    /// <summary>
    /// FindResource throws when the key is missing, and the cast throws if the resource is of
    /// another type.
    /// </summary>
    public static Brush B(string key) => (Brush)Application.Current.FindResource(key);
    public static Style S(string key) => (Style)Application.Current.FindResource(key);
}

/// <summary>A single text prompt, used to paste a ELLENIA key.</summary>
public class InputDialog : Window
{
    private readonly System.Windows.Controls.TextBox box = new() { FontSize = 18, FontFamily = new FontFamily("Cascadia Mono, Consolas") };
    /// <summary>
    /// Filled only by the Activate click; Ask reads it only when ShowDialog returned true.
    /// </summary>
    private string result = "";

    private InputDialog(Window owner, string title, string hint)
    {
        Owner = owner;
        Title = "GallaNex";
        Width = 520; SizeToContent = SizeToContent.Height; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Background = Ui.B("Card"); Foreground = Ui.B("Text");
        FontFamily = new FontFamily("Segoe UI");

        // IsDefault lets Enter in the text box trigger Activate.
        var ok = new System.Windows.Controls.Button { Content = "Activate", Style = Ui.S("Primary"), MinHeight = 48, Margin = new Thickness(0, 16, 0, 0), IsDefault = true };
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        ok.Click += (_, _) => { result = box.Text; DialogResult = true; };

        var panel = new System.Windows.Controls.StackPanel { Margin = new Thickness(26) };
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = title, FontSize = 20, FontWeight = FontWeights.Bold });
        panel.Children.Add(new System.Windows.Controls.TextBlock { Text = hint, Style = Ui.S("Small"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 14) });
        panel.Children.Add(new System.Windows.Controls.Border { Style = Ui.S("Field"), Child = box });
        panel.Children.Add(ok);
        Content = panel;

        // Focus is set on Loaded, because the box cannot take keyboard focus before the window is
        // shown.
        Loaded += (_, _) => box.Focus();
    }

    public static string? Ask(Window owner, string title, string hint)
    {
        var w = new InputDialog(owner, title, hint);
        // Closing by the title bar makes ShowDialog return false, so callers get null and treat it
        // as cancel.
        return w.ShowDialog() == true ? w.result : null;
    }
}
