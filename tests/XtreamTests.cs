using System.Text.Json.Nodes;
using StandIns;
using Xunit;

namespace Alletia.Tests;

// One provider stand-in for the class. Xtream's lists share one disk and memory cache, and the live
// test loads the guide through Epg's one cache file, hence the Epg collection.
public sealed class ProviderFixture : IDisposable
{
    public readonly Provider Server;
    public readonly string Url, User, Pass;
    public ProviderFixture()
    {
        var data = Path.Combine(AppContext.BaseDirectory, "data");
        var json = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "provider.json")))!;
        (User, Pass) = ((string)json["user"]!, (string)json["pass"]!);
        Xtream.ForgetCache();   // no lists left from an earlier run
        Server = new Provider(data);
        Url = Server.Start();
    }
    public void Dispose() => Server.Stop();
}

[Collection("Epg cache")]
public class XtreamTests(ProviderFixture f) : IClassFixture<ProviderFixture>
{
    Xtream X(string? pass = null) => new(new Playlist("Xtream Codes", "xtream", f.Url, f.User, pass ?? f.Pass, ""));

    [Fact]
    public async Task ManualSetupAcceptsGoodCredentialsAndThrowsOnWrongOnes()
    {
        Assert.Equal(["Actie", "Komedie"], (await X().Categories("m")).Select(c => c.Name));
        // The lists of the good password are stored by now; a wrong one must still fail.
        await Assert.ThrowsAnyAsync<Exception>(() => X("fout").Categories("m"));
        await Assert.ThrowsAnyAsync<Exception>(() => new Xtream(new Playlist("x", "xtream", f.Url, "niemand", f.Pass, "")).Channels());
    }

    [Fact]
    public async Task BrowseShowsTheItemsOfTheChosenCategory()
    {
        var x = X();
        var cats = await x.Categories("m");
        // The page lists favourite categories with a heart and looks the id up by the shown name.
        var id = x.IdOf("♥ Actie");
        Assert.Equal("10", id);
        Assert.Equal("", x.IdOf("Bestaat niet"));
        var films = await x.Items("m", id);
        Assert.Equal(["101", "102", "105", "2312659"], films.Select(v => v.Sid));
        // Numbers and strings alike: stream_id 101 (number), rating 7.5 (number), added as text.
        Assert.Equal(new VodItem("m", "101", "De Lange Reis", "http://img.invalid/101.jpg", "7.5", "mkv", 1700000000) { Year = "2019" }, films[0]);
        Assert.Equal([1700000000L, 1710000000, 1730000000, 1740000000], films.Select(v => v.Added));
        // A numeric category_id in the category list still finds its films.
        Assert.Equal(["103", "104"], (await x.Items("m", cats[1].Id)).Select(v => v.Sid));
        var s = await x.Categories("s");
        Assert.Equal("30", x.IdOf("Drama"));
        Assert.Equal(new VodItem("s", "201", "Polderpolitie", "http://img.invalid/201.jpg", "8.1", "", 1720000000) { Year = "2020" },
            Assert.Single(await x.Items("s", s[0].Id)));
    }

    [Fact]
    public async Task DetailOfAFilmAndOfASeries()
    {
        var x = X();
        var film = await x.Info(new VodItem("m", "101", "", "", "", "", 0));
        Assert.Equal(("Twee broers reizen naar het noorden.", "2019", "Avontuur", "Anna de Wit, Joris Bos", "Mila Jansen", "http://img.invalid/101-back.jpg"),
            (film.Plot, film.Year, film.Genre, film.Cast, film.Director, film.Backdrop));
        Assert.Empty(film.Episodes);
        var serie = await x.Info(new VodItem("s", "201", "", "", "", "", 0));
        Assert.Equal(("2020", "Misdaad", "http://img.invalid/201-back.jpg"), (serie.Year, serie.Genre, serie.Backdrop));
        // Seasons in the order the page pages through them, whatever order the server sends.
        Assert.Equal([(1, 1, "5001", 45), (1, 2, "5002", 0), (2, 1, "5003", 47), (2, 2, "5004", 47)],
            serie.Episodes.Select(e => (e.Season, e.Num, e.Id, e.Length)));
        Assert.Equal("http://img.invalid/5001.jpg", serie.Episodes[0].Image);
        Assert.Equal(f.Url + $"series/{f.User}/{f.Pass}/5002.mp4", x.EpisodeUrl(serie.Episodes[1]));
    }

    [Fact]
    public async Task DetailFieldVariantsBecomeEmptyTextNotNull()
    {
        var x = X();
        // description for plot, actors for cast, an empty backdrop list falls back to cover_big.
        var b = await x.Info(new VodItem("m", "102", "", "", "", "", 0));
        Assert.Equal(("Een dorp aan het water houdt een geheim.", "2021", "Sara Vos", "", "http://img.invalid/102-big.jpg"),
            (b.Plot, b.Year, b.Cast, b.Director, b.Backdrop));
        // "info":[] is an empty object, a numeric year is text.
        var c = await x.Info(new VodItem("m", "103", "", "", "", "", 0));
        Assert.Equal(("", "", "", ""), (c.Plot, c.Year, c.Genre, c.Backdrop));
        Assert.Equal("2015", (await x.Info(new VodItem("m", "104", "", "", "", "", 0))).Year);
    }

    [Fact]
    public async Task MyListLooksTitlesUpAndSkipsOtherKeys()
    {
        var x = X();
        Assert.Equal("Lachen met Lotte", (await x.Item("m", "103"))?.Name);
        Assert.Equal("Polderpolitie", (await x.Item("s", "201"))?.Name);
        Assert.Null(await x.Item("l", "ve:1"));   // "live:1" in My list
        Assert.Null(await x.Item("m", "999"));
    }

