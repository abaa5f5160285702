// Stand-in for ALLETIA's sync relay (the server behind Store.SyncUrl that src/Sync.cs's Flush talks
// to). It only stores and hands out the opaque, already encrypted rows: a POST to its address with
// the headers X-Sync-Account / X-Sync-Secret and {"since":n,"rows":[{"k","ts","v"}]} keeps, per
// account, the newest row per k (by ts) under a new, increasing seq, and answers
// {"rows":[{"seq","k","ts","v"}, seq > since, at most one page],"more":bool}. State is in memory.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace StandIns;

public class SyncRelay(int page = 500) : Server
{
    record Row(long Seq, string K, long Ts, string V);

    readonly Dictionary<string, Dictionary<string, Row>> accounts = [];
    long seq;

    protected override void Handle(HttpListenerContext ctx)
    {
        var res = ctx.Response;
        try
        {
            var account = ctx.Request.Headers["X-Sync-Account"] ?? "";
            if (ctx.Request.HttpMethod != "POST" || account == "" || ctx.Request.Headers["X-Sync-Secret"] == null)
            { res.StatusCode = 400; return; }
            string text;
            using (var r = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) text = r.ReadToEnd();
            var body = JsonNode.Parse(text);
            var since = body?["since"]?.GetValue<long>() ?? 0;
            JsonObject answer;
            lock (accounts)
            {
                if (!accounts.TryGetValue(account, out var rows)) accounts[account] = rows = [];
                foreach (var n in body?["rows"]?.AsArray() ?? [])
                {
                    string k = n!["k"]!.GetValue<string>(), v = n["v"]!.GetValue<string>();
                    long ts = n["ts"]!.GetValue<long>();
                    if (rows.TryGetValue(k, out var old) && old.Ts >= ts) continue;
                    rows[k] = new Row(++seq, k, ts, v);
                }
                var news = rows.Values.Where(x => x.Seq > since).OrderBy(x => x.Seq).ToList();
                answer = new JsonObject
                {
                    ["rows"] = new JsonArray(news.Take(page).Select(x => (JsonNode)new JsonObject { ["seq"] = x.Seq, ["k"] = x.K, ["ts"] = x.Ts, ["v"] = x.V }).ToArray()),
                    ["more"] = news.Count > page
                };
            }
            var bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
            res.ContentType = "application/json; charset=utf-8";
            res.OutputStream.Write(bytes);
        }
        catch (Exception) { try { res.StatusCode = 400; } catch (Exception) { } }   // a malformed request
        finally { try { res.Close(); } catch (Exception) { } }
    }
}
