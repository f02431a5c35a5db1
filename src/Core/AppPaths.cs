/*
 * Chooses the app's data folder once, when the class is first used. It takes the shared all-users
 * folder if a test file can be created and deleted there, and otherwise a per-user folder under
 * LocalApplicationData. TempDir follows that choice, while WebViewDir is fixed to the per-user
 * location.
 */
using System;
using System.IO;

namespace GallaNex.Core;

public static class AppPaths
{
    public static readonly string DataDir = Pick();

    private static string Pick()
    {
        string shared = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.CommonApplicationData), "GallaNex");
        try
        {
            Directory.CreateDirectory(shared);
            // A real write, not just an existence check, proves the folder is usable.
            string t = Path.Combine(shared, ".write-test");
            File.WriteAllText(t, "ok"); File.Delete(t);
            return shared;
        }
        catch { /* shared folder not writable — fall back to per-user data */ }
        // Reached after any exception in the shared attempt; unlike that path, a failure here is
        // not caught.
        string fb = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "GallaNex");
        Directory.CreateDirectory(fb);
        return fb;
    }

    public static string TempDir => Path.Combine(DataDir, "tmp");

    // WebView2 data always lives per-user below LocalAppData.
    public static string WebViewDir => Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "GallaNex", "WebView2");
}