    [Fact]
    public async Task SearchFindsEveryWordOverTheWholeCatalogue()
    {
        var x = X();
        Assert.Equal(["De Lange Reis", "De Reis Terug"], (await x.Search("reis")).Select(v => v.Name));
        Assert.Equal(["De Reis Terug"], (await x.Search("terug  REIS")).Select(v => v.Name));
        Assert.Equal([("s", "2020")], (await x.Search("polder")).Select(v => (v.Type, v.Year)));
    }

    [Fact]
    public async Task SubtitlesOfAFilmAndAnEpisode()
    {
        var x = X();
        // The relative file resolves against the server; the ftp one is dropped.
        Assert.Equal([("nl", f.Url + "subs/101.nl.srt")], await x.Subtitles("m", "101", ""));
        Assert.Equal([("en", f.Url + "subs/5004.en.srt")], await x.Subtitles("s", "201", "5004"));
        Assert.Empty(await x.Subtitles("s", "201", "5001"));
        Assert.Empty(await x.Subtitles("live", "1", ""));
    }

    [Fact]
    public async Task LiveChannelsGuideAndCatchUp()
    {
        var x = X();
        var chans = await x.Channels();
        Assert.Equal([("1", 1, "npo1.nl", "20", 7), ("2", 2, "npo2.nl", "20", 3), ("3", 3, "rtl4.nl", "20", 0), ("4", 4, "", "21", 0), ("5", 5, "ziggosport4.nl", "21", 3)],
            chans.Select(c => (c.Id, c.Num, c.EpgId, c.Cat, c.ArchiveDays)));
        chans.Clear();   // the caller's list is its own
        Assert.Equal(5, (await x.Channels()).Count);
        Assert.Equal(["Nederland", "Sport"], (await x.LiveCategories()).Select(c => c.Name));

        chans = await x.Channels();
        var epg = new Epg();
        Epg.Forget();
        await epg.Load(x.EpgUrl, chans, chans.Max(c => c.ArchiveDays));
        Assert.NotNull(epg.Now(chans[0]));
        Assert.Empty(epg.For(chans[3]));
        var past = epg.For(chans[0]).First(p => p.Stop < DateTime.Now.AddHours(-2));
        Epg.Forget();

        // Start in the server's time zone (from the login reply), length in whole minutes.
        var start = TimeZoneInfo.ConvertTime(past.Start, TimeZoneInfo.Local, TimeZoneInfo.FindSystemTimeZoneById("Europe/Amsterdam"));
        Assert.Equal(f.Url + $"timeshift/{f.User}/{f.Pass}/{(int)(past.Stop - past.Start).TotalMinutes}/{start:yyyy-MM-dd:HH-mm}/1.ts", x.ArchiveUrl(chans[0], past));
        Assert.Equal(f.Url + $"live/{f.User}/{f.Pass}/4.ts", x.LiveUrl(chans[3]));
        // The provider plays what these addresses ask for.
        using var http = new HttpClient();
        Assert.True((await http.GetAsync(x.ArchiveUrl(chans[0], past))).IsSuccessStatusCode);
        Assert.True((await http.GetAsync(x.LiveUrl(chans[3]))).IsSuccessStatusCode);
    }

    [Fact]
    public async Task FilmUrlsEscapeCredentialsAndDefaultToMp4()
    {
        Assert.Equal("http://h:80/movie/a%20b/p%2Fq/7.mkv",
            new Xtream(new Playlist("x", "xtream", "http://h:80/", "a b", "p/q", "")).FilmUrl(new VodItem("m", "7", "F", "", "", "mkv", 0)));
        var x = X();
        var film = (await x.Items("m", "10"))[2];   // no container_extension: mp4
        Assert.Equal(f.Url + $"movie/{f.User}/{f.Pass}/105.mp4", x.FilmUrl(film));
        using var http = new HttpClient();
        Assert.True((await http.GetAsync(x.FilmUrl(film))).IsSuccessStatusCode);
    }

    [Fact]
    public async Task ListsAreStoredRefreshedWhenOldAndForgotten()
    {
        // A provider of its own, to stop it while the fixture's keeps serving the other tests.
        var own = new Provider(Path.Combine(AppContext.BaseDirectory, "data"));
        Xtream.ForgetCache();
        var x = new Xtream(new Playlist("x", "xtream", own.Start(), f.User, f.Pass, ""));
        Assert.Equal(5, (await x.Channels()).Count);
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALLETIA", "xtream");
        var file = Directory.GetFiles(dir, "live_streams.json", SearchOption.AllDirectories).Single();
        // Older than 6 hours: the stored copy answers at once and a new one is fetched behind it.
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddHours(-7));
        Assert.Equal(5, (await x.Channels()).Count);
        for (var i = 0; i < 50 && File.GetLastWriteTimeUtc(file) < DateTime.UtcNow.AddHours(-1); i++) await Task.Delay(100);
        Assert.True(File.GetLastWriteTimeUtc(file) > DateTime.UtcNow.AddHours(-1), "vernieuwd op de achtergrond");

        // With the server gone the kept lists still answer; after ForgetCache nothing is left.
        own.Stop();
        Assert.Equal(5, (await x.Channels()).Count);
        Xtream.ForgetCache();
        Assert.False(Directory.Exists(dir));
        await Assert.ThrowsAnyAsync<Exception>(() => x.Channels());
    }
}
