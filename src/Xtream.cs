using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Alletia;

internal record Category(string Id, string Name);

/// <summary>
/// Xtream Codes provider (player_api.php): categories, films, series, channels and their stream
/// addresses. The lists are kept on this PC (%LOCALAPPDATA%\ALLETIA\xtream) and refreshed in the
/// background once they are older than 6 hours.
/// </summary>
internal sealed class Xtream
{
    static readonly HttpClient Http = NewHttp();
    static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALLETIA", "xtream");
    static readonly TimeSpan Fresh = TimeSpan.FromHours(6);
    // Parsed lists by cache file, shared by every instance; concurrent callers share one task.
    static readonly Dictionary<string, Task<object>> Lists = [];
    static readonly HashSet<string> Refreshing = [];

    readonly Playlist p;
    readonly string baseUrl, user, pass, dir;
    readonly Dictionary<string, Task<string>> infos = [];   // raw get_vod_info / get_series_info by "type:sid"
    Task? login;
    List<Category> lastCats = [];

    public Xtream(Playlist p)
    {
        this.p = p;
        baseUrl = p.Url.TrimEnd('/');
        user = Uri.EscapeDataString(p.User);
        pass = Uri.EscapeDataString(p.Pass);
        // The password is part of the folder name, so other credentials never read an old cache.
        dir = Path.Combine(Root, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(p.Url + "|" + p.User + "|" + p.Pass)))[..16]);
    }

    static HttpClient NewHttp()
    {
        var h = new HttpClient(new HttpClientHandler { AutomaticDecompression = System.Net.DecompressionMethods.All }) { Timeout = TimeSpan.FromMinutes(3) };
        h.DefaultRequestHeaders.UserAgent.ParseAdd("ALLETIA/" + typeof(Xtream).Assembly.GetName().Version?.ToString(3));
        return h;
    }

    string Api => $"{baseUrl}/player_api.php?username={user}&password={pass}";
    public string EpgUrl => p.Epg != "" ? p.Epg : $"{baseUrl}/xmltv.php?username={user}&password={pass}";
    public string FilmUrl(VodItem v) => $"{baseUrl}/movie/{user}/{pass}/{v.Sid}.{(v.Ext == "" ? "mp4" : v.Ext)}";
    public string EpisodeUrl(Episode e) => $"{baseUrl}/series/{user}/{pass}/{e.Id}.{(e.Ext == "" ? "mp4" : e.Ext)}";
    // Always .ts: recordings save these bytes as .ts and Cast.IsLive looks for it.
    public string LiveUrl(Channel c) => $"{baseUrl}/live/{user}/{pass}/{c.Id}.ts";

    /// The start goes in the server's time zone (from the login reply), the length in whole minutes.
    public string ArchiveUrl(Channel c, Prog pr)
    {
        var start = TimeZoneInfo.ConvertTime(pr.Start, TimeZoneInfo.Local, ServerZone()).ToString("yyyy-MM-dd:HH-mm", CultureInfo.InvariantCulture);
        return $"{baseUrl}/timeshift/{user}/{pass}/{(int)Math.Ceiling((pr.Stop - pr.Start).TotalMinutes)}/{start}/{c.Id}.ts";
    }

    TimeZoneInfo ServerZone()
    {
        try { return TimeZoneInfo.FindSystemTimeZoneById(S(Obj(JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "server.json"))))["timezone"])); }
        catch (Exception) { return TimeZoneInfo.Local; }   // not logged in yet, or a zone this PC does not know
    }

    /// Drops the stored lists of every account; the next calls fetch them again.
    public static void ForgetCache()
    {
        lock (Lists) Lists.Clear();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    // ---------------- lists ----------------

    /// Film ("m") or series ("s") categories. Throws when the server refuses the credentials.
    public async Task<List<Category>> Categories(string type)
    {
        var l = await Stored(type switch { "m" => "vod_categories", "s" => "series_categories", _ => throw new ArgumentException("Onbekend soort: " + type) }, Cats).ConfigureAwait(false);
        lastCats = l;
        return [.. l];
    }

    public async Task<List<Category>> LiveCategories() => [.. await Stored("live_categories", Cats).ConfigureAwait(false)];

    /// Id of a category by the name last shown (a favourite's "♥ " dropped), or "".
    public string IdOf(string name)
    {
        if (name.StartsWith("♥ ")) name = name[2..];
        return lastCats.FirstOrDefault(c => c.Name == name)?.Id ?? "";
    }

    /// In server order; a new list on every call.
    public async Task<List<Channel>> Channels() => [.. await Stored("live_streams", a => a.Select(n => Obj(n)).Select(o =>
        new Channel(S(o["stream_id"]), I(o["num"]), S(o["name"]), S(o["stream_icon"]), S(o["epg_channel_id"]), S(o["category_id"]),
            I(o["tv_archive"]) == 1 ? I(o["tv_archive_duration"]) : 0)).ToList()).ConfigureAwait(false)];

    /// The titles of one category. Filtered from the whole list when that is stored, else asked
    /// of the server for this category only (kept in memory).
    public async Task<List<VodItem>> Items(string type, string categoryId)
    {
        var name = Full(type);
        bool whole;
        lock (Lists) whole = Lists.ContainsKey(Path.Combine(dir, name + ".json")) || File.Exists(Path.Combine(dir, name + ".json"));
        var rows = whole ? await Rows(type).ConfigureAwait(false)
            : (List<(string Cat, VodItem V)>)await Shared(Lists, Path.Combine(dir, name + "#" + categoryId),
                async () => (object)VodRows(await Fetch("get_" + name + "&category_id=" + Uri.EscapeDataString(categoryId), null).ConfigureAwait(false), type)).ConfigureAwait(false);
        return rows.Where(r => r.Cat == categoryId).Select(r => r.V).ToList();
    }

    /// The whole catalogue: films first, then series.
    public async Task<List<VodItem>> All()
    {
        var m = Rows("m");
        var s = Rows("s");
        return [.. (await m.ConfigureAwait(false)).Select(r => r.V), .. (await s.ConfigureAwait(false)).Select(r => r.V)];
    }

    /// Every word in the name, ignoring case; films then series, at most 100 of each.
    public async Task<List<VodItem>> Search(string q)
    {
        var words = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var hits = (await All().ConfigureAwait(false)).Where(v => words.All(w => v.Name.Contains(w, StringComparison.OrdinalIgnoreCase))).ToList();
        return [.. hits.Where(v => v.Type == "m").Take(100), .. hits.Where(v => v.Type == "s").Take(100)];
    }

    /// One title by type and id, from the catalogue or else from its info; null for other types
    /// (a saved "live:12") or when the server does not know it.
    public async Task<VodItem?> Item(string type, string sid)
    {
        if (type is not ("m" or "s")) return null;
        var hit = (await Rows(type).ConfigureAwait(false)).FirstOrDefault(r => r.V.Sid == sid).V;
        if (hit != null) return hit;
        var o = Obj(JsonNode.Parse(await InfoText(type, sid).ConfigureAwait(false)));
        var i = Obj(o["info"]);
        if (type == "s")
            return S(i["name"]) is "" ? null : new VodItem("s", sid, S(i["name"]), S(i["cover"]), S(i["rating"]), "", L(i["last_modified"])) { Year = Year(i) };
        var md = Obj(o["movie_data"]);
        var name = First(md, "name") is { Length: > 0 } n ? n : First(i, "name");
        return name == "" ? null : new VodItem("m", sid, name, First(i, "movie_image", "cover_big"), S(i["rating"]), S(md["container_extension"]), L(md["added"])) { Year = Year(i) };
    }

    // ---------------- details ----------------

    /// Plot, year, genre, cast, director and backdrop; a series' episodes by season and number.
    public async Task<VodInfo> Info(VodItem v)
    {
        var o = Obj(JsonNode.Parse(await InfoText(v.Type, v.Sid).ConfigureAwait(false)));
        var i = Obj(o["info"]);
        var back = i["backdrop_path"] is JsonArray a ? S(a.FirstOrDefault()) : S(i["backdrop_path"]);
        var eps = v.Type != "s" ? [] : Episodes(o).Select(e =>
        {
            var ei = Obj(e.E["info"]);
            var secs = I(ei["duration_secs"]);
            if (secs == 0 && TimeSpan.TryParse(S(ei["duration"]), CultureInfo.InvariantCulture, out var d)) secs = (int)d.TotalSeconds;
            return new Episode(S(e.E["id"]), e.Season, I(e.E["episode_num"]), S(e.E["title"]), S(e.E["container_extension"]), S(ei["plot"]), S(ei["movie_image"])) { Length = secs / 60 };
        }).OrderBy(e => e.Season).ThenBy(e => e.Num).ToList();
        return new VodInfo(First(i, "plot", "description"), Year(i) ?? "", First(i, "genre"), First(i, "cast", "actors"), First(i, "director"),
            back != "" ? back : First(i, "cover_big"), eps);
    }

    /// Subtitle files the provider names for a film, or for episode <paramref name="ep"/> of a series.
    public async Task<List<(string Lang, string Url)>> Subtitles(string type, string sid, string ep)
    {
        if (type is not ("m" or "s")) return [];
        var o = Obj(JsonNode.Parse(await InfoText(type, sid).ConfigureAwait(false)));
        var subs = type == "m" ? Obj(o["info"])["subtitles"] ?? Obj(o["movie_data"])["subtitles"]
            : Episodes(o).Where(e => S(e.E["id"]) == ep).Select(e => Obj(e.E["info"])["subtitles"] ?? e.E["subtitles"]).FirstOrDefault();
        var list = new List<(string Lang, string Url)>();
        foreach (var s in subs as JsonArray ?? [])
        {
            var so = s as JsonObject;
            var url = so == null ? S(s) : First(so, "url", "file", "src", "link");
            if (url != "" && Uri.TryCreate(new Uri(baseUrl + "/"), url, out var u) && u.Scheme is "http" or "https")
                list.Add((so == null ? "" : First(so, "language", "lang", "label", "title", "name"), u.AbsoluteUri));
        }
        return list;
    }

    // "episodes" is an object keyed by season, or on some panels an array of arrays.
    static IEnumerable<(int Season, JsonObject E)> Episodes(JsonObject o) =>
        (o["episodes"] is JsonObject byKey ? byKey.Select(kv => (int.TryParse(kv.Key, out var k) ? k : 0, kv.Value))
            : (o["episodes"] as JsonArray ?? []).Select(x => (0, x)))
        .SelectMany(s => (s.Item2 as JsonArray ?? []).Select(x => Obj(x)).Select(e => (I(e["season"]) is > 0 and var n ? n : s.Item1, e)));

    Task<string> InfoText(string type, string sid) => Shared(infos, type + ":" + sid,
        () => Get(type == "s" ? "&action=get_series_info&series_id=" + Uri.EscapeDataString(sid) : "&action=get_vod_info&vod_id=" + Uri.EscapeDataString(sid)));

    // ---------------- fetching and the disk cache ----------------

    static string Full(string type) => type switch { "m" => "vod_streams", "s" => "series", _ => throw new ArgumentException("Onbekend soort: " + type) };

    async Task<List<(string Cat, VodItem V)>> Rows(string type) => await Stored(Full(type), a => VodRows(a, type)).ConfigureAwait(false);

    static List<(string Cat, VodItem V)> VodRows(JsonArray a, string type) => a.Select(n => Obj(n)).Select(o => (S(o["category_id"]), type == "m"
        ? new VodItem("m", S(o["stream_id"]), S(o["name"]), S(o["stream_icon"]), S(o["rating"]), S(o["container_extension"]), L(o["added"])) { Year = Year(o) }
        : new VodItem("s", S(o["series_id"]), S(o["name"]), S(o["cover"]), S(o["rating"]), "", L(o["last_modified"])) { Year = Year(o) })).ToList();

    static List<Category> Cats(JsonArray a) => a.Select(n => Obj(n)).Select(o => new Category(S(o["category_id"]), S(o["category_name"]))).ToList();

    /// The list of action get_{name}: from memory, else from its file, else from the server. A
    /// file older than 6 hours is used at once and fetched again in the background.
    async Task<T> Stored<T>(string name, Func<JsonArray, T> map) where T : class
    {
        var path = Path.Combine(dir, name + ".json");
        var t = (T)await Shared(Lists, path, async () => (object)(File.Exists(path)
            ? map(Array(await File.ReadAllTextAsync(path).ConfigureAwait(false)))
            : map(await Fetch("get_" + name, path).ConfigureAwait(false)))).ConfigureAwait(false);
        bool stale;
        lock (Lists) stale = File.Exists(path) && File.GetLastWriteTimeUtc(path) < DateTime.UtcNow - Fresh && Refreshing.Add(path);
        if (stale) _ = Refresh(path, name, map);
        return t;
    }

    async Task Refresh<T>(string path, string name, Func<JsonArray, T> map) where T : class
    {
        try
        {
            var fresh = map(await Fetch("get_" + name, path).ConfigureAwait(false));
            lock (Lists) Lists[path] = Task.FromResult<object>(fresh);
        }
        catch (Exception) { }   // a failed refresh keeps the stored copy
        finally { lock (Lists) Refreshing.Remove(path); }
    }

    /// Fetches a list action; with a path, the server's text is stored there.
    async Task<JsonArray> Fetch(string action, string? path)
    {
        var text = await Get("&action=" + action).ConfigureAwait(false);
        var list = Array(text);
        if (path != null)
        {
            Directory.CreateDirectory(dir);
            await File.WriteAllTextAsync(path + ".tmp", text).ConfigureAwait(false);
            File.Move(path + ".tmp", path, true);
        }
        return list;
    }

    // A refused login answers with an object (user_info) where a list is expected.
    static JsonArray Array(string text) => JsonNode.Parse(text) as JsonArray ?? throw new InvalidDataException("Geen lijst van de server");

    /// player_api.php with the query, after the login has been checked once.
    async Task<string> Get(string query)
    {
        Task t;
        lock (infos) t = login ??= Login();
        try { await t.ConfigureAwait(false); }
        catch { lock (infos) if (login == t) login = null; throw; }
        return await Text(Api + query).ConfigureAwait(false);
    }

    async Task Login()
    {
        var o = Obj(JsonNode.Parse(await Text(Api).ConfigureAwait(false)));
        if (I(Obj(o["user_info"])["auth"]) != 1) throw new UnauthorizedAccessException("Onjuiste gegevens");
        Directory.CreateDirectory(dir);
        await File.WriteAllTextAsync(Path.Combine(dir, "server.json"), Obj(o["server_info"]).ToJsonString()).ConfigureAwait(false);
    }

    static async Task<string> Text(string url)
    {
        using var r = await Http.GetAsync(url).ConfigureAwait(false);
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadAsStringAsync().ConfigureAwait(false);
    }

    static async Task<T> Shared<T>(Dictionary<string, Task<T>> d, string key, Func<Task<T>> make)
    {
        Task<T>? t;
        lock (d) if (!d.TryGetValue(key, out t)) d[key] = t = make();
        try { return await t.ConfigureAwait(false); }
        catch { lock (d) if (d.TryGetValue(key, out var now) && now == t) d.Remove(key); throw; }   // the next call tries again
    }

    // ---------------- fields (their types vary between panels) ----------------

    static JsonObject Obj(JsonNode? n) => n as JsonObject ?? [];   // "info":[] counts as empty

    /// Text of a field: "" when missing or null, a number in invariant form.
    static string S(JsonNode? n) => n is JsonValue v ? v.TryGetValue<string>(out var s) ? s : v.ToJsonString() : "";

    static long L(JsonNode? n) => long.TryParse(S(n), NumberStyles.Integer, CultureInfo.InvariantCulture, out var l) ? l
        : double.TryParse(S(n), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && double.IsFinite(d) ? (long)d : 0;

    static int I(JsonNode? n) => (int)L(n);

    static string First(JsonObject o, params string[] keys) => keys.Select(k => S(o[k])).FirstOrDefault(s => s != "") ?? "";

    /// Four digits from year, or the start of the release date; null when unknown.
    static string? Year(JsonObject o) => new[] { "year", "releaseDate", "releasedate", "release_date" }.Select(k => S(o[k]))
        .FirstOrDefault(s => s.Length >= 4 && s[..4].All(char.IsAsciiDigit))?[..4];
}
