using System.Text.Json.Nodes;
using StandIns;
using Xunit;

namespace Alletia.Tests;

// The program always talks to the TV on port 8642, so the TV stand-in runs there, once for this class.
public sealed class TvStandIn : IDisposable
{
    /// <summary>
    /// Both addresses go to the relay and come back in the store after Fetch, as the playlist and
    /// sync asserts check.
    /// </summary>
    public const string Provider = "http://provider.test/", SyncUrl = "http://sync.test/";
    /// <summary>
    /// The relay reads its data from the data folder under the test run's base directory.
    /// </summary>
    readonly TvRelay relay = new(Path.Combine(AppContext.BaseDirectory, "data"), Provider, SyncUrl);
    /// <summary>
    /// The relay starts when xunit builds the fixture for the class, and Dispose stops it after the
    /// last test.
    /// </summary>
    public TvStandIn() => relay.Start(8642);
    public void Dispose() => relay.Stop();
}

public class TvLinkTests : IClassFixture<TvStandIn>
{
    const string Host = "127.0.0.1";
    static readonly HttpClient Raw = new();

    // What a person reads off the TV and presses on its remote.
    static async Task<string> Code() => (string)JsonNode.Parse(await Raw.GetStringAsync($"http://{Host}:8642/standin/code"))!["code"]!;
    /// <summary>
    /// The key text picks the action: "" accepts the pairing, "n" refuses it, "pin 1234" sets a
    /// parental PIN and "pin" clears it.
    /// </summary>
    static Task Press(string key) => Raw.PostAsync($"http://{Host}:8642/standin/press", new StringContent(key));

    /// <summary>
    /// Runs the whole handshake: Pair returns the device id, the empty key press accepts on the TV,
    /// and WaitPaired returns "ok". The 10-second token makes a stuck pairing fail instead of
    /// hanging the run.
    /// </summary>
    static async Task<(Store, TvLink)> Paired()
    {
        var store = new Store();
        var link = new TvLink(store);
        var (device, _) = await link.Pair(Host, await Code());
        await Press("");
        using var ct = new CancellationTokenSource(10000);
        Assert.Equal("ok", await link.WaitPaired(Host, device, ct.Token));
        return (store, link);
    }

    [Fact]
    public async Task PairingWaitsForKoppelenOnTheTv()
    {
        var store = new Store();
        var link = new TvLink(store);
        // Typed as a person may: lower case, a dash, spaces.
        var code = await Code();
        var (device, confirm) = await link.Pair(Host, $" {code[..4].ToLowerInvariant()}-{code[4..]} ");
        // Pair also returns a four-digit confirm code for the person to compare with the TV.
        Assert.Matches("^[0-9]{4}$", confirm);
        using var ct = new CancellationTokenSource(10000);
        var wait = link.WaitPaired(Host, device, ct.Token);
        // The 300 ms pause gives WaitPaired time to finish early if it wrongly stopped waiting
        // before the key press.
        await Task.Delay(300);
        Assert.False(wait.IsCompleted);   // not until Koppelen is pressed on the TV
        await Press("");
        Assert.Equal("ok", await wait);
        Assert.Equal(Host, store.Tv);
        Assert.NotEqual("", store.Key);
    }

    [Fact]
    public async Task FetchFillsTheStoreFromTheTv()
    {
        var (store, link) = await Paired();
        // A stamp of long.MaxValue is newer than any stamp the TV can send, so Fetch keeps
        // 1_000_000 for e:5001. History is set the same way.
        store.Positions["e:5001"] = new Position(1_000_000, 2_700_000, long.MaxValue, "s", "201");   // newer here
        store.History["live:1"] = long.MaxValue;
        // The old account, its since-mark and its queued row must all be cleared once Fetch brings
        // a different sync account.
        store.SyncAccount = "vorig"; store.SyncSince = 42; store.Pending["x"] = new PendingRow(1, "oud");
        await link.Fetch();

        var pl = Assert.Single(store.Playlists);
        Assert.True(pl.Xtream);
        Assert.Equal((TvStandIn.Provider, "demo", "demo"), (pl.Url, pl.User, pl.Pass));
        Assert.Equal(2_470_000, store.Resume("m:101"));
        Assert.Equal(1_000_000, store.Resume("e:5001"));   // the newer stamp wins
        Assert.Equal(long.MaxValue, store.History["live:1"]);
        Assert.Equal(["m:101", "s:201"], store.MyList);
        Assert.Contains("vm:10", store.Favs);
        // A new sync account: rows queued under the old one cannot be read any more.
        Assert.Equal((TvStandIn.SyncUrl, "woonkamer", "demo-geheim"), (store.SyncUrl, store.SyncAccount, store.SyncSecret));
        Assert.Equal((0L, 0), (store.SyncSince, store.Pending.Count));
        Assert.Equal(new NamedId("Nederland", "Nederland"), store.TvGroups[0]);
        Assert.Equal(["live:2", "live:1"], store.TvOrders["Nederland"]);
        Assert.Contains("live:3", store.HiddenCh);
        Assert.Equal("NPO 1 HD", store.RenamedCh["live:1"]);
        Assert.Equal("Actie", store.TvVod["m"][0].Name);
        Assert.False(store.ParentalOn);
        Assert.Empty(store.Blocked);   // parental control off: nothing blocked
    }

