// Stand-in for the Sharpcaster NuGet package (not served here) and the device it drives. There is
// no Cast protocol: the client works on the receiver object itself, which does what a receiver
// does with what it is told. On LoadAsync it fetches the content URL (and an active text track)
// over HTTP, as a device would from the program's server, and keeps a MediaStatus that play,
// pause, seek and stop change.
namespace Sharpcaster
{
    using Sharpcaster.Channels;
    using Sharpcaster.Models;

    public class ChromecastClient
    {
        ChromecastReceiver? receiver;
        public MediaChannel MediaChannel => receiver?.Media ?? throw new InvalidOperationException("Not connected");

        public Task ConnectChromecast(ChromecastReceiver r) { receiver = r; return Task.CompletedTask; }
        public Task LaunchApplicationAsync(string appId, bool joinExisting) => Task.CompletedTask;
        public Task DisconnectAsync() { receiver = null; return Task.CompletedTask; }
    }
}

namespace Sharpcaster.Channels
{
    using Sharpcaster.Models;
    using Sharpcaster.Models.Media;

    public class MediaChannel
    {
        static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
        readonly ChromecastReceiver device;
        Media? media;
        PlayerStateType state = PlayerStateType.Idle;
        double at;                      // seconds, at the moment 'since'
        DateTime since = DateTime.UtcNow;
        double volume = 1;

        internal MediaChannel(ChromecastReceiver device) => this.device = device;

        public async Task<MediaStatus> LoadAsync(Media m, bool autoPlay, params int[] activeTrackIds)
        {
            // A device asks for the start of the media, then for the active text track.
            await device.Get(m.ContentUrl, "bytes=0-");
            foreach (var t in m.Tracks ?? [])
                if (activeTrackIds.Contains(t.TrackId) && t.TrackContentId is { } url) await device.Get(url, null);
            media = m;
            Set(autoPlay ? PlayerStateType.Playing : PlayerStateType.Paused, 0);
            return Status()!;
        }
        public Task<MediaStatus?> GetMediaStatusAsync() => Task.FromResult(Status());
        public Task<MediaStatus> PlayAsync() => Task.FromResult(Set(PlayerStateType.Playing, Now()));
        public Task<MediaStatus> PauseAsync() => Task.FromResult(Set(PlayerStateType.Paused, Now()));
        public Task<MediaStatus> SeekAsync(double seconds) => Task.FromResult(Set(state, seconds));
        public Task<MediaStatus> StopAsync() { var s = Set(PlayerStateType.Idle, Now()); media = null; return Task.FromResult(s); }
        public Task SetVolumeAsync(double level) { volume = level; return Task.CompletedTask; }

        double Now() => state == PlayerStateType.Playing ? at + (DateTime.UtcNow - since).TotalSeconds : at;

        MediaStatus Set(PlayerStateType s, double time)
        {
            if (media == null) throw new InvalidOperationException("No media loaded");
            (state, at, since) = (s, time, DateTime.UtcNow);
            return Status()!;
        }

        MediaStatus? Status() => media == null ? null : device.Status = new MediaStatus { Media = media, PlayerState = state, CurrentTime = Now() };
    }
}
