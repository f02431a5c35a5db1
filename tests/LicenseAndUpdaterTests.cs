/*
 * Checks licence activation and the update check against the relay from RelayFixture, whose
 * address reaches the code through the GALLANEX_SERVER environment variable.
 */
using GallaNex.Core;
using Xunit;

namespace GallaNex.Tests;

public class LicenseAndUpdaterTests(RelayFixture relay) : IClassFixture<RelayFixture>
{
    [Fact]
    public async Task The_licence_server_refuses_and_nothing_is_stored()
    {
        var dir = Temp.Dir();
        // A key the server refuses yields no licence, a message and false, and leaves no licence
        // file behind.
        var (lic, msg, ok) = await License.Activate("ELLENIA-AAAA-BBBB-CCCC-DDDD", dir);
        Assert.False(ok);
        Assert.Null(lic);
        Assert.NotEmpty(msg);
        Assert.Null(License.Load(dir));
        Assert.False(License.IsPremium(License.Load(dir)));
    }

    [Fact]
    public async Task An_unreachable_licence_server_gives_a_message()
    {
        // Nothing listens on loopback port 9, so activation fails with a reach error; finally
        // restores the relay address for later tests.
        Environment.SetEnvironmentVariable("GALLANEX_SERVER", "http://127.0.0.1:9");
        try
        {
            var (lic, msg, ok) = await License.Activate("ELLENIA-AAAA-BBBB-CCCC-DDDD", Temp.Dir());
            Assert.False(ok);
            Assert.Null(lic);
            Assert.Contains("Could not reach", msg);
        }
        finally { Environment.SetEnvironmentVariable("GALLANEX_SERVER", relay.Url); }
    }

    [Fact]
    public async Task Only_a_newer_version_is_offered()
    {
        var json = Path.Combine(relay.Updates, "update.json");
        // update.json in the relay's Updates folder drives Check; a relative url is resolved
        // against the relay address.
        File.WriteAllText(json, """{"version":"99.1","notes":"Faster screen.","url":"GallaNex-99.1.exe"}""");
        var info = await Updater.Check();
        Assert.Equal("99.1", info!.Version);
        Assert.Equal("Faster screen.", info.Notes);
        Assert.Equal(relay.Url + "/GallaNex-99.1.exe", info.Url);

        // An update with the running assembly's own version, or an older one, must not be offered.
        var mine = typeof(Updater).Assembly.GetName().Version!;
        File.WriteAllText(json, $$"""{"version":"{{mine}}","url":"same.exe"}""");
        Assert.Null(await Updater.Check());
        File.WriteAllText(json, """{"version":"0.9","url":"old.exe"}""");
        Assert.Null(await Updater.Check());
    }

    [Fact]
    public async Task A_failed_download_throws()
    {
        var info = new UpdateInfo { Version = "99.1", Url = relay.Url + "/missing.exe" };
        // Downloading a file the relay does not have must raise HttpRequestException.
        await Assert.ThrowsAsync<HttpRequestException>(() => Updater.DownloadAndRun(info, new Progress<int>()));
    }
}