    [Fact]
    public async Task StopTakesOverWhereTheTvWasAndPlayOnTvHandsBack()
    {
        var (store, link) = await Paired();
        // Film 102, not 101: the TV keeps what it is told for the tests after this one.
        Assert.True(await link.PlayOnTv("m", "102", "", 2_470_000));
        // Stop returns where the TV stopped, which may have moved on by up to 10_000 during
        // playback. The ?? 0 turns a null into a failed range check.
        Assert.InRange(await link.Stop("m:102") ?? 0, 2_470_000, 2_480_000);
        await link.Fetch();
        Assert.InRange(store.Resume("m:102"), 2_470_000, 2_480_000);   // the TV kept where it stopped

        Assert.True(await link.PlayOnTv("s", "201", "5001", 600_000));
        Assert.Null(await link.Stop("m:102"));   // the TV stops, but it played another title
        Assert.Null(await link.Stop(""));        // nothing plays any more
        // Port 1 has nothing listening, and Stop answers null instead of throwing.
        Assert.Null(await new TvLink(new Store { Tv = Host + ":1", Key = "k" }).Stop(""));   // out of reach: no throw
    }

    [Fact]
    public async Task SendPushesOrdersAndNamesToTheTv()
    {
        var (store, link) = await Paired();
        Assert.True(await link.Send("order", new { kind = "tv", names = new[] { "Sport", "Nederland" } }));
        Assert.True(await link.Send("order", new { kind = "tv", group = "Sport", keys = new[] { "live:4", "live:1" } }));
        Assert.True(await link.Send("rename", new { kind = "tv", name = "Sport", to = "Sporten" }));
        Assert.True(await link.Send("rename", new { kind = "ch", name = "live:2", to = "NPO 2 HD" }));
        await link.Fetch();
        Assert.Equal([new NamedId("Sport", "Sporten"), new NamedId("Nederland", "Nederland")], store.TvGroups);
        Assert.Equal(["live:4", "live:1"], store.TvOrders["Sport"]);
        Assert.Equal("NPO 2 HD", store.RenamedCh["live:2"]);

        // Empty lists and names reset, as ResetOrder and PushName send them.
        Assert.True(await link.Send("order", new { kind = "tv", names = Array.Empty<string>() }));
        Assert.True(await link.Send("order", new { kind = "tv", group = "Sport", keys = Array.Empty<string>() }));
        Assert.True(await link.Send("rename", new { kind = "tv", name = "Sport", to = "" }));
        Assert.True(await link.Send("rename", new { kind = "ch", name = "live:2", to = "" }));
        await link.Fetch();
        // After the reset the groups fall back to their default order, and each group's name
        // equals its id again.
        Assert.Equal([new NamedId("Nederland", "Nederland"), new NamedId("Sport", "Sport")], store.TvGroups);
        Assert.False(store.TvOrders.ContainsKey("Sport") || store.RenamedCh.ContainsKey("live:2"));

        // Send has three outcomes: true when the TV takes it, false when the TV refuses it, and
        // null when there is no pairing.
        Assert.False(await link.Send("mark", new { kind = "m", g = "?", keys = new[] { "1" }, on = true }));   // refused
        Assert.Null(await new TvLink(new Store()).Send("order", new { kind = "tv", names = new[] { "Sport" } }));   // not paired
    }

    [Fact]
    public async Task UnpairForgetsTheKeyHereAndOnTheTv()
    {
        var (store, link) = await Paired();
        await link.Fetch();
        var key = store.Key;
        await link.Unpair();
        Assert.Equal(("", "", Host), (store.Key, store.SyncAccount, store.Tv));
        Assert.Single(store.Playlists);   // the playlist stays
        // Putting the old key back shows the TV forgot it too: Fetch gets 401.
        store.Key = key;
        Assert.Equal(401, (await Assert.ThrowsAsync<TvError>(() => link.Fetch())).Status);
    }

    [Fact]
    public async Task WrongCodeOrRefusalIsNoPairing()
    {
        var link = new TvLink(new Store());
        var code = await Code();
        // Moving the first character of the code to the end makes a wrong code, which is refused
        // with 401.
        Assert.Equal(401, (await Assert.ThrowsAsync<TvError>(() => link.Pair(Host, code[1..] + code[0]))).Status);
        var (device, _) = await link.Pair(Host, code);
        await Press("n");
        using var ct = new CancellationTokenSource(10000);
        Assert.Equal("denied", await link.WaitPaired(Host, device, ct.Token));
    }

    [Fact]
    public async Task AParentalPinIsAskedOnceThenItsHashServes()
    {
        var (store, link) = await Paired();
        await Press("pin 1234");
        // The finally clears the PIN, so tests that run later see parental control off.
        try
        {
            // While a PIN is set, a Fetch with no PIN or a wrong PIN fails with 423.
            Assert.Equal(423, (await Assert.ThrowsAsync<TvError>(() => link.Fetch())).Status);
            Assert.Equal(423, (await Assert.ThrowsAsync<TvError>(() => link.Fetch("0000"))).Status);
            await link.Fetch("1234");
            Assert.True(store.ParentalOn);
            Assert.Contains("g:Volwassenen", store.Blocked);
            Assert.Equal("16b9ff914716fa2b0141505d4a655995ecfee2b19183f38800085a14eb55a825", store.PinHash);   // as Allowed() hashes the PIN
            await link.Fetch();   // the background refresh has no PIN: the stored hash serves
        }
        finally { await Press("pin"); }
    }
}
