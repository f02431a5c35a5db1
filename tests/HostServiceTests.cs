/*
 * Exercises HostService end to end against the in-process relay from RelayFixture. Each test
 * starts a host in a fresh data folder, connects Viewer sockets that send a join message, and
 * reads the accept, deny, end or other messages that come back. Host-side effects are seen through
 * the per-session events handed out by SessionStarted. Temp.Until polls until asynchronous state
 * such as Active or WatcherCount settles. Every test that starts a host stops it at the end, while
 * the relay itself is shared by the whole class.
 */
using System.Text.Json;
using GallaNex.Core;
using Xunit;

namespace GallaNex.Tests;

public class HostServiceTests(RelayFixture relay) : IClassFixture<RelayFixture>
{
    /// <summary>
    /// Reads a string property of a received message; if the viewer closed before the awaited type
    /// arrived, the message is null and .Value throws, failing the test rather than passing on
    /// null.
    /// </summary>
    private static string Text(JsonElement? m, string name) => Json.Str(m!.Value, name);

    [Fact]
    public void Id_is_made_once_kept_in_the_data_folder_and_shown_grouped()
    {
        // Two separate HostService instances over one folder must agree on Id and Token, which
        // shows the identity is stored there rather than made anew each time.
        var dir = Temp.Dir();
        var first = new HostService(dir).Id;
        var again = new HostService(dir).Id;
        // Nine digits with no leading zero; PrettyId splits them 3-3-3, so 123456789 shows as "123
        // 456 789".
        Assert.Matches("^[1-9][0-9]{8}$", first.Id);
        Assert.Equal(first.Id, again.Id);
        Assert.Equal(first.Token, again.Token);
        Assert.Equal($"{first.Id[..3]} {first.Id[3..6]} {first.Id[6..]}", again.PrettyId);
    }

    [Fact]
    public async Task One_time_password_gives_control_once_and_New_replaces_it()
    {
        var host = Temp.OnlineHost();
        int changes = 0;
        // Only checked to be positive, since how many times Changed fires is not pinned down.
        host.Changed += () => changes++;
        var pw = host.OneTimePassword;

        await using var helper = await Viewer.Join(host.Id.Id, new { t = "join", name = "Ana", pw });
        Assert.Equal(host.Id.FriendlyName, Text(await helper.Next("accept"), "name"));
        // Active is set asynchronously after the viewer already has its accept, so it is polled
        // rather than asserted at once.
        Temp.Until(() => host.Active != null);
        Assert.Equal("Ana", host.Active!.ViewerName);
        Assert.False(host.Active.ViewOnly);
        Assert.True(changes > 0);

        // Reusing the password that just worked is denied, so it is good for a single session.
        await using var again = await Viewer.Join(host.Id.Id, new { t = "join", name = "Eve", pw });
        Assert.Equal("Wrong password.", Text(await again.Next("deny"), "text"));

        // The password has already rotated by itself after the first use; NewPassword rotates it
        // again, and the replaced value is then refused.
        var current = host.OneTimePassword;
        Assert.NotEqual(pw, current);
        host.NewPassword();
        Assert.NotEqual(current, host.OneTimePassword);
        await using var stale = await Viewer.Join(host.Id.Id, new { t = "join", name = "Eve", pw = current });
        Assert.NotNull(await stale.Next("deny"));
        host.Stop();
    }

