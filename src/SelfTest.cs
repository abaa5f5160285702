namespace Alletia;

/// <summary>
/// De rekenkundige kant van Windows en tv, zonder toestel:
/// <c>ALLETIA --selftest</c>.
/// Uitkomst 0 alles klopt, anders 1.
/// </summary>
internal static class SelfTest
{
    /// <summary>
    /// Runs every offline check in order and keeps going after a failure, so one run lists all
    /// failing checks instead of stopping at the first.
    /// </summary>
    public static int Run()
    {
        // Counts failed checks; the exit code is derived from this alone, so a check that throws
        // aborts the run instead of counting.
        var bad = 0;
        void Check(bool ok, string what)
        {
            if (!ok) { bad++; Console.WriteLine("FOUT  " + what); }
        }

        // Guide times are built from today's local midnight so the overlap test does not depend on
        // the clock time of the run.
        var today = DateTime.Today;

        // De gids herhaalt programma's: de schoonmaker haalt
        // herhalingen en overlappingen weg.
        var dirty = new[] {
            new Prog(today.AddHours(14).AddMinutes(55), today.AddHours(15).AddMinutes(52), "The Mentalist", ""),
            new Prog(today.AddHours(15), today.AddHours(15).AddMinutes(52), "The Mentalist", ""),
            new Prog(today.AddHours(13), today.AddHours(15), "Telvero", ""),
            new Prog(today.AddHours(15).AddMinutes(50), today.AddHours(16).AddMinutes(40), "Next", ""),
        }.ToList();
        // Of four entries with a repeat and overlaps, three must remain, ordered so each programme
        // stops no later than the next one starts.
        var clean = Epg.Clean(dirty);
        Check(clean.Count == 3 && clean[1].Title == "The Mentalist"
            && clean.Zip(clean.Skip(1)).All(x => x.First.Stop <= x.Second.Start),
            "EPG zonder dubbele en overlappende programma's");

        // Eigen volgorde: herordenen en verplaatsen.
        var all = new[] { "a", "b", "c", "d" }.ToList();
        var key = (string x) => x;
        // Keys in the saved order come first in that order, unknown keys such as "zz" are ignored,
        // and the rest keep their original order: a,b,c,d with c,a gives c,a,b,d.
        var her = MainWindow.Ordered(all, key, ["c", "a", "zz"]);
        // Moving index 3 to 0 in c,a,b,d brings d to the front: d,c,a,b.
        Check(string.Concat(her) == "cabd"
            && string.Concat(MainWindow.Move(her, 3, 0, key)) == "dcab",
            "Eigen volgorde van mappen en zenders");

        // Meerdere mappen of zenders samen verplaatsen.
        Check(string.Concat(MainWindow.MoveMany(
                ["a", "b", "c", "d", "e", "f"], [1, 3], 5, key)) == "acefbd"
            && string.Concat(MainWindow.MoveMany(
                ["a", "b", "c", "d", "e", "f"], [3, 4], 0, key)) == "deabcf",
            "Meerdere mappen of zenders samen verplaatsen");

        // Landlabels zoals de tv ze op kanalen toont.
        Check(Icons.Label("|NL| NPO 1") == ("NL", "NPO 1")
            && Icons.Label("┃NL┃ RTL 4") == ("NL", "RTL 4")
            && Icons.Label("| MULTI | Dune") == ("MULTI", "Dune")
            && Icons.Label("NL: Flikken") == ("NL", "Flikken")
            && Icons.Label("CSI: Miami") == ("", "CSI: Miami")
            && Icons.Label("[EN] X") is ("EN", "X"),
            "Landlabels zoals op de tv");

        // Casten: de ondertitel wordt echte WebVTT.
        Check(Cast.Vtt("\uFEFF1\r\n00:00:01,500 --> 00:00:02,000\r\nHoi\r\n")
            == "WEBVTT\n\n1\n00:00:01.500 --> 00:00:02.000\nHoi\n",
            "Ondertitel naar WebVTT voor casten");

        // Hervatten: binnen de eerste of laatste minuut begint het gewoon.
        var s = new Store();
        // Positions are in milliseconds: 10 s into a two-hour film (7,200,000 ms) falls inside the
        // first 30 s, so there is nothing to resume.
        s.SavePosition("m:1", "m", "1", 10000, 7200000);
        Check(s.Resume("m:1") == 0, "binnen 30 s van het begin: niets te hervatten");
        // 7,170,000 ms is 30 s before the end of 7,200,000, inside the last minute, so resuming
        // again yields 0.
        s.SavePosition("m:1", "m", "1", 7170000, 7200000);
        Check(s.Resume("m:1") == 0, "binnen 60 s van het eind: niets te hervatten");
        // 2,470,000 ms is 41 min 10 s, well away from both ends, so it is returned unchanged.
        s.SavePosition("m:1", "m", "1", 2470000, 7200000);
        Check(s.Resume("m:1") == 2470000, "hervatten op 41:10");

        // Posities van de tv: de nieuwste wint.
        s.Merge([
            ("m:1", new Position(Pos: 100000, Dur: 7200000, Ts: 1, Type: "m", Sid: "1")),
            ("e:9", new Position(Pos: 50000, Dur: 0, Ts: 5, Type: "s", Sid: "3")),
        ]);
        // This TV position has Ts 1, older than the local save, so the local 41:10 must
        // survive the merge.
        Check(s.Resume("m:1") == 2470000, "een oudere tv-positie overschrijft niet");
        Check(s.Resume("e:9") == 50000, "een nieuwe tv-positie komt erbij");
        // Ts set to long.MaxValue guarantees this entry is newer than any local timestamp, so
        // it has to win.
        s.Merge([("m:1", new Position(Pos: 60000, Dur: 7200000, Ts: long.MaxValue, Type: "m", Sid: "1"))]);
        Check(s.Resume("m:1") == 60000, "een nieuwere tv-positie wint");

        // Opslaan en terug laden, zonder het wachtwoord leesbaar.
        var path = Path.Combine(Path.GetTempPath(), "alletia-selftest.dat");
        // The password contains "geheim" so the file check below can look for that plain word on
        // disk.
        s.Playlists.Add(new Playlist("x", "xtream", "http://h:80", "u", "geheim wachtwoord", ""));
        s.Save(path);
        Check(!File.ReadAllText(path).Contains("geheim"),
            "het wachtwoord staat versleuteld op schijf");
        var r = Store.Load(path);
        Check(r.Playlists.Single().Pass == "geheim wachtwoord"
            && r.Resume("e:9") == 50000, "opslaan en laden geven hetzelfde terug");
        // The temporary file is removed only when no check above throws; an exception leaves it in
        // the temp folder.
        File.Delete(path);

        // Een code schoonmaken zoals op de tv.
        Check(TvLink.CleanCode(" cp48 wunk ") == "CP48WUNK", "code met spaties en kleine letters");

        // Xtream-verzoekjes met bijzondere tekens.
        var x = new Xtream(new Playlist("x", "xtream", "http://h:80/", "a b", "p/q", ""));
        // User "a b" and password "p/q" must be escaped per path segment, otherwise the slash
        // would add an extra path level.
        Check(x.FilmUrl(new VodItem("m", "7", "F", "", "", "mkv", 0))
            == "http://h:80/movie/a%20b/p%2Fq/7.mkv", "film-URL met bijzondere tekens");

        // De kleurlijsten kloppen met de tv.
        Check(Theme.Backgrounds.Length == 18 && Theme.Accents.Length == 16
            && Theme.Selections.Length == 17, "kleurlijsten zoals op de tv");
        // Index 5 of the backgrounds is expected to be the blue tinted background with first
        // colour 122331.
        Check(Theme.Backgrounds[5].Cols[0] == "122331", "getinte achtergrond zoals palette.py (Blauw)");

        // Een gids-tijd met tijdzone ernaast.
        Check(Epg.Time("20261115140000 +0100") == new DateTimeOffset(2026, 11, 15, 13, 0, 0, TimeSpan.Zero).LocalDateTime,
            "EPG-tijd met tijdzone");

        // Exit code 0 only when no check failed, so scripts can test the result.
        Console.WriteLine(bad == 0 ? "selftest OK" : $"selftest: {bad} fout(en)");
        return bad == 0 ? 0 : 1;
    }

