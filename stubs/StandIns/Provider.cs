// Stand-in for the IPTV provider (an Xtream Codes panel) that src/Xtream.cs and the player talk to.
// It serves the small catalogue in data/provider.json: player_api.php (the login reply, and the
// get_* list and info actions, lists filtered on category_id), xmltv.php (a gzipped guide from the
// longest catch-up window before the moment it started to a day after, for the channels with an
// epg_channel_id) and the stream paths
// /movie/, /series/, /live/ and /timeshift/, which all answer with the bytes of data/clip.ts (MPEG-TS:
// a 90 s black, silent clip), with Range support. Subtitle files named in the info come from data/subs/.
// Wrong credentials get auth 0, as a provider answers.
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Security;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace StandIns;

public class Provider(string dataDir) : Server
{
    readonly JsonObject data = (JsonObject)JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "provider.json")))!;
    readonly byte[] clip = File.ReadAllBytes(Path.Combine(dataDir, "clip.ts"));
    byte[] guide = [];

    internal string User => (string)data["user"]!;
    internal string Pass => (string)data["pass"]!;

    public override string Start(int port = 0)
    {
        guide = Guide(DateTime.UtcNow);
        return base.Start(port);
    }

    protected override void Handle(HttpListenerContext ctx)
    {
        var (req, res) = (ctx.Request, ctx.Response);
        try
        {
            var path = req.RawUrl!.Split('?')[0];
            var seg = path.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
            var q = req.QueryString;
            if (path == "/player_api.php") Json(res, Api(q["username"], q["password"], q["action"], q));
            else if (path == "/xmltv.php")
            {
                if (!Ok(q["username"], q["password"])) { res.StatusCode = 401; return; }
                res.ContentType = "application/gzip";
                res.OutputStream.Write(guide);
            }
            else if (seg.Length >= 4 && seg[0] is "movie" or "series" or "live" or "timeshift")
            {
                if (!Ok(seg[1], seg[2])) res.StatusCode = 401;
                else if (!Known(seg)) res.StatusCode = 404;
                else Send(req, res, clip, "video/mp2t");
            }
            else if (seg is ["subs", var f] && File.Exists(Path.Combine(dataDir, "subs", Path.GetFileName(f))))
                Send(req, res, File.ReadAllBytes(Path.Combine(dataDir, "subs", Path.GetFileName(f))), "application/x-subrip");
            else res.StatusCode = 404;
        }
        catch (Exception) { try { res.StatusCode = 500; } catch (Exception) { } }
        finally { try { res.Close(); } catch (Exception) { } }
    }

    bool Ok(string? user, string? pass) => user == User && pass == Pass;

    static string S(JsonNode? n) => n?.ToString() ?? "";

    JsonNode Api(string? user, string? pass, string? action, System.Collections.Specialized.NameValueCollection q)
    {
        if (!Ok(user, pass)) return new JsonObject { ["user_info"] = new JsonObject { ["auth"] = 0 } };
        if (action == null)
            return new JsonObject
            {
                ["user_info"] = new JsonObject { ["username"] = user, ["password"] = pass, ["auth"] = 1, ["status"] = "Active", ["exp_date"] = null, ["max_connections"] = "1" },
                ["server_info"] = new JsonObject { ["url"] = "127.0.0.1", ["server_protocol"] = "http", ["timezone"] = data["timezone"]!.DeepClone(),
                    ["timestamp_now"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() }
            };
        var cat = q["category_id"];
        switch (action)
        {
            case "get_vod_categories" or "get_series_categories" or "get_live_categories" or "get_vod_streams" or "get_series" or "get_live_streams":
                return new JsonArray(data[action[4..]]!.AsArray().Where(n => cat == null || S(n!["category_id"]) == cat).Select(n => n!.DeepClone()).ToArray());
            case "get_vod_info":
                return data["vod_info"]![q["vod_id"] ?? ""]?.DeepClone() ?? new JsonObject { ["info"] = new JsonArray(), ["movie_data"] = new JsonArray() };
            case "get_series_info":
                return data["series_info"]![q["series_id"] ?? ""]?.DeepClone() ?? new JsonObject { ["info"] = new JsonArray(), ["episodes"] = new JsonArray() };
            default:
                return new JsonArray();
        }
    }

    // A stream path names a known film, episode or channel; a timeshift one also a channel with
    // catch-up, a length in minutes and a start as yyyy-MM-dd:HH-mm.
    bool Known(string[] seg)
    {
        var id = Path.GetFileNameWithoutExtension(seg[^1]);
        bool Has(string list, string field) => data[list]!.AsArray().Any(n => S(n![field]) == id);
        return seg[0] switch
        {
            "movie" => seg.Length == 4 && Has("vod_streams", "stream_id"),
            "series" => seg.Length == 4 && data["series_info"]!.AsObject().Any(s => s.Value!["episodes"]!.AsObject().Any(e => e.Value!.AsArray().Any(x => S(x!["id"]) == id))),
            "live" => seg.Length == 4 && Has("live_streams", "stream_id"),
            _ => seg.Length == 6 && int.TryParse(seg[3], out var min) && min > 0
                && DateTime.TryParseExact(seg[4], "yyyy-MM-dd:HH-mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out _)
                && data["live_streams"]!.AsArray().Any(n => S(n!["stream_id"]) == id && S(n["tv_archive"]) == "1"),
        };
    }

    static void Json(HttpListenerResponse res, JsonNode n)
    {
        res.ContentType = "application/json; charset=utf-8";
        res.OutputStream.Write(Encoding.UTF8.GetBytes(n.ToJsonString()));
    }

    // The whole body, or the one byte range asked for ("bytes=a-b", "bytes=a-", "bytes=-n").
    static void Send(HttpListenerRequest req, HttpListenerResponse res, byte[] body, string type)
    {
        long from = 0, to = body.Length - 1;
        res.ContentType = type;
        res.AddHeader("Accept-Ranges", "bytes");
        var m = Regex.Match(req.Headers["Range"] ?? "", @"^bytes=(\d*)-(\d*)$");
        if (m.Success && m.Groups[1].Value + m.Groups[2].Value != "")
        {
            if (m.Groups[1].Value == "") from = Math.Max(0, body.Length - long.Parse(m.Groups[2].Value));
            else { from = long.Parse(m.Groups[1].Value); if (m.Groups[2].Value != "") to = Math.Min(to, long.Parse(m.Groups[2].Value)); }
            if (from > to) { res.StatusCode = 416; res.AddHeader("Content-Range", $"bytes */{body.Length}"); return; }
            res.StatusCode = 206;
            res.AddHeader("Content-Range", $"bytes {from}-{to}/{body.Length}");
        }
        res.ContentLength64 = to - from + 1;
        res.OutputStream.Write(body, (int)from, (int)(to - from + 1));
    }

    // Programmes of 30, 60 and 90 minutes in turn, from the longest catch-up window (in days) before
    // the hour to a day after it, so yesterday evening is in it wherever the pc's clock stands.
    byte[] Guide(DateTime utc)
    {
        var titles = data["titles"]!.AsArray().Select(S).ToArray();
        var days = data["live_streams"]!.AsArray().Where(n => S(n!["tv_archive"]) == "1").Max(n => int.Parse(S(n!["tv_archive_duration"])));
        var from = new DateTime(utc.Year, utc.Month, utc.Day, utc.Hour, 0, 0, DateTimeKind.Utc).AddDays(-days);
        var chans = data["live_streams"]!.AsArray().Select(n => (Id: S(n!["epg_channel_id"]), Name: S(n["name"]))).Where(c => c.Id != "").ToList();
        var x = new StringBuilder("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<tv generator-info-name=\"StandIns\">\n");
        foreach (var c in chans) x.Append($"<channel id=\"{SecurityElement.Escape(c.Id)}\"><display-name>{SecurityElement.Escape(c.Name)}</display-name></channel>\n");
        static string T(DateTime t) => t.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture) + " +0000";
        var i = 0;
        foreach (var c in chans)
            for (var t = from; t < from.AddDays(days + 1); i++)
            {
                var stop = t.AddMinutes(30 * (1 + i % 3));
                var title = SecurityElement.Escape(titles[i % titles.Length]);
                x.Append($"<programme start=\"{T(t)}\" stop=\"{T(stop)}\" channel=\"{SecurityElement.Escape(c.Id)}\"><title lang=\"nl\">{title}</title><desc>{title} op {SecurityElement.Escape(c.Name)}.</desc></programme>\n");
                t = stop;
            }
        x.Append("</tv>\n");
        using var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionLevel.Fastest)) gz.Write(Encoding.UTF8.GetBytes(x.ToString()));
        return ms.ToArray();
    }
}
