/*
 * The Premium licence: license.json in the data folder, written only after the licence server
 * accepts a key. No licence file means the free plan.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace GallaNex.Core;

public sealed class License
{
    public string Key { get; set; } = "";
    public string PlanName { get; set; } = "";

    private static string FileIn(string? dir) => Path.Combine(dir ?? AppPaths.DataDir, "license.json");

    /// <summary>The saved licence, or null when there is none.</summary>
    public static License? Load(string? dir = null)
    {
        var file = FileIn(dir);
        return File.Exists(file) ? JsonSerializer.Deserialize<License>(File.ReadAllText(file)) : null;
    }

    public static bool IsPremium(License? lic) => lic != null && lic.Key.Length > 0;
    public static bool IsPremium() => IsPremium(Load());

    public static void Remove() => File.Delete(FileIn(null));

    /// <summary>Asks the licence server to accept the key; saves the licence only when it does.</summary>
    public static async Task<(License?, string, bool)> Activate(string key, string? dir = null)
    {
        key = key.Trim();
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            using var resp = await http.PostAsJsonAsync(HostService.Server + "/license/activate", new { key });
            var body = await resp.Content.ReadFromJsonAsync<JsonElement>();
            var msg = Json.Str(body, "msg");
            if (!resp.IsSuccessStatusCode || !body.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
                return (null, msg.Length > 0 ? msg : "This key was not accepted.", false);
            var lic = new License { Key = key, PlanName = Json.Str(body, "plan") };
            Directory.CreateDirectory(Path.GetDirectoryName(FileIn(dir))!);
            File.WriteAllText(FileIn(dir), JsonSerializer.Serialize(lic));
            return (lic, msg.Length > 0 ? msg : "Premium is active on this PC.", true);
        }
        catch (Exception ex)
        {
            return (null, "Could not reach the licence server. Check the connection and try again.\n\n" + ex.Message, false);
        }
    }
}
