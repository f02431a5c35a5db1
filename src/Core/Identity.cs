/*
 * This PC's identity: the 9-digit ID and token it registers with on the relay, its name, the
 * unattended settings and the trusted helpers. Made once on first start and kept as identity.json
 * in the data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GallaNex.Core;

public class TrustedHelper
{
    public string Dev { get; set; } = "";
    public string Name { get; set; } = "";
    public string Loc { get; set; } = "";
    public string Secret { get; set; } = "";
    public DateTime Added { get; set; }
    public DateTime LastUsed { get; set; }
}

public class Identity
{
    public string Id { get; set; } = "";
    public string Token { get; set; } = "";
    public string FriendlyName { get; set; } = "";
    public bool Unattended { get; set; }
    public string PermanentPassword { get; set; } = "";
    public List<TrustedHelper> Trusted { get; set; } = new();

    /// <summary>The ID grouped in threes, "123 456 789".</summary>
    [JsonIgnore] public string PrettyId => $"{Id[..3]} {Id[3..6]} {Id[6..]}";

    private static string FileIn(string dir) => Path.Combine(dir, "identity.json");

    /// <summary>Reads the saved identity, or makes and saves a new one on first start.</summary>
    public static Identity LoadOrCreate(string dir)
    {
        var file = FileIn(dir);
        if (File.Exists(file)) return JsonSerializer.Deserialize<Identity>(File.ReadAllText(file))!;
        var id = new Identity
        {
            Id = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString(),
            Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(),
            FriendlyName = Environment.MachineName,
        };
        id.Save(dir);
        return id;
    }

    public void Save(string dir)
    {
        Directory.CreateDirectory(dir);
        File.WriteAllText(FileIn(dir), JsonSerializer.Serialize(this));
    }
}
