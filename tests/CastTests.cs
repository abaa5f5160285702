/*
 * Covers SRT-to-WebVTT conversion, finding receivers from the CAST_RECEIVERS variable, serving a
 * local file and its subtitle over a token-guarded HTTP address, and the pause, seek and stop
 * commands. Each playback test builds a session with Cast.Open on a ChromecastReceiver and calls
 * Play. It then checks what the receiver recorded in its Status and its Requests list. Serve hosts
 * a subtitle for Play to fetch and convert. The environment variable and the temporary films are
 * cleaned up in finally blocks.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Sharpcaster.Models;
using Sharpcaster.Models.Media;
using Xunit;

namespace Alletia.Tests;

// Casting through the Sharpcaster stand-in: the receiver fetches what Cast serves on its own port.
public class CastTests
{
    const string Srt = "\uFEFF1\r\n00:00:01,500 --> 00:00:02,000\r\nHoi\r\n\r\n2\r\n00:01:02,345 --> 00:01:03,000\r\nDag\r\n";

    [Fact]
    public void SubtitlesBecomeWebVtt()
    {
        // Cue numbers stay, and "00:01:02,345" becomes "00:01:02.345".
        Assert.Equal("WEBVTT\n\n1\n00:00:01.500 --> 00:00:02.000\nHoi\n\n2\n00:01:02.345 --> 00:01:03.000\nDag\n", Cast.Vtt(Srt));
        // Already WebVTT: left as it is (a comma in the text stays).
        const string vtt = "WEBVTT\n\n00:00:01.000 --> 00:00:02.000\nJa, 00:00:03,000\n";
        Assert.Equal(vtt, Cast.Vtt(vtt));
    }

    [Fact]
    public async Task CastsALocalFileThroughTheTokenAddress()
    {
        var bytes = new byte[200_000];
        new Random(7).NextBytes(bytes);
        var film = Path.Combine(Path.GetTempPath(), $"cast-{Guid.NewGuid():N}.mkv");
        File.WriteAllBytes(film, bytes);
        // The entries take the form Name@host:port and are separated by "; ". Find returns them by
        // name, so Woonkamer comes first although it is listed second.
        Environment.SetEnvironmentVariable("CAST_RECEIVERS", "Zolder@127.0.0.1:8009; Woonkamer@127.0.0.1:8010");
        try
        {
            var found = await Cast.Find();
            Assert.Equal(["Woonkamer", "Zolder"], found.Select(r => r.Name));
            var r = found[0];
            using var c = await Cast.Open(r);
            // The subtitle address comes from Serve, and playback starts at position 0.
            await c.Play(new PlayItem("Film", film, "m:1", "m", "1", "", 0), Serve(Srt), 0);

            // The receiver got the film from the start as a range, and the subtitle as WebVTT.
            var media = r.Status!.Media!;
            Assert.Equal("video/x-matroska", media.ContentType);
            Assert.Equal(StreamType.Buffered, media.StreamType);
            // There are exactly two fetches, in order: the film and then the subtitle.
            Assert.Equal(2, r.Requests.Count);
            var f = r.Requests[0];
            // Even a fetch of the whole body is answered as 206 with a Content-Range of 0 to
            // length-1, here 199999 of 200000.
            Assert.Equal((206, "bytes 0-199999/200000"), (f.Code, f.ContentRange));
            Assert.Equal(bytes, f.Body);
            var s = r.Requests[1];
            // The receiver fetched the subtitle from the track id it was given, not from the Serve
            // listener.
            Assert.Equal(media.Tracks![0].TrackContentId, s.Url);
            Assert.StartsWith("text/vtt", s.ContentType);
            Assert.Equal(Cast.Vtt(Srt), Encoding.UTF8.GetString(s.Body));

            // A range in the middle, as when the receiver seeks.
            using var http = new HttpClient();
            using var req = new HttpRequestMessage(HttpMethod.Get, media.ContentUrl);
            // The HTTP range 100-199 is inclusive, so 100 bytes come back, matching the exclusive
            // C# slice bytes[100..200].
            req.Headers.Range = new(100, 199);
            using var part = await http.SendAsync(req);
            Assert.Equal(HttpStatusCode.PartialContent, part.StatusCode);
            Assert.Equal("bytes 100-199/200000", part.Content.Headers.ContentRange!.ToString());
            Assert.Equal(bytes[100..200], await part.Content.ReadAsByteArrayAsync());

            // Without the token, or with another one, nothing is served.
            var host = new Uri(media.ContentUrl).GetLeftPart(UriPartial.Authority);
            var token = new Uri(media.ContentUrl).Segments[1];
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(host + "/vod")).StatusCode);
            // A token other than the issued one gets 404 just like a missing token.
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(host + "/" + new string('0', 32) + "/vod")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync(host + "/" + token + "sub.vtt")).StatusCode);
        }
        finally
        {
            // Clearing the variable keeps these two receivers out of any later call to Find.
            Environment.SetEnvironmentVariable("CAST_RECEIVERS", null);
            File.Delete(film);
        }
    }

    [Fact]
    public async Task PauseSeekAndStopReachTheReceiver()
    {
        var film = Path.Combine(Path.GetTempPath(), $"cast-{Guid.NewGuid():N}.mp4");
        File.WriteAllBytes(film, new byte[5000]);
        try
        {
            // The receiver is built directly rather than through Find, so this test needs no
            // environment variable.
            var r = new ChromecastReceiver { Name = "Tv", DeviceUri = new("http://127.0.0.1:8009"), Port = 8009 };
            var c = await Cast.Open(r);
            // Playing from a saved position seeks there on the receiver; no subtitle, no track.
            await c.Play(new PlayItem("Film", film, "m:1", "m", "1", "", 0), null, 42);
            Assert.Null(r.Status!.Media!.Tracks);
            Assert.Single(r.Requests);
            // The range 42..43 allows for a second of playback between Play and this read.
            Assert.InRange(c.Position, 42, 43);
            Assert.False(c.Paused);

            await c.Pause(true);
            Assert.True(c.Paused);
            Assert.Equal(PlayerStateType.Paused, r.Status.PlayerState);
            // A negative seek stops at 0.
            await c.Seek(-5);
            Assert.Equal(0, c.Position);
            await c.Seek(30);
            await c.Refresh();
            Assert.Equal(30, c.Position);
            Assert.Equal(30, r.Status.CurrentTime);
            await c.Pause(false);
            Assert.Equal(PlayerStateType.Playing, r.Status.PlayerState);

            var url = r.Status.Media!.ContentUrl;
            await c.Stop();
            Assert.Equal(PlayerStateType.Idle, r.Status.PlayerState);
            // Stopping also ends the server.
            await Assert.ThrowsAnyAsync<HttpRequestException>(() => new HttpClient().GetAsync(url));
        }
        finally { File.Delete(film); }
    }

    [Fact]
    public async Task AFileThatCannotBeServedFailsThePlay()
    {
        var r = new ChromecastReceiver { Name = "Tv", DeviceUri = new("http://127.0.0.1:8009"), Port = 8009 };
        using var c = await Cast.Open(r);
        await Assert.ThrowsAnyAsync<HttpRequestException>(() =>
            c.Play(new PlayItem("Weg", Path.Combine(Path.GetTempPath(), "bestaat-niet.mp4"), "", "archive", "", "", 0), null, 0));
        Assert.Null(r.Status);
    }

    [Fact]
    public void LiveIsTheLiveFlagOrATsStream()
    {
        Assert.True(Cast.IsLive(new PlayItem("NPO 1", "http://h/live/u/p/1.m3u8", "live:1", "live", "1", "", 0, Live: true)));
        Assert.True(Cast.IsLive(new PlayItem("Terug", "http://h/timeshift/u/p/60/2024-01-01:20-00/1.TS", "", "archive", "1", "", 0)));
        Assert.False(Cast.IsLive(new PlayItem("Film", "http://h/movie/u/p/7.mkv", "m:7", "m", "7", "", 0)));
        Assert.False(Cast.IsLive(new PlayItem("Opname", @"C:\Opnames\ts-nieuws.mp4", "", "archive", "", "", 0)));
    }

    // Serves one text on 127.0.0.1 for as long as the test runs, as the provider serves subtitles.
    static string Serve(string text)
    {
        // Binding to port 0 makes the OS pick a free port. The probe is stopped at once so the
        // HttpListener can claim that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var l = new HttpListener();
        l.Prefixes.Add(url);
        l.Start();
        _ = Task.Run(async () =>
        {
            // Every request gets the same text, and the listener is never stopped, so it lives
            // until the test process ends.
            for (;;)
            {
                var ctx = await l.GetContextAsync();
                var b = Encoding.UTF8.GetBytes(text);
                ctx.Response.ContentType = "application/x-subrip";
                await ctx.Response.OutputStream.WriteAsync(b);
                ctx.Response.Close();
            }
        });
        // The listener answers any path under its prefix, so the "nl.srt" name only gives the
        // address a file name.
        return url + "nl.srt";
    }
}