    /// <summary>
    /// Connect en Xtream tegen het echte netwerk, zonder scherm:
    /// <c>ALLETIA --endtoend</c>, met een code eerst koppelen.
    /// Uitkomst 0 als de film afspeelt, anders 1.
    /// </summary>
    public static int EndToEnd(string code, string filmSid = "2312659")
    {
        var store = Store.Load();
        var link = new TvLink(store);

        // Task results are read with .Result, so this test blocks on each network step in
        // sequence.
        var tv = TvLink.Find().Result;
        Console.WriteLine("tv gevonden: " + (tv ?? "nee"));
        // Pairing only happens when a code is given and a TV was found; otherwise the stored link
        // is used as is.
        if (code != "" && tv != null)
        {
            var (deviceId, pairCode) = link.Pair(tv, code).Result;
            Console.WriteLine("bevestig op de tv, code " + pairCode);
            // The user gets 120 seconds to confirm on the TV before the wait is cancelled.
            using var timeout = new CancellationTokenSource(120000);
            var wait = link.WaitPaired(tv, deviceId, timeout.Token).Result;
            Console.WriteLine("koppelen: " + wait);
            // Any answer other than "ok" ends the test with exit code 1.
            if (wait != "ok") return 1;
        }

        link.Fetch().Wait();
        // Saves what was fetched, so later tests can load the playlists without pairing again.
        store.Save();
        Console.WriteLine($"afspeellijsten {store.Playlists.Count} (xtream {store.Playlists.Count(p => p.Xtream)}), " +
            $"posities {store.Positions.Count}, mijn lijst {store.MyList.Count}");

        // Throws when no Xtream playlist is present; the later steps need one.
        var x = new Xtream(store.Playlists.First(p => p.Xtream));
        var cats = x.Categories("m").Result;
        // Uses the first category only; an empty category list makes the indexing throw.
        Console.WriteLine($"filmcategorieën {cats.Count}, '{cats[0].Name}': {x.Items("m", cats[0].Id).Result.Count} titels");

        var series = x.Categories("s").Result;
        var item = x.Items("s", series[0].Id).Result[0];
        var info = x.Info(item).Result;
        Console.WriteLine($"serie '{item.Name}': {info.Episodes.Count} afleveringen, {info.Episodes.Select(e => e.Season).Distinct().Count()} seizoenen");

        // Jaar en genre van een film.
        var film = new VodItem("m", filmSid, "", "", "", "mkv", 0);
        Console.WriteLine($"film: {x.Info(film).Result.Year}, {x.Info(film).Result.Genre}");

        // Stops playback of this film on the TV first; the reported value is the position where
        // the TV stopped, if any.
        var stopped = link.Stop("m:" + filmSid).Result;
        Console.WriteLine("tv gestopt" + (stopped is { } at ? $" op {at} ms" : ""));

        // En dat ook echt afspeelt, zonder beeld.
        using var mpv = new Mpv(IntPtr.Zero);
        mpv.Set("mute", "yes");
        bool? loaded = null;
        mpv.Loaded += ok => loaded = ok;
        mpv.Command("loadfile", x.FilmUrl(film));
        // Fixed 10 second wait for loading before the properties are read; a slower stream can
        // fail the check.
        System.Threading.Thread.Sleep(10000);
        var codec = mpv.Get("video-codec");
        var audio = mpv.Get("audio-codec-name");
        var fmt = mpv.Get("audio-params/format");
        var pos = mpv.Get("time-pos");
        // Playback counts only when loading succeeded and video codec, audio codec and audio
        // format are all non-empty.
        var played = loaded == true && codec != "" && audio != "" && fmt != "";
        Console.WriteLine($"{(played ? "OK  " : "FOUT")} afspelen: geladen={loaded} video={codec} audio={audio} ({fmt}) positie={pos}");
        return played ? 0 : 1;
    }

