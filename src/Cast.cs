/*
 * Casts a playlist item to a Chromecast and serves the media itself over a small HTTP server on a
 * port the system picks. Open connects to the device, launches the receiver and starts the accept
 * loop. Play then sets source and vtt, which every later request reads, and hands the device URLs
 * under a random token path. Local files are sent with Range support, and remote http files are
 * proxied with their Range header forwarded. Live and .ts streams are remuxed by ffmpeg into
 * fragmented mp4 and piped to the socket. Subtitles are converted to WebVTT and served from
 * memory. Status caches the last media status the device returned.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Sharpcaster;
using Sharpcaster.Models;
using Sharpcaster.Models.Media;

namespace Alletia;

sealed class Cast : IDisposable
{
    /// <summary>
    /// Holds the device connection, the listener and at most one ffmpeg process; Dispose stops the
    /// listener, which ends Serve's accept loop, and kills ffmpeg.
    /// </summary>
    readonly ChromecastClient client = new();
    /// <summary>
    /// Port 0 lets the system choose a free port, and IPAddress.Any accepts connections on every
    /// adapter.
    /// </summary>
    readonly TcpListener server = new(System.Net.IPAddress.Any, 0);
    /// <summary>
    /// Handle answers 404 to any path that does not begin with /token/.
    /// </summary>
    readonly string token = Guid.NewGuid().ToString("N");
    /// <summary>
    /// root is the base URL that Open builds; source and vtt are set by Play and read by every
    /// request that follows.
    /// </summary>
    string root = "", source = "", vtt = "";
    /// <summary>
    /// The ffmpeg process of the latest live request; a new live request replaces it.
    /// </summary>
    System.Diagnostics.Process? ff;
    public string Name { get; private init; } = "";
    public MediaStatus? Status { get; private set; }

    /// <summary>
    /// Discovery runs for four seconds, and the receivers are sorted by name.
    /// </summary>
    public static async Task<List<ChromecastReceiver>> Find() =>
        [.. (await new ChromecastLocator().FindReceiversAsync(null, null, TimeSpan.FromSeconds(4)))
            .OrderBy(r => r.Name)];

    public static async Task<Cast> Open(ChromecastReceiver r)
    {
        var c = new Cast { Name = r.Name };
        await c.client.ConnectChromecast(r);
        await c.client.LaunchApplicationAsync("CC1AD845", false);   // de Default Media Receiver

        // Vooraf kiezen: het LAN-adres van de route naar dit apparaat — niet het eerste dat
        // Windows toevallig opnoemt (dat is vaak een VPN of virtuele adapter) — en als
        // poort vraagt het systeem zelf om een vrije.
        using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
        {
            socket.Connect(r.DeviceUri.Host, r.Port);           // UDP: er gaat niets uit, maar Windows kiest de adapter
            c.server.Start();
            // Joins the local address that the UDP socket was given, the listener's port and the
            // token into the base of every URL handed to the device.
            c.root = $"http://{((System.Net.IPEndPoint)socket.LocalEndPoint!).Address}:{((System.Net.IPEndPoint)c.server.LocalEndpoint).Port}/{c.token}/";
        }
        // Not awaited: the accept loop runs on until Dispose stops the listener.
        c.Serve();
        return c;
    }

    // Live, of een .ts-stream: die gaat via ffmpeg naar het apparaat.
    public static bool IsLive(PlayItem it) => it.Live || it.Url.EndsWith(".ts", StringComparison.OrdinalIgnoreCase);

    public async Task Play(PlayItem it, string? subtitle, double startSec)
    {
        var live = IsLive(it);
        if (live && !File.Exists(Update.FfmpegFile)) await Update.GetFfmpeg();
        source = it.Url;
        // The subtitle is fetched and converted before LoadAsync, because sub.vtt must be ready
        // once the device asks for it.
        vtt = subtitle is null ? "" : Vtt(await Http.GetStringAsync(subtitle));
        var media = new Media
        {
            ContentUrl = root + (live ? "live.mp4" : "vod?" + Environment.TickCount64),
            ContentType = !live && it.Url.EndsWith(".mkv", StringComparison.OrdinalIgnoreCase) ? "video/x-matroska" : "video/mp4",
            StreamType = live ? StreamType.Live : StreamType.Buffered,
            Metadata = new() { Title = it.Title },
            Tracks = vtt == "" ? null : [new Track { TrackId = 1, Type = TrackType.TEXT, Subtype = TextTrackType.SUBTITLES, Name = "Ondertitel", TrackContentId = root + "sub.vtt", TrackContentType = "text/vtt" }],
        };
        // Active track id 1 turns the subtitle track on at load; with no subtitle, no track is
        // active.
        Status = await client.MediaChannel.LoadAsync(media, true, vtt == "" ? [] : [1]);
        // Live streams are never seeked, and a start of one second or less plays from the
        // beginning.
        if (startSec > 1 && !live)
            Status = await client.MediaChannel.SeekAsync(startSec);
    }

    public async Task Refresh()
    {
        // A null reply keeps the last status, and errors are swallowed so polling never throws.
        try { Status = await client.MediaChannel.GetMediaStatusAsync() ?? Status; }
        catch { }
    }
    public bool Paused => Status?.PlayerState.ToString().Equals("PAUSED", StringComparison.OrdinalIgnoreCase) == true;
    public double Position => Status?.CurrentTime ?? 0;
    public double Duration => Status?.Media?.Duration ?? 0;

    public async Task Pause(bool pause) => Status = pause ? await client.MediaChannel.PauseAsync() : await client.MediaChannel.PlayAsync();
    /// <summary>
    /// The volume is clamped to 0..1, so for example 1.3 becomes 1.
    /// </summary>
    public async Task Volume(double v) { try { await client.MediaChannel.SetVolumeAsync(Math.Clamp(v, 0.0, 1)); } catch { } }
    public async Task Seek(double s)   => Status = await client.MediaChannel.SeekAsync(Math.Max(0, s));
    public async Task Stop()
    {
        try { await client.MediaChannel.StopAsync(); await client.DisconnectAsync(); }
        catch { }
        // Runs even when stopping or disconnecting fails.
        Dispose();
    }
    public void Dispose() { server.Stop(); Kill(); }
    /// <summary>
    /// Setting ff to null makes a second Kill do nothing.
    /// </summary>
    void Kill() { try { ff?.Kill(); } catch { } ff = null; }

    // SRT-tijdstempels hebben een komma voor de milliseconden; WebVTT wil een punt.
    public static string Vtt(string s)
    {
        // The BOM is removed first so that a WebVTT file is still recognised by its header.
        s = s.TrimStart('\uFEFF');
        return s.StartsWith("WEBVTT") ? s
            : "WEBVTT\n\n" + Regex.Replace(s.Replace("\r\n", "\n"), @"(\d{2}:\d{2}:\d{2}),(\d{3})", "$1.$2");
    }

    async Task Serve()
    {
        for (;;)
        {
            TcpClient c;
            // Accept throws once the listener is stopped, and that ends the loop.
            try { c = await server.AcceptTcpClientAsync(); } catch { break; }
            // Not awaited, so connections are handled at the same time.
            Handle(c);
        }
    }

    async Task Handle(TcpClient c)
    {
        using var conn = c;
        try
        {
            var s = c.GetStream();
            var head = new StringBuilder();
            var b = new byte[1];                                // lezen tot de LEGE regel: zo blijft de Range-koptekst bij
            // Reading one byte at a time stops exactly at the blank line, so no body bytes are
            // consumed; the header is capped at 16384 characters and the loop also stops at end of
            // stream.
            while (!head.ToString().EndsWith("\r\n\r\n") && head.Length < 16384 && await s.ReadAsync(b) == 1)
                head.Append((char)b[0]);
            var lines = head.ToString().Split("\r\n");
            var req = lines[0].Split(' ');
            if (req.Length < 2 || !req[1].StartsWith("/" + token + "/"))
            { await Reply(s, "404 Not Found", ""); return; }

            var method = req[0];
            // Removes the leading "/", the token and the "/" that follows.
            var path = req[1][(token.Length + 2)..];
            // [6..] skips "Range:" and keeps the value, such as "bytes=0-".
            var range = lines.FirstOrDefault(l => l.StartsWith("Range:", StringComparison.OrdinalIgnoreCase))?[6..].Trim();

            if (method == "OPTIONS")
            {
                // Answers a CORS preflight with no body.
                await Reply(s, "204 No Content", "Access-Control-Allow-Headers: *\r\n");
                return;
            }

            if (path == "sub.vtt")
            {
                var body = Encoding.UTF8.GetBytes(vtt ?? "");
                await Reply(s, "200 OK", $"Content-Type: text/vtt; charset=utf-8\r\nContent-Length: {body.Length}\r\n");
                if (method != "HEAD") await s.WriteAsync(body);   // HEAD is geldig — zonder lichaam, wel met de lengte
                return;
            }

            // Bestand vanaf schijf, met Range-antwoord zodat het Cast-apparaat kan spoelen.
            if (path.StartsWith("vod") && !source!.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            { await SendFile(s, method, range); return; }

            if (path.StartsWith("vod"))
            {
                using var req2 = new HttpRequestMessage(method == "HEAD" ? HttpMethod.Head : HttpMethod.Get, source);
                if (range is not null) req2.Headers.TryAddWithoutValidation("Range", range);
                // ResponseHeadersRead lets the body stream to the device while it downloads
                // instead of being buffered first.
                using var r = await Http.SendAsync(req2, HttpCompletionOption.ResponseHeadersRead);
                var h = "Accept-Ranges: bytes\r\nContent-Type: " + (r.Content.Headers.ContentType?.MediaType ?? "video/mp4") + "\r\n";
                if (r.Content.Headers.ContentLength is { } l) h += $"Content-Length: {l}\r\n";
                if (r.Content.Headers.ContentRange is { } cr) h += $"Content-Range: {cr}\r\n";
                // The upstream status is passed through, for example 206 Partial Content with its
                // Content-Range.
                await Reply(s, $"{(int)r.StatusCode} {r.ReasonPhrase}", h);
                if (method != "HEAD") await r.Content.CopyToAsync(s);
                return;
            }

            if (path == "live.mp4")
            {
                await Reply(s, "200 OK", "Content-Type: video/mp4\r\n");   // géén Content-Length: het gaat tot de stream afloopt
                if (method == "HEAD") return;
                // Ends any earlier ffmpeg so that only one runs at a time.
                Kill();
                // Video ongewijzigd door, audio naar AAC, als gefragmenteerde mp4 naar stdout.
                ff = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Update.FfmpegFile) { ArgumentList = { "-hide_banner", "-loglevel", "error",
                    "-i", source!, "-map", "0:v:0", "-map", "0:a:0?",
                    "-c:v", "copy", "-c:a", "aac", "-b:a", "192k", "-f", "mp4",
                    "-movflags", "frag_keyframe+empty_moov+default_base_moof", "pipe:1" },
                    /* stderr wordt leeggelezen: een volle pijp bevriest ffmpeg */
                    RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true});
                // Keeps this request's process, because a later live request may replace ff while
                // this one is still copying.
                var p = ff!;
                // Not awaited; it only drains stderr.
                p.StandardError.ReadToEndAsync();
                try { await p.StandardOutput.BaseStream.CopyToAsync(s); }
                finally { if (ReferenceEquals(ff, p)) Kill(); else try { p.Kill(); } catch { } }
                return;
            }

            await Reply(s, "404 Not Found", "");
        }
        catch { }
    }

    async Task SendFile(Stream s, string method, string? range)
    {
        await using var f = File.OpenRead(source!);
        var size = f.Length;
        long from = 0, to = size - 1;
        var m = Regex.Match(range ?? "", @"bytes=(\d+)-(\d*)");
        // For example, with size 1000: "bytes=100-" gives 100–999, a length of 900 and
        // Content-Range bytes 100-999/1000, and "bytes=100-5000" is cut to 999. A suffix range
        // such as "bytes=-500" does not match, so the whole file is sent with 200.
        if (m.Success) { from = Math.Min(long.Parse(m.Groups[1].Value), size); if (m.Groups[2].Value != "") to = Math.Min(to, long.Parse(m.Groups[2].Value)); }
        var type = source!.EndsWith(".mkv", StringComparison.OrdinalIgnoreCase) ? "video/x-matroska" : "video/mp4";
        await Reply(s, m.Success ? "206 Partial Content" : "200 OK",
            $"Accept-Ranges: bytes\r\nContent-Type: {type}\r\nContent-Length: {Math.Max(0, to - from + 1)}\r\n" +
            (m.Success ? $"Content-Range: bytes {from}-{to}/{size}\r\n" : ""));
        if (method == "HEAD") return;
        f.Position = from;
        var buf = new byte[65536];
        for (var left = to - from + 1; left > 0; )
        {
            // The length fits in an int because it is capped at the buffer size, and a read of 0
            // ends the loop early.
            var n = await f.ReadAsync(buf.AsMemory(0, (int)Math.Min(buf.Length, left)));
            if (n == 0) break;
            await s.WriteAsync(buf.AsMemory(0, n));
            left -= n;
        }
    }

    /// <summary>
    /// Writes the status line, the CORS and close headers, the extra headers and the blank line;
    /// each connection serves a single request.
    /// </summary>
    static Task Reply(Stream s, string status, string headers) =>
        s.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nAccess-Control-Allow-Origin: *\r\nConnection: close\r\n{headers}\r\n")).AsTask();

    /// <summary>
    /// No timeout, so proxied bodies that stream for a long time are not cut off.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
}
