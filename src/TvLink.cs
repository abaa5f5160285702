using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Alletia;

/// <summary>Een weigering van de tv: 401 onjuiste code of onbekende sleutel, 423 pincode nodig.</summary>
internal class TvError(int status, string message) : Exception(message)
{
    public int Status { get; } = status;
}

/// <summary>
/// De verbinding met ALLETIA op de tv (de relay op poort 8642): koppelen, lijsten ophalen,
/// de stream overnemen of teruggeven en volgordes doorgeven.
/// </summary>
internal sealed class TvLink(Store store)
{
    const int Port = 8642;
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    // LAN search: a host that does not take the connection within 300 ms has no relay.
    static readonly HttpClient Probe = new(new SocketsHttpHandler { ConnectTimeout = TimeSpan.FromMilliseconds(300), UseProxy = false })
    { Timeout = TimeSpan.FromSeconds(1) };

    /// <summary>Keeps letters and digits only, in capitals: " cp48-wunk " is "CP48WUNK".</summary>
    public static string CleanCode(string code) => new string(code.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>
    /// The TV's relay on this network: first this pc itself, then every address of the /24 around
    /// each of its IPv4 addresses, asked GET /api/hello within the budget. Null when none answers.
    /// </summary>
    public static async Task<string?> Find(int budgetMs = 4000)
    {
        var hosts = new List<string> { "127.0.0.1" };
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up
                || nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
            foreach (var a in nic.GetIPProperties().UnicastAddresses)
            {
                var b = a.Address.GetAddressBytes();
                if (a.Address.AddressFamily != AddressFamily.InterNetwork || b[0] == 169 && b[1] == 254) continue;
                for (var i = 1; i < 255; i++) hosts.Add($"{b[0]}.{b[1]}.{b[2]}.{i}");
            }
        }
        using var budget = new CancellationTokenSource(budgetMs);
        using var gate = new SemaphoreSlim(64);
        var hit = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        async Task Hello(string h)
        {
            try
            {
                await gate.WaitAsync(budget.Token).ConfigureAwait(false);
                try
                {
                    var r = JsonNode.Parse(await Probe.GetStringAsync(Url(h, "hello"), budget.Token).ConfigureAwait(false));
                    if (S(r?["app"]) == "alletia") hit.TrySetResult(h);
                }
                finally { gate.Release(); }
            }
            catch (Exception) { }   // nothing there, or not our app
        }
        var all = Task.WhenAll(hosts.Distinct().Select(Hello).ToList());
        await Task.WhenAny(hit.Task, all).ConfigureAwait(false);
        budget.Cancel();
        await all.ConfigureAwait(false);
        return hit.Task.IsCompleted ? hit.Task.Result : null;
    }

    /// <summary>
    /// Step one of pairing: sends the code the TV shows. The TV then asks "Koppelen?"; the answer
    /// is the device id to wait on and the confirm code the TV shows with it.
    /// </summary>
    public async Task<(string Device, string Confirm)> Pair(string host, string code)
    {
        var app = "ALLETIA voor Windows " + typeof(TvLink).Assembly.GetName().Version?.ToString(3);
        var (status, r) = await Call(host, HttpMethod.Post, "pair",
            new JsonObject { ["code"] = CleanCode(code), ["name"] = Environment.MachineName, ["app"] = app }).ConfigureAwait(false);
        if (status / 100 != 2) throw new TvError(status, S(r?["error"]));
        return (S(r?["device"]), S(r?["confirm"]));
    }

