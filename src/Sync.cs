using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace Alletia;

/// <summary>Synchronisatie tussen eigen apparaten.
/// Alles wat eraf gaat is AES-256-GCM versleuteld met een sleutel uit de geheime code.</summary>
internal sealed class Sync
{
    /// <summary>
    /// A send that hangs for 20 seconds ends in TaskCanceledException, which Flush swallows like a
    /// network error.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    readonly Store store;
    byte[] enc = [], mac = [];
    public bool Dirty { get; private set; }

    public Sync(Store s)
    {
        store = s;
        Keys();
        // elke betekenisvolle wijziging belandt, versleuteld, in de wachtrij voor de server
        store.Changed += (t, k, d) => Local(t, k, d);
    }

    public bool On => store.SyncAccount != "";

    public void Keys()    // bij een nieuwe geheime code zijn oude wachtrijregels onleesbaar
    {
        if (!On) return;
        // Two separate SHA-256 hashes of the same secret with different prefixes keep the AES key
        // and the HMAC key apart.
        enc = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("alletia-enc:" + store.SyncSecret));
        mac = System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("alletia-mac:" + store.SyncSecret));
    }

    void Local(string t, string key, JsonObject d)
    {
        if (!On) return;
        long ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Row ids are an HMAC, so the same type, profile and key always map to the same id and a
        // newer write replaces the older one, both in Pending and on the server.
        string h = Hmac($"{t}|{store.Profile}|{key}");
        string v = Encrypt(new JsonObject { ["t"] = t, ["p"] = store.Profile, ["k"] = key, ["d"] = d }.ToJsonString());
        store.Pending[h] = new PendingRow(ts, v);
        // Stamping SyncMeta with the local time makes Apply skip the server's echo of this row,
        // since its ts is not newer.
        store.SyncMeta[h] = ts;     // jouw eigen echo hoef je niet opnieuw binnen te halen
        Dirty = true;
    }

    /// <summary>Verstuurt de wachtrij, haalt wat er bij de server nieuw is op en past dat in.
    /// Geeft terug of er iets veranderd is wat zichtbaar moet worden. Fouten negeren we: opnieuw proberen kan altijd.</summary>
    public async Task<bool> Flush()
    {
        if (!On) return false;
        bool changed = false;
        try
        {
            bool more = true;
            while (more)
            {
                var up = store.Pending.Take(500).ToList();
                var body = new JsonObject
                {
                    ["since"] = store.SyncSince,
                    ["rows"] = new JsonArray(up.Select(p => (JsonNode)new JsonObject { ["k"] = p.Key, ["ts"] = p.Value.Ts, ["v"] = p.Value.V }).ToArray())
                };
                var req = new HttpRequestMessage(HttpMethod.Post, store.SyncUrl) { Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json") };
                req.Headers.Add("X-Sync-Account", store.SyncAccount);
                req.Headers.Add("X-Sync-Secret", store.SyncSecret);
                var resp = await Http.SendAsync(req);
                if (!resp.IsSuccessStatusCode) return changed;
                var doc = JsonNode.Parse(await resp.Content.ReadAsStringAsync())!;
                // Rows are removed only if their ts is unchanged; a change made during the await
                // keeps its newer row for the next round.
                foreach (var (h, p) in up)
                    if (store.Pending.TryGetValue(h, out var cur) && cur.Ts == p.Ts) store.Pending.Remove(h);   // pas weg als er in de tussentijd niets nieuws bij kwam
                foreach (var n in doc["rows"]!.AsArray())
                {
                    // SyncSince is advanced per row even when Apply rejects it, so rows with an
                    // unreadable secret or another profile are not fetched again.
                    store.SyncSince = Math.Max(store.SyncSince, n!["seq"]!.GetValue<long>());
                    changed |= Apply(n["k"]!.GetValue<string>(), n["ts"]!.GetValue<long>(), n["v"]!.GetValue<string>());
                }
                // A full batch of 500 means Pending may hold more, so another round runs even when
                // the server reports nothing more.
                more = doc["more"]?.GetValue<bool>() == true || up.Count == 500;
            }
            // Only reached after a complete run; an HTTP error returns early without saving, and
            // the removed rows stay removed only in memory.
            Dirty = store.Pending.Count > 0;
            store.Save();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException) { }
        return changed;
    }

    /// <summary>Past een binnengehaalde rij toe; de nieuwste ts per rij wint, en dat komt ook uit op meerdere apparaten tegelijk goed.</summary>
    bool Apply(string hk, long ts, string v)
    {
        // Last write wins per row id; an equal ts counts as already seen, so replays and
        // duplicates change nothing.
        if (store.SyncMeta.TryGetValue(hk, out var cur) && cur >= ts) return false;
        // The ts is recorded before decrypting, so a row that fails to decrypt or belongs to
        // another profile is still marked as seen.
        store.SyncMeta[hk] = ts;
        JsonNode j;
        try { j = JsonNode.Parse(Decrypt(v))!; }
        catch (System.Security.Cryptography.CryptographicException) { return false; }   // hoort bij een andere geheime code van dit account
        if (j["p"]!.GetValue<int>() != store.Profile) return false;
        string t = j["t"]!.GetValue<string>(), k = j["k"]!.GetValue<string>();
        var d = j["d"]!; bool on = d["on"]?.GetValue<bool>() == true;
        switch (t)
        {
            case "vodpos": store.Positions[k] = new(d["pos"]!.GetValue<long>(), d["dur"]!.GetValue<long>(), ts, d["type"]!.GetValue<string>(), d["sid"]!.GetValue<string>()); break;
            // Remove-then-insert moves an entry to the front and never leaves duplicates.
            case "mylist": store.MyList.Remove(k); if (on) store.MyList.Insert(0, k); break;
            case "fav": if (on) store.Favs.Add(k); else store.Favs.Remove(k); break;
            case "history": store.History[k] = ts; break;
            default: return false;
        }
        return true;
    }

    string Hmac(string s) => Convert.ToHexString(System.Security.Cryptography.HMACSHA256.HashData(mac, Encoding.UTF8.GetBytes(s))).ToLowerInvariant();

    string Encrypt(string s)
    {
        var pt = Encoding.UTF8.GetBytes(s);
        // Layout is nonce (12) + ciphertext (same length as plaintext) + tag (16); a 10-byte
        // plaintext gives 38 bytes before Base64.
        var buf = new byte[12 + pt.Length + 16];
        System.Security.Cryptography.RandomNumberGenerator.Fill(buf.AsSpan(0, 12));   // willekeurige nonce van 12 bytes per bericht
        using var g = new System.Security.Cryptography.AesGcm(enc, 16);
        g.Encrypt(buf.AsSpan(0, 12), pt, buf.AsSpan(12, pt.Length), buf.AsSpan(12 + pt.Length));
        return Convert.ToBase64String(buf);
    }

    string Decrypt(string v)
    {
        var buf = Convert.FromBase64String(v);
        // 28 is nonce plus tag; anything shorter cannot hold a tag and is treated like a wrong
        // key.
        if (buf.Length < 28) throw new System.Security.Cryptography.CryptographicException("te kort");
        var pt = new byte[buf.Length - 28];
        using var g = new System.Security.Cryptography.AesGcm(enc, 16);
        g.Decrypt(buf.AsSpan(0, 12), buf.AsSpan(12, pt.Length), buf.AsSpan(buf.Length - 16), pt);
        return Encoding.UTF8.GetString(pt);
    }
}
