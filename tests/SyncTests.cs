/*
 * Tests Sync between Stores through a relay on loopback. xunit makes a new instance per test, so
 * each test starts and stops its own relay. Device builds a Store with the sync settings, and Sync
 * queues the Store's changes in Pending. Flush pushes those changes and pulls rows back, returning
 * true only when pulled rows changed the Store.
 */
using StandIns;
using Xunit;

namespace Alletia.Tests;

public class SyncTests : IDisposable
{
    /// <summary>
    /// With a page size of two, three rows take two requests, which the second test reads in one
    /// Flush.
    /// </summary>
    readonly SyncRelay relay = new(page: 2);
    readonly string url;

    public SyncTests() => url = relay.Start();
    public void Dispose() => relay.Stop();

    Store Device(string secret = "geheim", int profile = 0, string? at = null) =>
        new() { SyncUrl = at ?? url, SyncAccount = "acc", SyncSecret = secret, Profile = profile };

    [Fact]
    public async Task TwoDevicesExchangePositionsListsAndFavourites()
    {
        Store a = Device(), b = Device();
        Sync sa = new(a), sb = new(b);
        a.SavePosition("m:7", "m", "7", 2_470_000, 7_157_000);
        a.SetMyList("s:45", true);
        a.SetFav("live:12", true);
        Assert.True(sa.Dirty);
        // The rows it reads back are its own, so nothing changes.
        Assert.False(await sa.Flush());           // its own echo changes nothing
        Assert.False(sa.Dirty);
        Assert.Empty(a.Pending);

        // Three rows on a relay with pages of two: one Flush reads both pages.
        Assert.True(await sb.Flush());
        // Ts is set to 0 on both sides so that only the content is compared.
        Assert.Equal(a.Positions["m:7"] with { Ts = 0 }, b.Positions["m:7"] with { Ts = 0 });
        Assert.Equal(["s:45"], b.MyList);
        Assert.Contains("live:12", b.Favs);
        Assert.False(sb.Dirty);                   // pulled rows are not pushed back

        b.SetFav("live:12", false);
        await sb.Flush();
        Assert.True(await sa.Flush());
        Assert.DoesNotContain("live:12", a.Favs);
    }

    [Fact]
    public async Task TheLaterWriteWinsWhicheverDeviceFlushesFirst()
    {
        Store a = Device(), b = Device();
        Sync sa = new(a), sb = new(b);
        a.SavePosition("m:7", "m", "7", 600_000, 7_200_000);
        // The delay makes b's stamp later than a's.
        await Task.Delay(5);
        b.SavePosition("m:7", "m", "7", 900_000, 7_200_000);
        await sb.Flush();
        // a's pending row is older, so b's value replaces it.
        Assert.True(await sa.Flush());            // a's older row loses, b's comes back
        Assert.False(await sb.Flush());
        Assert.Equal(900_000, a.Resume("m:7"));
        Assert.Equal(900_000, b.Resume("m:7"));
    }

    [Fact]
    public async Task RowsUnderAnotherSecretOrProfileChangeNothing()
    {
        var a = Device();
        var sa = new Sync(a);
        a.SetMyList("m:1", true);
        a.SetFav("m:1", true);
        await sa.Flush();
        // Rows under another secret or profile are not applied, yet SyncSince still moves past
        // them.
        foreach (var other in new[] { Device(secret: "ander"), Device(profile: 1) })
        {
            Assert.False(await new Sync(other).Flush());
            Assert.Empty(other.MyList);
            Assert.Empty(other.Favs);
            Assert.Equal(a.SyncSince, other.SyncSince);   // seen, so not fetched again
        }
    }

    [Fact]
    public async Task OffOrUnreachableKeepsTheQueue()
    {
        // With no account, changes are not queued and Flush reports false.
        var off = new Store { SyncUrl = url };
        var so = new Sync(off);
        off.SetFav("live:1", true);
        Assert.Empty(off.Pending);
        Assert.False(await so.Flush());

        var gone = new SyncRelay();
        // The relay is started and stopped to get an address that no longer answers.
        var down = Device(at: gone.Start());
        gone.Stop();
        var sd = new Sync(down);
        down.SetFav("live:1", true);
        Assert.False(await sd.Flush());
        // The queued row is kept and Dirty stays set, so a later Flush can retry.
        Assert.Single(down.Pending);
        Assert.True(sd.Dirty);
    }
}
