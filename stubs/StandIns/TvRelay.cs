// Stand-in for the relay of ALLETIA's TV app (http://{tv}:8642/api/…), what src/TvLink.cs and
// SelfTest's TvApi talk to. It pairs a pc as the TV does: it shows (prints) a code; a pair request
// with that code gets a device id and a confirm code, and the pairing holds once "Koppelen" is
// pressed on the TV: an empty line on the console (Press) or, for the tests, POST /standin/press
// ("n" refuses; "pin 1234" sets the parental PIN, "pin" turns it off; GET /standin/code reads
// the code off the screen). The TV's lists are kept in memory, seeded from data/tv.json: the
// playlist (pointing at the provider stand-in), positions, My list, favourites, history, groups,
// channel orders, hidden and renamed channels, parental control and the sync settings (pointing
// at the sync relay stand-in). What a paired pc sends (stop, play, mark, order, rename, unpair)
// changes that state, and the next desktop snapshot shows it.
using System.Collections.Specialized;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace StandIns;

public class TvRelay(string dataDir, string providerUrl, string syncUrl) : Server
{
    class Pairing { public string Name = "", State = "wait", Key = ""; public DateTime Until; }

    record Playing(string Key, string Type, string Sid, long Pos, DateTime Since);

    readonly Dictionary<string, Pairing> pairings = [];
    readonly HashSet<string> keys = [];
    JsonObject tv = [];          // the desktop snapshot, less parental control
    List<string> portalOrder = [];
    string code = "", pin = "";
    Playing? playing;