    [Fact]
    public async Task Ending_a_session_closes_it_on_both_sides_and_a_viewer_leaving_ends_it()
    {
        var host = Temp.OnlineHost();
        var ended = new List<string>();
        // Hooking Ended on each new session collects the end reasons of both sessions below, hence
        // the count of 2.
        host.SessionStarted += s => s.Ended += reason => ended.Add(reason);

        await using (var helper = await Viewer.Join(host.Id.Id, new { t = "join", name = "Ana", pw = host.OneTimePassword }))
        {
            await helper.Next("accept");
            Temp.Until(() => host.Active != null);
            host.EndActive();
            Assert.NotNull(await helper.Next("end"));
            // No message of type "any" is ever sent, so null here means the relay closed the
            // socket after the end message.
            Assert.Null(await helper.Next("any"));
            Assert.Null(host.Active);
        }

        // Disposing this viewer closes its socket from the helper's side; the host must notice,
        // clear Active and raise Ended without EndActive.
        await using (var leaving = await Viewer.Join(host.Id.Id, new { t = "join", name = "Bo", pw = host.OneTimePassword }))
        {
            await leaving.Next("accept");
            Temp.Until(() => host.Active != null);
        }
        Temp.Until(() => host.Active == null);
        Assert.Equal(2, ended.Count);
        host.Stop();
    }

    [Fact]
    public async Task Permanent_password_needs_unattended_premium_and_eight_characters()
    {
        var dir = Temp.Dir();
        var host = Temp.OnlineHost(dir);
        // Unattended access with a valid-length password is set, but no licence exists yet, so the
        // first join is denied.
        host.SaveIdentity(i => { i.Unattended = true; i.PermanentPassword = "longenough"; });
        var join = new { t = "join", name = "Me", pw = "longenough" };

        await using (var free = await Viewer.Join(host.Id.Id, join))
            Assert.NotNull(await free.Next("deny"));

        // Only this test's own code writes a premium licence.
        File.WriteAllText(Path.Combine(dir, "license.json"), """{"Key":"TEST-ONLY","PlanName":"Test"}""");
        // The same join is accepted once the licence file is in the data folder, so the licence is
        // checked at join time.
        await using (var premium = await Viewer.Join(host.Id.Id, join))
            Assert.NotNull(await premium.Next("accept"));

        // With unattended switched off, even a licensed host refuses the permanent password.
        host.SaveIdentity(i => i.Unattended = false);
        await using (var attended = await Viewer.Join(host.Id.Id, join))
            Assert.NotNull(await attended.Next("deny"));

        // Five characters is below the eight-character minimum, so the join is denied despite
        // licence and unattended mode.
        host.SaveIdentity(i => { i.Unattended = true; i.PermanentPassword = "short"; });
        await using (var shortPw = await Viewer.Join(host.Id.Id, new { t = "join", name = "Me", pw = "short" }))
            Assert.NotNull(await shortPw.Next("deny"));
        host.Stop();
    }

    [Fact]
    public async Task A_trusted_helper_comes_back_without_a_password_until_removed()
    {
        var dir = Temp.Dir();
        var host = Temp.OnlineHost(dir);
        (string, string)? asked = null;
        // The handler does what an Allow choice would: stores the helper in the identity and
        // answers trust-ok with the shared secret.
        host.SessionStarted += s => s.TrustRequest += (name, loc) =>
        {
            asked = (name, loc);
            // What TrustPrompt does on Allow.
            host.SaveIdentity(i => i.Trusted.Add(new TrustedHelper { Dev = "dev1", Name = name, Loc = loc, Secret = "s3cret", Added = DateTime.Now }));
            s.SendControl(new { t = "trust-ok", tdev = "dev1", secret = "s3cret", name = host.Id.FriendlyName });
        };

        await using (var helper = await Viewer.Join(host.Id.Id, new { t = "join", name = "Ana", pw = host.OneTimePassword }))
        {
            await helper.Next("accept");
            // The helper's trust request carries name and location, which reach the host through
            // TrustRequest.
            await helper.Send(new { t = "trust", name = "Ana", loc = "Lisbon" });
            Assert.Equal("s3cret", Text(await helper.Next("trust-ok"), "secret"));
        }
        Assert.Equal(("Ana", "Lisbon"), asked);

        // A returning helper sends its device id and secret instead of any password.
        var back = new { t = "join", name = "Ana", tdev = "dev1", secret = "s3cret" };
        await using (var returning = await Viewer.Join(host.Id.Id, back))
            Assert.NotNull(await returning.Next("accept"));
        // Reading the identity back from disk shows the successful trusted join recorded a
        // LastUsed time.
        Assert.True(Identity.LoadOrCreate(dir).Trusted.Single().LastUsed > DateTime.MinValue);

        // `with` copies the anonymous object, changing only the secret, which must be denied.
        await using (var wrongSecret = await Viewer.Join(host.Id.Id, back with { secret = "guess" }))
            Assert.NotNull(await wrongSecret.Next("deny"));

        // Once the entry is removed, the correct secret no longer admits the device.
        host.SaveIdentity(i => i.Trusted.RemoveAll(t => t.Dev == "dev1"));
        await using (var removed = await Viewer.Join(host.Id.Id, back))
            Assert.NotNull(await removed.Next("deny"));
        host.Stop();
    }

