using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Security.Cryptography;

namespace Alletia;

// One resume point: where playback stopped + the known length. Stamped at write time
// so cross-device sync can pick the most recent.
internal record Position(long Pos, long Dur, long Ts, string Type = "", string Sid = "");

// Named line-up group (tv_groups): fixed ids with a renameable display title.
internal record NamedId(string Id, string Name);

// Watch reminder (reminders): programme start + titles.
internal record Reminder(string ChannelId, string Channel, DateTime Start, string Title);

// vod_pending dataset: ts is the local push stamp, v the raw value replayed on the next push.
internal record PendingRow(long Ts, string V);

// Local JSON store, encrypted for the current user. Lives in %APPDATA%\ALLETIA.
internal sealed class Store
{
    private static readonly string File = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALLETIA", "alletia.dat");

    public string Tv { get; set; } = "";
    public int Profile { get; set; }
    public long SyncSince { get; set; }
    public string Key { get; set; } = "";          // TV pairing key
    public List<Playlist> Playlists { get; set; } = [];
    // Resume points keyed by item; the Position value carries where playback stopped,
    // the known length and a `ts` stamp so a newer copy wins in the merge.
    public Dictionary<string, Position> Positions { get; set; } = new();
    public List<string> MyList { get; set; } = []; // favorites (TV-side)
    public HashSet<string> Favs { get; set; } = []; // movie/series favorites
    public Dictionary<string, long> History { get; set; } = new(); // key -> ms
    public bool SubsOn { get; set; }
    public int VodSort { get; set; }
    public string SyncUrl { get; set; } = "";
    public string SyncAccount { get; set; } = "";
    public string SyncSecret { get; set; } = "";
    public string Background { get; set; } = "";   // custom background image path
    public string Accent { get; set; } = "";       // accent hex override (empty = default)
    public string Selection { get; set; } = "";    // highlight hex override (empty = default)
    public bool LastOnStart { get; set; }
    public string LastCh { get; set; } = "";      // key of the last live channel played, for LastOnStart
    public bool RailSmall { get; set; }
    public bool CloseToTray { get; set; }
    public int Buffer { get; set; }                // cache seconds
    public bool Passthrough { get; set; }          // audio passthrough
    public bool SearchFavFirst { get; set; }
    public int RemBefore { get; set; }             // reminder lead time, minutes
    public int RecPre { get; set; }                // recording minutes before guide start
    public bool RecSmall { get; set; }             // minimize to tray while recording
    public int RecPost { get; set; }               // recording minutes after guide end
    public bool HwDec { get; set; } = true;
    public string Langs { get; set; } = "nl,dut,nld,en,eng";
    public bool AutoNext { get; set; } = true;     // series: jump to next episode on finish
    public List<Reminder> Reminders { get; set; } = []; // upcoming guide reminders
    public List<string> GroupOrder { get; set; } = []; // custom channel-group order (ids)
    public Dictionary<string, List<string>> ChanOrder { get; set; } = []; // group -> channel_order
    public List<NamedId> TvGroups { get; set; } = [];  // named line-up groups (tv_groups)
    public Dictionary<string, List<string>> TvOrders { get; set; } = []; // line-up -> ordered channel ids (tv_ch_order)
    public HashSet<string> HiddenCh { get; set; } = []; // hidden guide channels (tv_hidden_ch)
    public Dictionary<string, string> RenamedCh { get; set; } = []; // channel-id -> rename (tv_renamed_ch)
    public Dictionary<string, string> MyNames { get; set; } = []; // line-up id -> title (tv_group_names)
    public Dictionary<string, List<NamedId>> TvVod { get; set; } = []; // vod group -> ordered cats (tv_vod_order)
    public bool GuideNumbers { get; set; } = true;
    public bool GuideLogos { get; set; } = true;
    public List<Job> Jobs { get; set; } = [];      // downloads
    public string DownloadDir { get; set; } = "";      // extra library dir
    public string PinHash { get; set; } = "";          // parental PIN hash
    public bool ParentalOn { get; set; }               // parental control switched on
    public HashSet<string> Blocked { get; set; } = []; // lowercased adult categories
    public bool DlSubs { get; set; } = true;           // fetch external subtitle per download
    public string RecordDir { get; set; } = "";        // separate timeshift directory (empty = DownloadDir)
    public string RecFormat { get; set; } = "mkv";     // timeshift remux container
    public bool RecSubs { get; set; } = true;          // external subtitle per recording
    public Dictionary<string, double> Widths { get; set; } = []; // rail widths in DIPs
    // Cross-device cache mirrors.
    public Dictionary<string, VodItem> Meta { get; set; } = [];          // enriched metadata
    public Dictionary<string, long> SyncMeta { get; set; } = [];       // dataset -> last push/pull stamp
    public Dictionary<string, PendingRow> Pending { get; set; } = []; // not-yet-pushed rows (vod_pending)

