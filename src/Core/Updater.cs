/*
 * Asks the server for {server}/update.json and, when the version there is newer than this
 * program's, downloads the file it names into the temp folder and starts it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace GallaNex.Core;

public sealed class UpdateInfo
{
    public string Version { get; set; } = "";
    public string Notes { get; set; } = "";
    public string Url { get; set; } = "";
}

public static class Updater
{
    /// <summary>The newer version on offer, or null when there is none or the server can't be read.</summary>
    public static async Task<UpdateInfo?> Check()
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            var url = HostService.Server + "/update.json";
            var info = await http.GetFromJsonAsync<UpdateInfo>(url, new JsonSerializerOptions(JsonSerializerDefaults.Web));
            if (info == null || !System.Version.TryParse(info.Version, out var offered)
                || offered <= typeof(Updater).Assembly.GetName().Version) return null;
            info.Notes ??= "";
            // A relative Url names a file beside update.json.
            info.Url = new Uri(new Uri(url), info.Url).ToString();
            return info;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Downloads the update, reporting 0 to 100, then starts it; throws when it fails.</summary>
    public static async Task DownloadAndRun(UpdateInfo info, IProgress<int> progress)
    {
        using var http = new HttpClient();
        using var resp = await http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead);
        resp.EnsureSuccessStatusCode();
        Directory.CreateDirectory(AppPaths.TempDir);
        var file = Path.Combine(AppPaths.TempDir, Path.GetFileName(new Uri(info.Url).LocalPath));
        long total = resp.Content.Headers.ContentLength ?? 0, done = 0;
        progress.Report(0);
        using (var src = await resp.Content.ReadAsStreamAsync())
        using (var dst = File.Create(file))
        {
            var buf = new byte[81920];
            int n;
            while ((n = await src.ReadAsync(buf)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n));
                done += n;
                if (total > 0) progress.Report((int)(done * 100 / total));
            }
        }
        progress.Report(100);
        Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
    }
}