    public override string Start(int port = 0)
    {
        tv = JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "tv.json")))!.AsObject();
        foreach (var p in tv["playlists"]!.AsArray()) p!["url"] = providerUrl;
        tv["sync"]!["url"] = syncUrl;
        pin = (string?)tv["parental"]!["pin"] ?? "";
        portalOrder = tv["tv_groups"]!.AsArray().Select(g => (string)g!["id"]!).ToList();
        code = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
        var url = base.Start(port);
        Console.WriteLine("TV: op een pc: typ de code " + code);
        return url;
    }

    /// <summary>A key on the TV's remote, as a console line: "" Koppelen, "n" refuse, "pin 1234" / "pin" parental PIN on / off.</summary>
    public void Press(string line)
    {
        line = line.Trim();
        lock (pairings)
        {
            if (line.StartsWith("pin")) { pin = line[3..].Trim(); Console.WriteLine(pin == "" ? "TV: ouderlijk toezicht uit" : "TV: pincode " + pin); return; }
            var p = pairings.Values.LastOrDefault(x => x.State == "wait" && x.Until > DateTime.UtcNow);
            if (p == null) { Console.WriteLine("TV: geen koppelverzoek"); return; }
            if (line == "n") p.State = "denied";
            else { p.State = "ok"; p.Key = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)); keys.Add(p.Key); }
            Console.WriteLine($"TV: {p.Name} {(p.State == "ok" ? "gekoppeld" : "geweigerd")}");
        }
    }

    protected override void Handle(HttpListenerContext ctx)
    {
        var res = ctx.Response;
        try
        {
            string text;
            using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) text = r.ReadToEnd();
            var (status, answer) = Answer(ctx.Request.HttpMethod, ctx.Request.Url!.AbsolutePath, ctx.Request.Headers, text);
            res.StatusCode = status;
            var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
            res.ContentType = "application/json; charset=utf-8";
            res.OutputStream.Write(bytes);
        }
        catch (Exception) { try { res.StatusCode = 400; } catch (Exception) { } }   // a malformed request
        finally { try { res.Close(); } catch (Exception) { } }
    }

    static JsonObject Ok => new() { ["ok"] = true };
    static JsonObject Error(string e) => new() { ["error"] = e };

    (int, JsonNode) Answer(string method, string path, NameValueCollection h, string text)
    {
        if (method == "POST" && path == "/standin/press") { Press(text); return (200, Ok); }
        lock (pairings)
        {
            if (method == "GET" && path == "/standin/code") return (200, new JsonObject { ["code"] = code });
            if (!path.StartsWith("/api/")) return (404, Error("Onbekend"));
            path = path[5..];
            var body = method == "POST" && text != "" ? JsonNode.Parse(text)!.AsObject() : [];
            if (method == "GET" && path == "hello") return (200, new JsonObject { ["app"] = "alletia", ["name"] = (string?)tv["name"] ?? "", ["v"] = 1 });
            if (method == "POST" && path == "pair")
            {
                var given = new string(((string?)body["code"] ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
                if (given != code) return (401, Error("Onjuiste of verlopen code"));
                var device = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
                var confirm = RandomNumberGenerator.GetInt32(10000).ToString("D4");
                pairings[device] = new Pairing { Name = (string?)body["name"] ?? "", Until = DateTime.UtcNow.AddMinutes(2) };
                Console.WriteLine($"TV: Koppelen met {body["name"]} ({body["app"]})? Code {confirm}. Enter = Koppelen, n = weigeren.");
                return (200, new JsonObject { ["device"] = device, ["confirm"] = confirm });
            }
            if (method == "GET" && path.StartsWith("pair/"))
            {
                if (!pairings.TryGetValue(path[5..], out var p) || p.Until < DateTime.UtcNow) return (404, Error("Verlopen"));
                return (200, p.State == "ok" ? new JsonObject { ["state"] = "ok", ["key"] = p.Key } : new JsonObject { ["state"] = p.State });
            }
            var key = h["X-ALLETIA-Key"] ?? "";
            if (!keys.Contains(key)) return (401, Error("Onbekende sleutel"));
            switch (method + " " + path)
            {
                case "GET desktop":
                    if (pin != "" && h["X-ALLETIA-Pin"] != pin && h["X-ALLETIA-Pin-Hash"] != Hash(pin))
                        return (423, Error(h["X-ALLETIA-Pin"] == null ? "Pincode nodig" : "Onjuiste pincode"));
                    var d = (JsonObject)tv.DeepClone();
                    d["parental"] = new JsonObject { ["on"] = pin != "", ["pin_hash"] = pin == "" ? "" : Hash(pin), ["blocked"] = tv["parental"]!["blocked"]!.DeepClone() };
                    return (200, d);
                case "POST stop":
                    return (200, StopPlaying());
                case "POST play":
                    // One stream at a time: what played is stopped (and its position kept) first.
                    StopPlaying();
                    string type = (string?)body["type"] ?? "", sid = (string?)body["sid"] ?? "", ep = (string?)body["ep"] ?? "";
                    playing = new Playing(ep != "" ? "e:" + ep : type + ":" + sid, type, sid, (long?)body["pos"] ?? 0, DateTime.UtcNow);
                    Console.WriteLine($"TV: speelt {playing.Key} vanaf {playing.Pos} ms");
                    return (200, Ok);
                case "POST mark":
                    if ((string?)body["g"] != "x") return (400, Error("Onbekende lijst"));
                    var mylist = tv["mylist"]!.AsArray();
                    foreach (var sidNode in body["keys"]!.AsArray())
                    {
                        var k = body["kind"] + ":" + sidNode;
                        if (mylist.FirstOrDefault(x => (string?)x == k) is { } old) mylist.Remove(old);
                        if ((bool?)body["on"] == true) mylist.Insert(0, k);
                    }
                    return (200, Ok);
                case "POST order":
                    if (body["names"] is JsonArray names) Order(names.Select(n => (string)n!).ToList());
                    else
                    {
                        var group = (string)body["group"]!;
                        var orders = tv["tv_ch_order"]!.AsObject();
                        if (body["keys"]!.AsArray().Count == 0) orders.Remove(group);
                        else orders[group] = body["keys"]!.DeepClone();
                    }
                    return (200, Ok);
                case "POST rename":
                    string name = (string)body["name"]!, to = (string?)body["to"] ?? "";
                    if ((string?)body["kind"] == "ch")
                    {
                        var renamed = tv["tv_renamed_ch"]!.AsObject();
                        if (to == "") renamed.Remove(name); else renamed[name] = to;
                    }
                    else
                    {
                        var groups = tv["tv_groups"]!.AsArray();
                        if (groups.FirstOrDefault(g => (string?)g!["id"] == name) is not { } g) groups.Add(g = new JsonObject { ["id"] = name });
                        g["name"] = to == "" ? name : to;
                    }
                    return (200, Ok);
                case "POST unpair":
                    keys.Remove(key);
                    Console.WriteLine("TV: ontkoppeld");
                    return (200, Ok);
            }
            return (404, Error("Onbekend"));
        }
    }

    // Stops what plays and keeps where it stopped, as the TV does for every title.
    JsonObject StopPlaying()
    {
        if (playing is not { } p) return new JsonObject { ["stopped"] = false };
        playing = null;
        var pos = p.Pos + (long)(DateTime.UtcNow - p.Since).TotalMilliseconds;
        if (p.Type is "m" or "s")
        {
            var positions = tv["positions"]!.AsArray();
            var old = positions.FirstOrDefault(x => (string?)x!["key"] == p.Key);
            if (old != null) positions.Remove(old);
            positions.Add(new JsonObject { ["key"] = p.Key, ["pos"] = pos, ["dur"] = (long?)old?["dur"] ?? 0,
                ["ts"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), ["type"] = p.Type, ["sid"] = p.Sid });
        }
        Console.WriteLine($"TV: gestopt, {p.Key} op {pos} ms");
        return new JsonObject { ["stopped"] = true, ["key"] = p.Key, ["pos"] = pos };
    }

    // The group order by name; the named ones first, the rest after. No names: the portal's order again.
    void Order(List<string> names)
    {
        var groups = tv["tv_groups"]!.AsArray().Select(g => g!.DeepClone()).ToList();
        var rank = names.Count > 0 ? names : portalOrder;
        foreach (var n in names.Where(n => groups.All(g => (string?)g!["id"] != n))) groups.Add(new JsonObject { ["id"] = n, ["name"] = n });
        tv["tv_groups"] = new JsonArray(groups.OrderBy(g => rank.IndexOf((string)g!["id"]!) is var r and >= 0 ? r : int.MaxValue).ToArray());
    }

    static string Hash(string pin) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("alletia-pin:" + pin))).ToLowerInvariant();
}