    /// <summary>
    /// De echte speler een film laten afspelen in het venster en na tien
    /// seconden uitlezen. Uitkomst 0 als de speeltijd bij 1:0 staat,
    /// anders 1.
    /// </summary>
    public static int PlayerTest(System.Windows.Application app, string sid = "2312659")
    {
        var store = Store.Load();
        var link = new TvLink(store);
        var x = new Xtream(store.Playlists.First(p => p.Xtream));
        link.Stop("m:" + sid).Wait();
        // Uses the key "m:test" so the test position does not overwrite the film's real position;
        // it is removed afterwards.
        var w = new PlayerWindow(new PlayItem("Speler-test", x.FilmUrl(new VodItem("m", sid, "", "", "", "mkv", 0)),
            "m:test", "m", sid, "", 60000), store, link);
        var result = "";
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            result = w.Probe();
            w.Close();
        };
        // The timer starts only once the window is loaded, so the ten seconds count from when the
        // window appears.
        w.Loaded += (_, _) => timer.Start();
        // Blocks until the window is closed by the timer tick.
        app.Run(w);
        store.Positions.Remove("m:test");
        store.Save();
        Console.WriteLine(result);
        // A playing time starting with "1:0" means the player resumed near the 60,000 ms start
        // plus about ten seconds.
        return result.Contains("tijd 1:0") ? 0 : 1;
    }

    /// <summary>
    /// De kant met de tv, zonder scherm: <c>ALLETIA --synctest</c>.
    /// Uitkomst 0 alles klopt, anders 1.
    /// </summary>
    public static int SyncTest(string sid = "2312659")
    {
        var store = Store.Load();
        var link = new TvLink(store);
        var sync = new Sync(store);

        // Gegevens en sleutels van de tv ophalen.
        link.Fetch().Wait();
        // The fetch may bring a new sync secret: the keys are made again from it.
        sync.Keys();
        store.Save();
        Console.WriteLine($"sync {(sync.On ? "aan" : "uit")} via {store.SyncUrl}, profiel {store.Profile}");
        // Without sync turned on, the remaining checks cannot work, so the test fails at once.
        if (!sync.On) return 1;

        // Even wachten, dan ophalen wat de tv heeft.
        Thread.Sleep(6000);
        sync.Flush().Wait();
        Console.WriteLine($"van de tv: {store.Positions.Count} posities, mijn lijst {store.MyList.Count}, " +
            $"favorieten {store.Favs.Count}, geschiedenis {store.History.Count}");
        // Records whether the TV delivered no positions; the final result requires at least one.
        var first = store.Positions.Count == 0;

        // Een stop op de pc komt op de tv.
        store.SavePosition("m:" + sid, "m", sid, 2470000, 7157000);
        sync.Flush().Wait();
        // Polls the TV for up to 80 seconds, every two seconds, until it reports 41:10.
        var second = Poll(() => TvPosition(store, "m:" + sid) == 2470000, 80);
        Console.WriteLine((second ? "OK  " : "FOUT") + " pc -> tv: positie 41:10 staat op de tv");

        // En een wijziging op de tv komt op de pc.
        var mark = "m:" + sid;
        var had = store.MyList.Contains(mark);
        // Toggles the film on the TV's My list, whatever its current state, so the test works both
        // ways.
        Mark(store, sid, !had);
        var third = Poll(() => { sync.Flush().Wait(); return store.MyList.Contains(mark) == !had; }, 30);
        Console.WriteLine((third ? "OK  " : "FOUT") + " tv -> pc: Mijn lijst op de tv " + (had ? "verwijderd" : "toegevoegd") + ", de pc volgt");

        // Terugzetten, zodat de opdracht nogmaals werkt.
        Mark(store, sid, had);
        Poll(() => { sync.Flush().Wait(); return store.MyList.Contains(mark) == had; }, 30);
        return !first && second && third ? 0 : 1;
    }

    private static bool Poll(Func<bool> done, int seconds)
    {
        // Checks first, then sleeps two seconds, until the time is up; with zero seconds the
        // condition is never tried.
        for (var end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(2000))
            if (done()) return true;
        return false;
    }

    private static readonly HttpClient Raw = new();

    private static System.Text.Json.Nodes.JsonNode TvApi(Store s, HttpMethod m, string path, string body = null)
    {
        // Calls the relay on the TV directly on port 8642, authenticated with the stored key.
        var relay = "http://" + s.Tv + ":8642/api/" + path;
        var msg = new HttpRequestMessage(m, relay);
        msg.Headers.Add("X-ALLETIA-Key", s.Key);
        if (body != null) msg.Content = new StringContent(body, System.Text.Encoding.UTF8, "application/json");
        return System.Text.Json.Nodes.JsonNode.Parse(Raw.Send(msg).Content.ReadAsStringAsync().Result);
    }

    private static long TvPosition(Store s, string key)
    {
        var data = TvApi(s, HttpMethod.Get, "desktop");
        var hit = data["positions"].AsArray().FirstOrDefault(p => p["key"].GetValue<string>() == key);
        // Returns -1 when the key is absent, which never equals a real position check.
        return hit?["pos"]?.GetValue<long>() ?? -1;
    }

    private static void Mark(Store s, string sid, bool on) =>
        TvApi(s, HttpMethod.Post, "mark", $"{{\"kind\":\"m\",\"g\":\"x\",\"keys\":[\"{sid}\"],\"on\":{(on ? "true" : "false")}}}");

    /// <summary>
    /// Live-tv, gids en terugkijken tegen het netwerk, zonder scherm:
    /// <c>ALLETIA --livetest</c>. De afspeelstap verschijnt als regel.
    /// </summary>
    public static int LiveTest()
    {
        var store = Store.Load();
        var link = new TvLink(store);
        var x = new Xtream(store.Playlists.First(p => p.Xtream));

        var sw = System.Diagnostics.Stopwatch.StartNew();
        var channels = x.Channels().Result;
        Console.WriteLine($"zenders {channels.Count} ({sw.Elapsed.TotalSeconds:0.0} s), met terugkijken {channels.Count(c => c.ArchiveDays > 0)}");

        sw.Restart();
        var epg = new Epg();
        // Loads the guide as far back as the longest catch-up window among all channels.
        epg.Load(x.EpgUrl, channels, channels.Max(c => c.ArchiveDays)).Wait();
        Console.WriteLine($"gids geladen in {sw.Elapsed.TotalSeconds:0.0} s, {channels.Count(c => epg.For(c).Count > 0)} zenders met programma's");

        var sport = channels.FirstOrDefault(c => c.Name.Contains("ZIGGO SPORT 4", StringComparison.OrdinalIgnoreCase));
        Console.WriteLine("ZIGGO SPORT 4: " + (sport != null ? $"terugkijken {sport.ArchiveDays} dagen, nu: {epg.Now(sport)?.Title}" : "niet gevonden"));

        var yesterday = DateTime.Now.Date.AddDays(-1).AddHours(20);
        // The named channel is tried first, then all channels, for a programme airing yesterday at
        // 20:00 with catch-up.
        var aired = new[] { sport }.Concat(channels)
            .Where(c => c != null && c.ArchiveDays > 0)
            .Select(c => (c, prog: epg.For(c).FirstOrDefault(p => p.Start <= yesterday && p.Stop > yesterday)))
            .FirstOrDefault(x => x.prog != null);

        // An empty key stops whatever the TV is playing, so it does not compete with these
        // streams.
        link.Stop("").Wait();

        var fails = 0;
        if (sport != null) fails += Play("live " + sport.Name, x.LiveUrl(sport));
        if (aired.prog != null) fails += Play($"terugkijken {aired.c.Name}: {aired.prog.Title} ({aired.prog.Start:ddd HH:mm})", x.ArchiveUrl(aired.c, aired.prog));
        else { Console.WriteLine("FOUT geen programma van gisteren met terugkijken gevonden"); fails++; }
        // Returns the number of failed plays, so 0 means both live and catch-up played.
        return fails;
    }

    private static int Play(string what, string url)
    {
        using var mpv = new Mpv(IntPtr.Zero);
        mpv.Set("mute", "yes");
        bool? loaded = null;
        mpv.Loaded += ok => loaded = ok;
        mpv.Command("loadfile", url);
        System.Threading.Thread.Sleep(8000);
        var codec = mpv.Get("video-codec");
        var audio = mpv.Get("audio-codec-name");
        var fmt = mpv.Get("audio-params/format");
        var pos = mpv.Get("time-pos");
        var ok = loaded == true && codec != "" && audio != "" && fmt != "";
        // Only the first word of the video codec is shown.
        Console.WriteLine($"{(ok ? "OK  " : "FOUT")} {what}: video={codec.Split(' ')[0]} audio={audio} ({fmt}) positie={pos}");
        return ok ? 0 : 1;
    }
}