    public static Store Load(string? path = null)
    {
        try
        {
            // The file can only be decrypted by the same Windows user who wrote it. A missing file
            // or folder yields defaults, while a corrupt file or one from another user throws from
            // here.
            var json = ProtectedData.Unprotect(System.IO.File.ReadAllBytes(path ?? File), null,
                DataProtectionScope.CurrentUser);
            // A JSON null document deserializes to null, and this falls back to a fresh Store.
            return JsonSerializer.Deserialize<Store>(json) ?? new Store();
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { return new Store(); }
    }

    public void Save(string? path = null)
    {
        path ??= File;
        // GetDirectoryName returns null for a root path, so the path must include a folder.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var json = JsonSerializer.SerializeToUtf8Bytes(this);
        var protectedBytes = ProtectedData.Protect(json, null, DataProtectionScope.CurrentUser);
        // The data is written to a side file and then moved over the target, so a crash mid-write
        // leaves the previous alletia.dat intact.
        var tmp = path + ".tmp";
        System.IO.File.WriteAllBytes(tmp, protectedBytes);
        System.IO.File.Move(tmp, path, overwrite: true);
    }

    // Change notification: dataset, key and the row to push.
    [JsonIgnore] public Action<string, string, JsonObject>? Changed;

    // Record a resume point; a freshly started or finished item (< 30 s or within 60 s of the end)
    // is stored at position 0.
    public void SavePosition(string key, string type, string sid, long pos, long dur)
    {
        // Both thresholds are in milliseconds: under 30 s counts as just started and within the
        // last 60 s counts as finished. With dur 2,700,000 (45 min), any pos above 2,640,000
        // resets to 0. When dur is 0 or negative only the 30 s rule applies.
        var finished = pos < 30_000 || (dur > 0 && pos > dur - 60_000);
        var val = finished ? 0 : pos;
        // The stamp is the local wall clock at write time, and Merge compares these stamps across
        // devices, so the newest write wins regardless of playback position.
        Positions[key] = new Position(val, Math.Max(dur, 0), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), type, sid);
        // The pushed row carries no ts, and a negative duration is clamped to 0 both here and in
        // the stored Position.
        Changed?.Invoke("vodpos", key, new JsonObject { ["type"] = type, ["sid"] = sid, ["pos"] = val, ["dur"] = Math.Max(dur, 0) });
    }

    public void SetFav(string key, bool on)
    {
        // HashSet Add and Remove ignore duplicates and missing keys, yet Changed still fires on
        // every call.
        if (on) Favs.Add(key); else Favs.Remove(key);
        Changed?.Invoke("fav", key, new JsonObject { ["on"] = on });
    }

    public void AddHistory(string key)
    {
        // Re-adding a key only refreshes its timestamp, so History holds one entry per key with
        // the latest view time.
        History[key] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        Changed?.Invoke("history", key, new JsonObject());
    }

    public void SetMyList(string key, bool on)
    {
        // Remove then Insert at 0 keeps each key at most once and moves a re-added key to the
        // front. Removing a key that is absent does nothing.
        MyList.Remove(key);
        if (on) MyList.Insert(0, key);
        Changed?.Invoke("mylist", key, new JsonObject { ["on"] = on });
    }

    /// <summary>
    /// Returns 0 for unknown keys as well as for items saved as just started or finished, so
    /// callers cannot tell the two apart.
    /// </summary>
    public long Resume(string key) => Positions.TryGetValue(key, out var e) ? e.Pos : 0;

    // Apply cross-device position entries, keeping the newer copy per key.
    public void Merge(IEnumerable<(string key, Position p)> tv)
    {
        // A strictly newer stamp is needed to replace an entry, so on equal ts the local copy
        // stays. Merged entries do not raise Changed, so pulled rows are not pushed back.
        foreach (var (k, p) in tv)
            if (!Positions.TryGetValue(k, out var cur) || p.Ts > cur.Ts) Positions[k] = p;
    }

    // Forget the TV pairing and the sync account it gave; the TV's address and the playlist stay.
    public void Unpair() { Key = ""; SyncUrl = SyncAccount = SyncSecret = ""; Pending.Clear(); }

    // My list titles per kind: "vm" films, "vs" series (keys are "m:" or "s:" plus the sid).
    [JsonIgnore] public Dictionary<string, int> Counts => MyList.Where(k => k.Length > 2).GroupBy(k => "v" + k[..1]).ToDictionary(g => g.Key, g => g.Count());

    // How far an item was watched, 0..1, from its resume point.
    public double Progress(string key) => Positions.TryGetValue(key, out var p) && p.Dur > 0 ? (double)p.Pos / p.Dur : 0;
}
