using System.IO;
using System.Linq;
using System.Net.Http;
using System.Xml;
namespace Alletia;

/// XMLTV guide, cached on disk for 12 hours; programmes are matched on the channel's `EpgId`.
sealed class Epg
{
	static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };
	static readonly string Cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ALLETIA", "epg.xml");

	Dictionary<string, List<Prog>> progs = [];
	public bool Ready { get; private set; }

	/// Verwijdert de EPG-cache, zodat de volgende Load opnieuw downloadt.
	public static void Forget() { try { File.Delete(Cache); } catch (IOException) { } }
	public List<Prog> For(Channel c) => progs.TryGetValue(c.EpgId, out var l) ? l : [];

	/// EPG-zoeken: alle woorden moeten in de titel staan; komende programma's, plus eerdere binnen het archief van de zender.
	public List<(Channel Ch, Prog P)> Search(string q, IEnumerable<Channel> channels, int max = 60)
	{
		var words = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
		var now = DateTime.Now;
		var outp = new List<(Channel, Prog)>();
		var seen = new HashSet<string>();
		foreach (var c in channels)
		{
			// Channels sharing an EpgId would list the same programmes twice; only the first
			// channel with that id is searched.
			if (!seen.Add(c.EpgId)) continue;
			foreach (var p in For(c))
				if ((p.Stop > now || (c.ArchiveDays > 0 && p.Start >= now.AddDays(-c.ArchiveDays))) && words.All(w => p.Title.Contains(w, StringComparison.OrdinalIgnoreCase)))
				{ outp.Add((c, p)); if (outp.Count >= max) return outp; }
		}
		return outp;
	}

	/// Currently showing.
	public Prog? Now(Channel c) { var now = DateTime.Now; return For(c).FirstOrDefault(p => p.Start <= now && p.Stop > now); }

	public async Task Load(string url, IEnumerable<Channel> channels, int archiveDays)
	{
		// Cache age is compared in UTC so a clock change between runs does not shorten or stretch
		// the 12-hour window.
		if (!File.Exists(Cache) || File.GetLastWriteTimeUtc(Cache) < DateTime.UtcNow.AddHours(-12))
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Cache)!);
			using (var r = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
			{
				r.EnsureSuccessStatusCode();
				// Download goes to a side file and is moved into place only after a full copy, so
				// a failed download never replaces a good cache.
				await using (var f = File.Create(Cache + ".tmp"))
					await r.Content.CopyToAsync(f);
			}
			File.Move(Cache + ".tmp", Cache, true);
		}
		var wanted = channels.Select(c => c.EpgId).Where(e => e != "").ToHashSet();
		// The window starts at local midnight archiveDays back, and at least one day back even
		// when archiveDays is zero, so earlier items of today and yesterday stay available.
		var from = DateTime.Now.Date.AddDays(-Math.Max(archiveDays, 1));
		var to = DateTime.Now.AddDays(2);
		// Parsing runs off the calling thread; progs is replaced whole, so readers see either the
		// old or the new guide.
		progs = await Task.Run(() => Parse(Cache, wanted, from, to));
		Ready = true;
	}

	static Dictionary<string, List<Prog>> Parse(string file, HashSet<string> wanted, DateTime from, DateTime to)
	{
		var dict = new Dictionary<string, List<Prog>>();
		using var fs = File.OpenRead(file);
		var magic = fs.ReadByte();
		fs.Position = 0;
		// The file may or may not be gzipped — so check the magic byte rather than the extension.
		using var gz = magic == 0x1f ? new System.IO.Compression.GZipStream(fs, System.IO.Compression.CompressionMode.Decompress) : (System.IO.Stream)fs;
		using var xr = XmlReader.Create(gz, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, IgnoreWhitespace = true });
		while (xr.ReadToFollowing("programme"))
		{
			var ch = xr.GetAttribute("channel") ?? "";
			if (!wanted.Contains(ch)) continue;
			var start = Time(xr.GetAttribute("start")); var stop = Time(xr.GetAttribute("stop"));
			// Missing or short times parse as DateTime.MinValue; such a stop lands before from and
			// the entry is skipped.
			if (stop < from || start > to) continue;
			string title = "", desc = "";
			using (var sub = xr.ReadSubtree())
			{
				sub.Read();
				while (!sub.EOF)
				{
					// Only the first title and desc are kept; further elements of the same name
					// are stepped over.
					if (sub.NodeType == XmlNodeType.Element && sub.Name == "title" && title == "") title = sub.ReadElementContentAsString();
					else if (sub.NodeType == XmlNodeType.Element && sub.Name == "desc" && desc == "") desc = sub.ReadElementContentAsString();
					else sub.Read();
				}
			}
			if (!dict.TryGetValue(ch, out var l)) dict[ch] = l = [];
			l.Add(new Prog(start, stop, title, desc));
		}
		foreach (var k in dict.Keys.ToList()) dict[k] = Clean(dict[k]);
		return dict;
	}

	/// Sorts by start (longest first on equal start) and drops empty entries. An overlapping entry with
	/// the same title, or overlapping at least half of the shorter one, is dropped; otherwise the previous
	/// entry is cut off where the next one starts.
	public static List<Prog> Clean(List<Prog> l)
	{
		// Longest first on equal start: the long entry is kept and the shorter one overlaps it
		// fully, so it is dropped.
		l.Sort((a, b) => a.Start != b.Start ? a.Start.CompareTo(b.Start) : b.Stop.CompareTo(a.Stop));
		var res = new List<Prog>(l.Count);
		foreach (var p in l)
		{
			if (p.Stop <= p.Start) continue;
			if (res.Count > 0 && p.Start < res[^1].Stop)
			{
				var prev = res[^1];
				// Example: prev 20:00–21:00, p 20:50–21:30: overlap 10 min, shorter 40 min, 10 <
				// 20, so prev is cut to 20:50.
				var ov = (Min(prev.Stop, p.Stop) - p.Start).TotalMinutes;
				var shortest = Math.Min((prev.Stop - prev.Start).TotalMinutes, (p.Stop - p.Start).TotalMinutes);
				// Only the last kept entry is compared, so overlaps are resolved pairwise in start
				// order.
				if (string.Equals(prev.Title.Trim(), p.Title.Trim(), StringComparison.OrdinalIgnoreCase) || ov >= shortest / 2) continue;
				res[^1] = prev with { Stop = p.Start };
			}
			res.Add(p);
		}
		return res;
	}

	static DateTime Min(DateTime a, DateTime b) => a < b ? a : b;

	/// "yyyyMMddHHmmss +0200" → lokale tijd.
	public static DateTime Time(string? s)
	{
		if (string.IsNullOrEmpty(s) || s.Length < 14) return DateTime.MinValue;
		var d = DateTime.ParseExact(s[..14], "yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
		// Without a full offset the time is taken as UTC; "+0200" gives 2 h, and the sign applies
		// to both hours and minutes.
		string off = s.Length >= 20 ? s[15..20] : "+0000";
		var o = new TimeSpan(int.Parse(off[1..3]), int.Parse(off[3..5]), 0) * (off[0] == '-' ? -1 : 1);
		return new DateTimeOffset(d, o).LocalDateTime;
	}
}
