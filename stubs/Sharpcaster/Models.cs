// Stand-in for the Sharpcaster NuGet package (not served here): the receiver and the media
// messages, with the members the program uses. The receiver also keeps what the device fetched
// and its last media status, as a device would show them.
namespace Sharpcaster.Models
{
    using System.Net.Http;
    using Sharpcaster.Channels;
    using Sharpcaster.Models.Media;

    public class ChromecastReceiver
    {
        public string Name { get; set; } = "";
        public string? Model { get; set; }
        public Uri DeviceUri { get; set; } = new("http://127.0.0.1:8009/");
        public int Port { get; set; } = 8009;

        /// <summary>The answers the device got when it fetched media and tracks.</summary>
        public List<Fetched> Requests { get; } = [];
        public MediaStatus? Status { get; internal set; }
        public record Fetched(string Url, int Code, string? ContentType, string? ContentRange, byte[] Body);

        internal MediaChannel Media => media ??= new(this);
        MediaChannel? media;
        static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

        // Like a device it buffers only the start (up to 1 MB): a live stream does not end.
        internal async Task Get(string url, string? range)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            if (range != null) req.Headers.TryAddWithoutValidation("Range", range);
            using var r = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
            await using var s = await r.Content.ReadAsStreamAsync();
            var body = new MemoryStream();
            var buf = new byte[65536];
            for (int n; body.Length < 1 << 20 && (n = await s.ReadAsync(buf)) > 0; ) body.Write(buf, 0, n);
            lock (Requests)
                Requests.Add(new(url, (int)r.StatusCode, r.Content.Headers.ContentType?.ToString(), r.Content.Headers.ContentRange?.ToString(), body.ToArray()));
            r.EnsureSuccessStatusCode();
        }
    }
}

namespace Sharpcaster.Models.Media
{
    public enum StreamType { None, Buffered, Live }
    public enum TrackType { TEXT, AUDIO, VIDEO }
    public enum TextTrackType { SUBTITLES, CAPTIONS, DESCRIPTIONS, CHAPTERS, METADATA }
    public enum PlayerStateType { Idle, Buffering, Playing, Paused }

    public class Media
    {
        public string ContentUrl { get; set; } = "";
        public string ContentType { get; set; } = "";
        public StreamType StreamType { get; set; }
        public MediaMetadata? Metadata { get; set; }
        public Track[]? Tracks { get; set; }
        public double? Duration { get; set; }
    }

    public class MediaMetadata
    {
        public string? Title { get; set; }
    }

    public class Track
    {
        public int TrackId { get; set; }
        public TrackType Type { get; set; }
        public TextTrackType Subtype { get; set; }
        public string? Name { get; set; }
        public string? TrackContentId { get; set; }
        public string? TrackContentType { get; set; }
    }

    public class MediaStatus
    {
        public Media? Media { get; set; }
        public PlayerStateType PlayerState { get; set; }
        public double CurrentTime { get; set; }
    }
}
