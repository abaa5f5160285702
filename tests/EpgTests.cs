/*
 * Tests how Epg loads an XMLTV guide over HTTP, plain or gzipped, and how it reuses its cache
 * file. It also tests searching across channels, the Clean pass over overlapping programmes and
 * the parsing of guide timestamps. Xmltv builds a guide from tuples, and Served hosts it for a
 * single request before calling Load. Served calls Epg.Forget first so that the load really
 * fetches from the server. The cache file is shared, so the class runs in the "Epg cache"
 * collection, which xunit never runs alongside other members of that collection.
 */
using System.IO.Compression;
using System.Net;
using System.Text;
using Xunit;

namespace Alletia.Tests;

// Epg keeps one cache file per user: tests that load a guide share this collection.
[Collection("Epg cache")]
public class EpgTests
{
    /// <summary>
    /// This writes a local time as an XMLTV stamp at a fixed +0200, so a parser has to apply the
    /// offset to land back on the same instant. For example, local 14:00 in UTC+1 is written as
    /// 15:00 +0200.
    /// </summary>
    static string T(DateTime local) =>
        new DateTimeOffset(local).ToOffset(TimeSpan.FromHours(2)).ToString("yyyyMMddHHmmss") + " +0200";

    /// <summary>
    /// Each programme has an nl title and a second "x" title, and the tests expect the nl one. The
    /// description is always "over " followed by the title.
    /// </summary>
    static byte[] Xmltv(params (string ch, DateTime start, DateTime stop, string title)[] ps) => Encoding.UTF8.GetBytes(
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?><!DOCTYPE tv SYSTEM \"xmltv.dtd\"><tv><channel id=\"een.nl\"><display-name>Een</display-name></channel>"
        + string.Concat(ps.Select(p => $"<programme start=\"{T(p.start)}\" stop=\"{T(p.stop)}\" channel=\"{p.ch}\"><title lang=\"nl\">{p.title}</title><title lang=\"en\">x</title><desc>over {p.title}</desc></programme>"))
        + "</tv>");