    /// <summary>
    /// Step two: asks about every second until the TV is confirmed ("ok": the store's TV and key
    /// are set, not saved), refused ("denied"), forgot the pairing ("expired") or ct ends ("timeout").
    /// </summary>
    public async Task<string> WaitPaired(string host, string device, CancellationToken ct)
    {
        while (true)
        {
            try
            {
                var (status, r) = await Call(host, HttpMethod.Get, "pair/" + Uri.EscapeDataString(device), ct: ct).ConfigureAwait(false);
                if (status == 404) return "expired";
                switch (S(r?["state"]))
                {
                    case "ok": store.Tv = host; store.Key = S(r!["key"]); return "ok";
                    case "denied": return "denied";
                }
            }
            catch (Exception) { }   // the TV was out of reach for a moment, or ct ended
            try { await Task.Delay(1000, ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return "timeout"; }
        }
    }

    /// <summary>
    /// Fills the store from the TV's snapshot (not saved; the caller also calls sync.Keys()).
    /// 401: the TV does not know this pc (any more). 423: the parental PIN is needed.
    /// </summary>
    public async Task Fetch(string? pin = null)
    {
        if (store.Tv == "" || store.Key == "") throw new InvalidOperationException("Niet gekoppeld met een tv");
        var (status, d) = await Call(store.Tv, HttpMethod.Get, "desktop", extra: pin != null ? ("X-ALLETIA-Pin", pin)
            : store.PinHash != "" ? ("X-ALLETIA-Pin-Hash", store.PinHash) : null);   // Apply fills the store on the caller's (UI) thread
        if (status / 100 != 2) throw new TvError(status, S(d?["error"]));
        if (d is JsonObject o) Apply(o, pin);
    }

    void Apply(JsonObject d, string? pin)
    {
        if (d["playlists"] is JsonArray { Count: > 0 } pls)
            store.Playlists = pls.Select(p => new Playlist(S(p?["name"]), S(p?["type"]), S(p?["url"]), S(p?["user"]), S(p?["pass"]), S(p?["epg"]))).ToList();
        if (d["positions"] is JsonArray pos)
            store.Merge(pos.Select(p => (S(p?["key"]), new Position(L(p?["pos"]), L(p?["dur"]), L(p?["ts"]), S(p?["type"]), S(p?["sid"])))).ToList());
        if (d["mylist"] is JsonArray my) store.MyList = Strings(my);
        if (d["favs"] is JsonArray favs) store.Favs = [.. Strings(favs)];
        if (d["history"] is JsonObject history)
            foreach (var (k, v) in history) store.History[k] = Math.Max(store.History.GetValueOrDefault(k), L(v));
        if (d["sync"] is JsonObject sync)
        {
            string account = S(sync["account"]), secret = S(sync["secret"]);
            // Rows queued or stamped under another account or secret cannot be read any more.
            if (account != store.SyncAccount || secret != store.SyncSecret) { store.Pending.Clear(); store.SyncMeta.Clear(); store.SyncSince = 0; }
            store.SyncUrl = S(sync["url"]); store.SyncAccount = account; store.SyncSecret = secret; store.Profile = (int)L(sync["profile"]);
        }
        if (d["tv_groups"] is JsonArray groups) store.TvGroups = groups.Select(g => new NamedId(S(g?["id"]), S(g?["name"]))).ToList();
        if (d["tv_ch_order"] is JsonObject orders) store.TvOrders = orders.ToDictionary(o => o.Key, o => Strings(o.Value as JsonArray));
        if (d["tv_hidden_ch"] is JsonArray hidden) store.HiddenCh = [.. Strings(hidden)];
        if (d["tv_renamed_ch"] is JsonObject renamed) store.RenamedCh = renamed.ToDictionary(r => r.Key, r => S(r.Value));
        if (d["tv_vod_order"] is JsonObject vod)
            store.TvVod = vod.ToDictionary(v => v.Key, v => (v.Value as JsonArray ?? []).Select(c => new NamedId(S(c?["id"]), S(c?["name"]))).ToList());
        if (d["parental"] is JsonObject parental)
        {
            store.ParentalOn = parental["on"]?.GetValueKind() == JsonValueKind.True;
            if (parental["blocked"] is JsonArray blocked) store.Blocked = [.. Strings(blocked)];
            store.PinHash = parental["pin_hash"] is { } hash ? S(hash)
                : pin != null ? Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("alletia-pin:" + pin))).ToLowerInvariant()
                : store.PinHash;
            if (!store.ParentalOn) { store.Blocked.Clear(); store.PinHash = ""; }
        }
    }

    /// <summary>
    /// Stops the TV (the provider allows one stream) and returns where it stopped that key, in ms;
    /// key "" takes whatever played. Null when something else played, nothing did, or the TV is
    /// out of reach. Never throws.
    /// </summary>
    public async Task<long?> Stop(string key)
    {
        if (store.Tv == "" || store.Key == "") return null;
        try
        {
            var (status, r) = await Call(store.Tv, HttpMethod.Post, "stop", new JsonObject { ["key"] = key }, timeoutMs: 3000).ConfigureAwait(false);
            return status / 100 == 2 && r?["stopped"]?.GetValueKind() == JsonValueKind.True && (key == "" || S(r["key"]) == key)
                ? L(r["pos"]) : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Hands playback back: the TV plays type/sid/ep from pos (ms). False when it did not take it.</summary>
    public async Task<bool> PlayOnTv(string type, string sid, string ep, long pos)
    {
        try
        {
            var (status, _) = await Call(store.Tv, HttpMethod.Post, "play",
                new JsonObject { ["type"] = type, ["sid"] = sid, ["ep"] = ep, ["pos"] = pos }, timeoutMs: 5000).ConfigureAwait(false);
            return status / 100 == 2;
        }
        catch (Exception) { return false; }
    }

    /// <summary>POSTs body as JSON to /api/{path}: true when the TV took it, false when it refused, null when not paired or out of reach.</summary>
    public async Task<bool?> Send(string path, object body)
    {
        if (store.Tv == "" || store.Key == "") return null;
        try
        {
            var (status, r) = await Call(store.Tv, HttpMethod.Post, path, JsonSerializer.SerializeToNode(body), timeoutMs: 5000).ConfigureAwait(false);
            return status / 100 == 2 && r?["ok"]?.GetValueKind() != JsonValueKind.False;
        }
        catch (Exception) { return null; }
    }

    /// <summary>Tells the TV to forget this pc (best effort), then forgets the pairing here; the caller saves.</summary>
    public async Task Unpair()
    {
        try { await Call(store.Tv, HttpMethod.Post, "unpair", new JsonObject(), timeoutMs: 3000); }   // store.Unpair on the caller's thread
        catch (Exception) { }   // the TV may be off: this pc lets go all the same
        store.Unpair();
    }

    static string Url(string host, string path) => "http://" + (host.Contains(':') ? host : host + ":" + Port) + "/api/" + path;

    // One request to the relay with this pc's key; the status and the JSON answer (null when there is none).
    async Task<(int Status, JsonNode? Json)> Call(string host, HttpMethod method, string path, JsonNode? body = null,
        (string Name, string Value)? extra = null, int timeoutMs = 15000, CancellationToken ct = default)
    {
        using var msg = new HttpRequestMessage(method, Url(host, path));
        msg.Headers.Add("X-ALLETIA-Key", store.Key);
        if (extra is var (name, value)) msg.Headers.Add(name, value);
        if (body != null) msg.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(timeoutMs);
        using var resp = await Http.SendAsync(msg, cts.Token).ConfigureAwait(false);
        var text = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
        try { return ((int)resp.StatusCode, text == "" ? null : JsonNode.Parse(text)); }
        catch (JsonException) { return ((int)resp.StatusCode, null); }
    }

    static string S(JsonNode? n) => n is JsonValue v ? (v.TryGetValue<string>(out var s) ? s : v.ToJsonString()) : "";

    static long L(JsonNode? n) => n is JsonValue v && (v.TryGetValue<long>(out var l) || long.TryParse(S(v), out l)) ? l : 0;

    static List<string> Strings(JsonArray? a) => a?.Select(S).ToList() ?? [];
}