    [Fact]
    public async Task Chat_and_call_signalling_pass_both_ways()
    {
        var host = Temp.OnlineHost();
        var chats = new List<string>();
        var calls = new List<string>();
        host.SessionStarted += s => { s.Chat += chats.Add; s.Call += calls.Add; };

        await using var helper = await Viewer.Join(host.Id.Id, new { t = "join", name = "Ana", pw = host.OneTimePassword });
        await helper.Next("accept");
        await helper.Send(new { t = "chat", text = "hello from the helper" });
        await helper.Send(new { t = "call", a = "ring", video = true });
        // Chat was sent before the call on the same socket, so once the call is seen the chat has
        // been handled too.
        Temp.Until(() => calls.Count == 1);
        Assert.Equal(new[] { "hello from the helper" }, chats);
        // Call hands the raw message JSON to the host, so it is parsed here to read the action.
        Assert.Equal("ring", Json.Str(JsonDocument.Parse(calls[0]).RootElement, "a"));

        await host.Active!.SendChat("hi, I see you");
        Assert.Equal("hi, I see you", Text(await helper.Next("chat"), "text"));
        await host.Active.SendCallJson("""{"t":"call","a":"answer"}""");
        Assert.Equal("answer", Text(await helper.Next("call"), "a"));
        host.Stop();
    }

    [Fact]
    public async Task Files_go_both_ways_in_chunks_and_never_overwrite_in_Downloads()
    {
        var host = Temp.OnlineHost();
        var received = new List<string>();
        host.SessionStarted += s => s.FileReceived += received.Add;
        await using var helper = await Viewer.Join(host.Id.Id, new { t = "join", name = "Ana", pw = host.OneTimePassword });
        await helper.Next("accept");

        // A random name keeps this test from clashing with real files in the user's Downloads
        // folder.
        var name = Guid.NewGuid().ToString("N") + ".txt";
        // The same file arrives twice, each as two chunks ending with last=true; the second copy
        // must become "name (1).txt" rather than overwrite the first.
        for (int copy = 0; copy < 2; copy++)
        {
            await helper.Send(new { t = "file", name, data = Convert.ToBase64String("first half, "u8.ToArray()), last = false });
            await helper.Send(new { t = "file", name, data = Convert.ToBase64String("second half"u8.ToArray()), last = true });
        }
        Temp.Until(() => received.Count == 2);
        var downloads = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        Assert.Equal(Path.Combine(downloads, name), received[0]);
        Assert.Equal(Path.Combine(downloads, Path.GetFileNameWithoutExtension(name) + " (1).txt"), received[1]);
        Assert.All(received, p => Assert.Equal("first half, second half", File.ReadAllText(p)));
        // Cleans up the files written into the real Downloads folder.
        received.ForEach(File.Delete);

        var big = Path.Combine(Temp.Dir(), "big.bin");
        // Half a megabyte is large enough that SendFile must split it, which the loop checks by
        // counting chunks.
        var bytes = new byte[500_000];
        Random.Shared.NextBytes(bytes);
        File.WriteAllBytes(big, bytes);
        await host.Active!.SendFile(big);
        var got = new List<byte>();
        JsonElement chunk;
        int chunks = 0;
        // Chunks are appended in arrival order until one is flagged last, then compared byte for
        // byte with the source.
        do
        {
            chunk = (await helper.Next("file"))!.Value;
            Assert.Equal("big.bin", Json.Str(chunk, "name"));
            got.AddRange(Convert.FromBase64String(Json.Str(chunk, "data")));
            chunks++;
        } while (!chunk.GetProperty("last").GetBoolean());
        Assert.True(chunks > 1);
        Assert.Equal(bytes, got.ToArray());
        host.Stop();
    }