    // Serves body once over HTTP, loads it into a fresh Epg, and returns it with the (now closed) address.
    static async Task<(Epg, string)> Served(byte[] body, Channel[] chans, int days)
    {
        var l = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}/";
        l.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add(url);
        http.Start();
        _ = Task.Run(async () =>
        {
            var ctx = await http.GetContextAsync();
            await ctx.Response.OutputStream.WriteAsync(body);
            ctx.Response.Close();
        });
        Epg.Forget();
        var epg = new Epg();
        await epg.Load(url + "xmltv.php?username=u&password=p", chans, days);
        return (epg, url);
    }

    [Fact]
    public async Task LoadsAGuideServedPlainOrGzipped()
    {
        var now = DateTime.Now;
        // With 0 days, the programmes 5 days back and 3 days ahead are dropped, and the ander.nl
        // programme belongs to no requested channel.
        var xml = Xmltv(("een.nl", now.AddMinutes(-30), now.AddMinutes(30), "Journaal"),
            ("een.nl", now.AddMinutes(30), now.AddMinutes(90), "Weer"),
            ("een.nl", now.AddDays(-5), now.AddDays(-5).AddHours(1), "Te oud"),
            ("een.nl", now.AddDays(3), now.AddDays(3).AddHours(1), "Te ver"),
            ("ander.nl", now.AddMinutes(-30), now.AddMinutes(30), "Niet gevraagd"));
        var gz = new MemoryStream();
        using (var z = new GZipStream(gz, CompressionLevel.Fastest, true)) z.Write(xml);
        var een = new Channel("1", 1, "Een", "", "een.nl", "c", 0);
        // The same checks run on the raw body and on the gzipped body, so Load has to handle both.
        foreach (var body in new[] { xml, gz.ToArray() })
        {
            var (epg, url) = await Served(body, [een], 0);
            Assert.True(epg.Ready);
            Assert.Equal(["Journaal", "Weer"], epg.For(een).Select(p => p.Title));
            Assert.Equal("over Journaal", epg.Now(een)?.Desc);
            // The record copy differs only in EpgId, and no programmes were loaded for that id.
            Assert.Empty(epg.For(een with { EpgId = "ander.nl" }));
            // A fresh cache is read again without asking the (closed) server.
            var again = new Epg();
            await again.Load(url, [een], 0);
            Assert.Equal("Journaal", again.Now(een)?.Title);
        }
    }

    [Fact]
    public async Task SearchFindsUpcomingAndArchivedWithinTheChannelsDays()
    {
        var now = DateTime.Now;
        // Channel a has 0 archive days, so its programme 30 h ago is left out. Channel b has 2
        // days, so its programme 30 h ago is kept and the one 60 h ago is not. b2 shares b's guide
        // id but adds no hit of its own.
        var xml = Xmltv(("a", now.AddHours(-30), now.AddHours(-29), "Laat Nieuws"),
            ("a", now.AddHours(2), now.AddHours(3), "Laat Nieuws"),
            ("b", now.AddHours(-30), now.AddHours(-29), "Laat Nieuws"),
            ("b", now.AddHours(-60), now.AddHours(-59), "Laat Nieuws"),   // older than b's 2 archive days
            ("b", now.AddHours(5), now.AddHours(6), "Sport"));
        Channel a = new("1", 1, "A", "", "a", "c", 0), b = new("2", 2, "B", "", "b", "c", 2), b2 = b with { Id = "3" };
        var (epg, _) = await Served(xml, [a, b, b2], 3);
        var hits = epg.Search("nieuws laat", [a, b, b2]);
        // The words match in any order, and the expected list puts a's hit 2 h ahead before b's
        // hit 30 h back.
        Assert.Equal([(a.Id, 2.0), (b.Id, -30.0)], hits.Select(h => (h.Ch.Id, Math.Round((h.P.Start - now).TotalHours))));
        Assert.Equal("Sport", Assert.Single(epg.Search("SPORT", [a, b, b2])).P.Title);
        // max caps how many hits come back.
        Assert.Single(epg.Search("nieuws", [a, b, b2], max: 1));
    }

    [Fact]
    public void CleanDropsRepeatsAndBigOverlapsAndCutsSmallOnes()
    {
        var d = DateTime.Today;
        Prog P(int from, int to, string t) => new(d.AddMinutes(from), d.AddMinutes(to), t, "");
        // The input is unsorted. In the expected result, Nieuws is cut to 650 where Film starts,
        // and " film " counts as a repeat of Film despite its spaces and case. Film is cut to 680
        // where Docu starts. Leeg has no length, and Kort and Kort2 lie largely or wholly under
        // Docu and Lang, so none of the three remain.
        var clean = Epg.Clean([
            P(750, 770, "Kort2"), P(750, 750, "Leeg"), P(750, 800, "Lang"), P(735, 765, "Kort"),
            P(680, 750, "Docu"), P(660, 700, " film "), P(650, 690, "Film"), P(600, 660, "Nieuws")]);
        Assert.Equal(["Nieuws 600-650", "Film 650-680", "Docu 680-750", "Lang 750-800"],
            clean.Select(p => $"{p.Title} {(p.Start - d).TotalMinutes}-{(p.Stop - d).TotalMinutes}"));
    }

    [Fact]
    public void TimeAppliesTheOffset()
    {
        static DateTime Utc(int h, int m) => new DateTimeOffset(2026, 11, 15, h, m, 0, TimeSpan.Zero).LocalDateTime;
        // 14:00 at +0200 is 12:00 UTC and at -0130 is 15:30 UTC. A stamp without an offset is read
        // as UTC, and a stamp that is too short, or null, gives MinValue.
        Assert.Equal(Utc(12, 0), Epg.Time("20261115140000 +0200"));
        Assert.Equal(Utc(15, 30), Epg.Time("20261115140000 -0130"));
        Assert.Equal(Utc(14, 0), Epg.Time("20261115140000"));
        Assert.Equal(DateTime.MinValue, Epg.Time("2026111514"));
        Assert.Equal(DateTime.MinValue, Epg.Time(null));
    }
}