    [Fact]
    public async Task Input_is_raised_for_control_but_not_while_paused_or_view_only()
    {
        var host = Temp.OnlineHost();
        var inputs = new List<string>();
        var chats = new List<string>();
        host.SessionStarted += s => { s.Input += m => inputs.Add(Json.Str(m, "k")); s.Chat += chats.Add; };
        await using var helper = await Viewer.Join(host.Id.Id, new { t = "join", name = "Ana", pw = host.OneTimePassword });
        await helper.Next("accept");

        await helper.Send(new { t = "input", k = "move", x = 10, y = 20 });
        Temp.Until(() => inputs.Count == 1);
        // While paused, the host drops input; the chat sent after it acts as a marker, since
        // messages on one socket are handled in order.
        host.Active!.InputPaused = true;
        await helper.Send(new { t = "input", k = "down", x = 10, y = 20, b = 0 });
        await helper.Send(new { t = "chat", text = "marker" });
        Temp.Until(() => chats.Count == 1);
        Assert.Equal(new[] { "move" }, inputs);

        // Sharing issues a watch token; a watcher joins view-only, so its key input must also be
        // dropped.
        host.StartSharing();
        await using var watcher = await Viewer.Join(host.Id.Id, new { t = "join", name = "Bo", watch = host.WatchToken });
        await watcher.Next("accept");
        await watcher.Send(new { t = "input", k = "keydown", vk = 65 });
        await watcher.Send(new { t = "chat", text = "marker" });
        Temp.Until(() => chats.Count == 2);
        Assert.Equal(new[] { "move" }, inputs);
        host.Stop();
    }

    [Fact]
    public async Task Sharing_lets_watchers_in_view_only_until_stopped()
    {
        var host = Temp.OnlineHost();
        // StartSharing returns a viewer link carrying the host id and the watch token.
        var link = host.StartSharing();
        var token = host.WatchToken!;
        Assert.Equal($"https://deskassist.example/app/#id={host.Id.Id}&watch={token}", link);

        await using var watcher = await Viewer.Join(host.Id.Id, new { t = "join", name = "Bo", watch = token });
        await watcher.Next("accept");
        Temp.Until(() => host.WatcherCount == 1);
        // A watcher does not take over the controlling session.
        Assert.Null(host.Active);

        // Stopping sharing ends every watcher and invalidates the token, so a later watch join is
        // denied.
        host.StopSharing();
        Assert.NotNull(await watcher.Next("end"));
        Assert.Equal(0, host.WatcherCount);
        await using var late = await Viewer.Join(host.Id.Id, new { t = "join", name = "Cy", watch = token });
        Assert.NotNull(await late.Next("deny"));
        host.Stop();
    }

    [Fact]
    public async Task Offline_id_is_refused_and_the_host_comes_back_after_a_relay_restart()
    {
        // No host is online under this id, so the relay answers with an ended message carrying a
        // reason text.
        await using (var nobody = await Viewer.Join("100000000", new { t = "join", name = "Ana", pw = "x" }))
            Assert.NotEmpty(Text(await nobody.Next("ended"), "text"));

        var host = Temp.OnlineHost();
        // After the relay restarts on the same address, the host must first go offline and then
        // reconnect by itself.
        await relay.Restart();
        Temp.Until(() => !host.IsOnline);
        Temp.Until(() => host.IsOnline);
        host.Stop();
    }
}
