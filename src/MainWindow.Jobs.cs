/*
 * Runs the download and recording queue kept in store.Jobs over a single provider connection, and
 * builds the live TV guide page. JobsTick chooses the next job, with recordings ahead of
 * downloads, and Run streams it to disk; downloads resume with an HTTP Range request. Every Run
 * ends by calling JobsTick again, so the queue advances by itself. A finished or interrupted
 * recording goes to Convert, which calls ffmpeg through Ffmpeg and replaces the job record with
 * the converted file. The fields running, jobCts, pausing and playerOnline are shared by these
 * methods and by FreeConnection, which cancels the running job so the player can take the
 * connection.
 */
namespace Alletia;

using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

sealed partial class MainWindow : Window
{
    /// <summary>
    /// An empty setting means the default, a folder ALLETIA under the user's Videos folder.
    /// </summary>
    string DownloadDir => store.DownloadDir != "" ? store.DownloadDir : Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "ALLETIA");
    /// <summary>
    /// An empty setting puts recordings in an Opnames folder inside the download folder.
    /// </summary>
    string RecordDir => store.RecordDir != "" ? store.RecordDir : Path.Combine(DownloadDir, "Opnames");

    static string Safe(string s)
    {
        // Drop characters not allowed in file names and trailing dots, which Windows strips; at
        // most 120 characters, and "ALLETIA" when nothing remains.
        string c = string.Concat(s.Split(Path.GetInvalidFileNameChars())).Trim().TrimEnd('.');
        // Example: "Film: deel 2?" loses the colon and question mark and becomes "Film deel 2". A
        // longer name keeps only its first 120 characters.
        return c.Length > 0 ? c[..Math.Min(c.Length, 120)] : "ALLETIA";
    }

    /// <summary>Start de wachtrij: downloads mogen onderbroken zijn, opnames niet.</summary>
    void JobsAfterStart()
    {
        // A job still marked "bezig" at startup was cut off when the app closed. A download can
        // continue from the bytes already on disk, while a live recording cannot.
        foreach (var j in store.Jobs.Where(j => j.State == "bezig"))
        {
            j.State = j.Kind == "dl" ? "gepauzeerd" : "onderbroken";
        }
        // A conversion cut off by closing is started again and ends as "klaar". ToList takes a
        // snapshot because Convert later replaces the job's entry in store.Jobs.
        foreach (var j in store.Jobs.Where(j => j.State == "omzetten").ToList())
        {
            _ = Convert(j, "klaar");
        }
        JobsTick();
    }

    /// <summary>
    /// Decides what uses the connection next. It is called after start, after each added download
    /// and at the end of every Run.
    /// </summary>
    void JobsTick()
    {
        var now = DateTime.Now;
        // A planned or queued live job whose stop time has passed can no longer be recorded (Run's
        // CancelAfter would throw on the negative time left).
        foreach (var j in store.Jobs.Where(j => (j.State == "gepland" || j.Live && j.State == "wacht") && j.Stop <= now))
        {
            j.State = "gemist";
            j.Note = "ALLETIA was niet open of de verbinding was bezet.";
        }
        // Een opname die begint komt altijd eerst: die mis je anders echt.
        var rec = store.Jobs.FirstOrDefault(j => j.Kind == "rec"
            && ((j.State == "gepland" && j.Start <= now) || j.State == "wacht"));
        // A running download gives way to a due recording. Cancelling makes Run's catch mark the
        // download "gepauzeerd", and Run's final JobsTick then starts the recording.
        if (running is { Kind: "dl" } && rec != null && !playerOnline)
        {
            pausing = true;
            jobCts?.Cancel();
            return;
        }
        // Only one job runs at a time, and none runs while the player holds the connection.
        if (running != null || playerOnline)
        {
            return;
        }
        // Without a due recording, the first download that is waiting or paused runs.
        if ((rec ?? store.Jobs.FirstOrDefault(j => j.Kind == "dl" && j.State is "wacht" or "gepauzeerd")) is { } next)
        {
            _ = Run(next);
        }
    }

    /// <summary>
    /// Streams one job's URL into j.File. The outcome is stored in j.State and j.Note, then saved,
    /// and any recording is handed to Convert.
    /// </summary>
    async Task Run(Job j)
    {
        running = j;
        j.State = "bezig";
        j.Note = "";
        jobCts = new CancellationTokenSource();
        if (j.Live)
        {
            // A live job is cancelled at its stop time. The catch below counts that cancel as
            // "klaar".
            jobCts.CancelAfter(j.Stop - DateTime.Now);
        }
        var ct = jobCts.Token;
        JobsChanged(true);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(j.File)!);
            // Subtitles are fetched only when no bytes have been written yet, so a resumed
            // download does not fetch them again.
            if (j.SubFiles.Count > 0 && j.Bytes == 0)
            {
                await Subtitles(j);
            }
            // Only downloads resume from a partial file. A recording always starts from zero, and
            // FileMode.Create overwrites any old file.
            long have = j.Kind == "dl" && File.Exists(j.File)
                ? new FileInfo(j.File).Length : 0;
            using var req = new HttpRequestMessage(HttpMethod.Get, j.Url);
            if (have > 0)
            {
                req.Headers.Range = new RangeHeaderValue(have, null);
            }
            using var res = await JobHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
            res.EnsureSuccessStatusCode();
            // A server that ignores the Range header answers 200 with the whole file. Resetting
            // have makes the write below start the file over instead of appending a second copy.
            if (res.StatusCode != System.Net.HttpStatusCode.PartialContent)
            {
                have = 0;
            }
            // Example: 40 MB already on disk plus a 206 answer with Content-Length 60 MB gives a
            // Total of 100 MB. A live stream has no known total, so it stays 0.
            j.Total = j.Live ? 0 : (res.Content.Headers.ContentLength ?? 0) + have;
            await using var src = await res.Content.ReadAsStreamAsync(ct);
            await using var dst = new FileStream(j.File,
                have > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read);
            j.Bytes = have;
            var buf = new byte[64 * 1024];
            DateTime shown = DateTime.Now;
            int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                j.Bytes += n;
                // Progress is pushed to the view at most once a second, not on every 64 KB chunk.
                if ((DateTime.Now - shown).TotalSeconds >= 1)
                {
                    shown = DateTime.Now;
                    JobsChanged();
                }
            }
            // A live stream that closes normally more than 30 seconds before its stop time was
            // ended by the provider, not by the schedule.
            bool early = j.Live && DateTime.Now < j.Stop.AddSeconds(-30);
            j.State = early ? "onderbroken" : "klaar";
            if (early)
            {
                j.Note = "De provider stopte de uitzending eerder.";
            }
        }
        catch (OperationCanceledException)
        {
            // Within 5 seconds of the stop time the cancel came from CancelAfter, so the recording
            // is complete. A cancel without pausing is a user stop. A pause leaves a download
            // resumable and a recording interrupted.
            j.State = j.Live && DateTime.Now >= j.Stop.AddSeconds(-5) ? "klaar"
                : !pausing ? "gestopt" : j.Kind == "dl" ? "gepauzeerd" : "onderbroken";
            if (j.State == "onderbroken")
            {
                j.Note = "Gestopt om te kunnen kijken (één verbinding).";
            }
        }
        catch (Exception ex)
        {
            j.State = "mislukt";
            // A status code exists when EnsureSuccessStatusCode rejected the response. The code is
            // shown, for example 403.
            j.Note = ex is HttpRequestException h && h.StatusCode is { } c
                ? $"De provider weigert ({(int)c}). Speelt er al iets op de tv?"
                : "Geen verbinding met de provider.";
        }
        finally
        {
            // These are cleared before JobsTick runs, so the next job can start and the pause flag
            // does not carry over.
            running = null;
            pausing = false;
            store.Save();
            JobsChanged(true);
            if (j.State == "klaar" && j.Kind == "dl")
            {
                Status("Download klaar: " + j.Title);
            }
            // A partial recording is also converted, so what was captured ends up in the chosen
            // format.
            if (j.Kind == "rec" && j.State is "klaar" or "onderbroken" && File.Exists(j.File))
            {
                _ = Convert(j, j.State);
            }
        }
        JobsTick();
    }

    /// <summary>
    /// Ondertitels naast de video: movie.srt plus movie.mkv. Apparaten met een eigen spelertje
    /// vinden ze dan zelf; wie het bekijkt zonder ondertitels heeft er geen last van.
    /// </summary>
    async Task Subtitles(Job j)
    {
        // Subtitles go next to the video with the same name, for example movie.nl.srt beside
        // movie.mkv.
        string stem = Path.Combine(Path.GetDirectoryName(j.File)!, Path.GetFileNameWithoutExtension(j.File));
        int ok = 0, n = 0;
        foreach (var s in j.SubFiles)
        {
            try
            {
                // The extension comes from the URL path when it is 2 to 5 characters including the
                // dot, such as ".vtt". Otherwise ".srt" is used.
                string ext = Path.GetExtension(new Uri(s.Url).AbsolutePath) is var e && e is { Length: > 1 and < 6 } ? e : ".srt";
                // A subtitle without a language becomes sub1, sub2 and so on. n counts only these
                // unnamed ones.
                string path = stem + "." + (s.Lang != "" ? Safe(s.Lang) : "sub" + ++n) + ext;
                byte[] data = await JobHttp.GetByteArrayAsync(s.Url);
                await File.WriteAllBytesAsync(path, data);
                ok++;
            }
            catch (Exception) { }
        }
        j.Note = ok == j.SubFiles.Count ? $"{ok} ondertitel(s) erbij." : $"{ok} van {j.SubFiles.Count} ondertitels gelukt.";
    }

    /// <summary>
    /// Een opname komt binnen als .ts. Daarna zet ffmpeg hem om naar MP4 of MKV (-c copy),
    /// of maakt hem kleiner met H.265; lukt dat niet, dan blijft de .ts staan.
    /// </summary>
    async Task Convert(Job j, string end)
    {
        // Any format setting other than "mp4" produces MKV. The setting "ts" is handled just
        // below.
        string ext = store.RecFormat == "mp4" ? ".mp4" : ".mkv";
        // With the .ts format chosen, or a file that is not .ts, nothing is converted and the job
        // takes its end state directly.
        if (store.RecFormat == "ts" || !j.File.EndsWith(".ts", StringComparison.OrdinalIgnoreCase))
        {
            j.State = end;
            Status("Opname klaar: " + j.Title);
            return;
        }
        j.State = "omzetten";
        j.Note = store.RecSmall ? "Kleiner maken met H.265 (kan even duren)…" : "Omzetten naar " + ext[1..].ToUpper() + "…";
        // The "omzetten" state is saved before ffmpeg runs, so JobsAfterStart restarts the
        // conversion if the app closes during it.
        store.Save();
        JobsChanged(true);
        string src = j.File, dst = Path.ChangeExtension(src, ext);
        try
        {
            if (!File.Exists(Update.FfmpegFile))
            {
                j.Note = "Omzetter ophalen (eenmalig, ongeveer 40 MB)…";
                JobsChanged();
                await Update.GetFfmpeg();
            }
            // Subtitle streams are mapped only into MKV.
            bool subs = j.Subs && ext == ".mkv";
            // For smaller files, three hardware HEVC encoders are tried first and the software
            // libx265 last; the first one to exit with 0 is used. Otherwise the streams are copied
            // without re-encoding.
            string[] encoders = store.RecSmall
                ? ["hevc_nvenc -preset p5 -cq 27", "hevc_qsv -global_quality 27",
                    "hevc_amf -quality quality -qp_i 26 -qp_p 28", "libx265 -preset fast -crf 25"]
                : ["copy"];
            int code = -1;
            foreach (string enc in encoders)
            {
                code = await Ffmpeg(src, dst, enc, subs);
                if (code != 0 && subs)
                {
                    // Niet elke ondertitel past in elk formaat: dan zonder ondertitels.
                    code = await Ffmpeg(src, dst, enc, false);
                    if (code == 0)
                    {
                        j.Note = "Zonder ondertitels: dit soort ondertitels past niet in " + ext[1..].ToUpper() + ".";
                    }
                }
                if (code == 0)
                {
                    break;
                }
            }
            // An output under 1 KB counts as failed even when ffmpeg exited with 0. Throwing sends
            // every failure to the same cleanup below.
            if (code != 0 || !File.Exists(dst) || new FileInfo(dst).Length < 1024)
            {
                throw new InvalidDataException();
            }
            // j.Bytes still holds the size of the .ts as it was received.
            long before = j.Bytes;
            File.Delete(src);
            // Job is a record, so with builds a copy carrying the new file, state and size. That
            // copy replaces the old entry in store.Jobs.
            var done = j with { File = dst, State = end, Bytes = new FileInfo(dst).Length };
            if (!j.Note.StartsWith("Zonder"))
            {
                // Example: a 1000 MB broadcast converted to 400 MB gives (600 × 100) / 1000 = 60%
                // smaller.
                done.Note = before > 0 ? $"{(before - done.Bytes) * 100 / before}% kleiner dan de uitzending." : "";
            }
            // When the job has been removed from the list in the meantime, the result is not
            // stored.
            int k = store.Jobs.IndexOf(j);
            if (k >= 0)
            {
                store.Jobs[k] = done;
            }
            Status("Opname klaar: " + j.Title);
        }
        catch (Exception)
        {
            try
            {
                if (File.Exists(dst))
                {
                    File.Delete(dst); // een halve .mkv is erger dan een .ts
                }
            }
            catch (IOException) { }
            // The .ts is kept, so the job still ends in the state it would have had without
            // conversion.
            j.State = end;
            j.Note = "Omzetten lukte niet; de opname staat er als .ts.";
        }
        store.Save();
        JobsChanged(true);
    }

    /// <summary>
    /// Runs ffmpeg once on src and returns its exit code. ArgumentList passes each argument
    /// separately, so paths with spaces need no quoting.
    /// </summary>
    static async Task<int> Ffmpeg(string src, string dst, string video, bool subs)
    {
        var si = new ProcessStartInfo(Update.FfmpegFile) { CreateNoWindow = true, UseShellExecute = false };
        // -y overwrites an output left by an earlier attempt. +genpts makes ffmpeg generate
        // timestamps for packets that lack them.
        foreach (string a in new[] { "-hide_banner", "-loglevel", "error", "-y", "-fflags", "+genpts" })
        {
            si.ArgumentList.Add(a);
        }
        // The ? in each map makes a missing video or audio stream no error.
        foreach (string a in new[] { "-i", src, "-map", "0:v?", "-map", "0:a?" })
        {
            si.ArgumentList.Add(a);
        }
        if (subs)
        {
            si.ArgumentList.Add("-map");
            si.ArgumentList.Add("0:s?");
        }
        // All streams are copied first. The -c:v that follows overrides only the video codec, for
        // example -c:v libx265 -preset fast -crf 25, or -c:v copy.
        si.ArgumentList.Add("-c");
        si.ArgumentList.Add("copy");
        si.ArgumentList.Add("-c:v");
        foreach (string a in video.Split(' '))
        {
            si.ArgumentList.Add(a);
        }
        if (dst.EndsWith(".mp4"))
        {
            si.ArgumentList.Add("-movflags");  // afspelen voordat het hele bestand binnen is
            si.ArgumentList.Add("+faststart");
        }
        si.ArgumentList.Add(dst);
        using var p = Process.Start(si)!;
        // Een opname naast kijken: ffmpeg moet de tv niet inhalen.
        try
        {
            // The process may already have exited, which makes setting the priority throw. That
            // failure is ignored.
            p.PriorityClass = ProcessPriorityClass.BelowNormal;
        }
        catch (Exception) { }
        await p.WaitForExitAsync();
        return p.ExitCode;
    }

    /// <summary>Maakt de verbinding vrij om te kijken; een lopende taak pauzeert na een vraag.</summary>
    bool FreeConnection()
    {
        // With no job running, the player may open straight away.
        if (running == null)
        {
            return true;
        }
        if (MessageBox.Show(this,
                (running.Kind == "rec" ? "De opname" : "De download") + " \"" + running.Title + "\" gebruikt nu je verbinding met de provider (één tegelijk).\n\nPauzeren om te kijken? Hij gaat daarna verder.",
                "ALLETIA", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
        {
            // False tells the caller the user chose to keep the job running.
            return false;
        }
        // The cancel handler reads this flag to pause instead of stop. The player about to open
        // holds the connection from now on, so the job's end does not start the queue again.
        pausing = true;
        playerOnline = true;
        jobCts?.Cancel();
        return true;
    }

    /// <summary>Voegt een film in de rij toe; ondertitels zoekt hij alvast op.</summary>
    async void Download(VodItem v, Episode? e)
    {
        // The key identifies a film by "m:" plus its Sid and an episode by "e:" plus its Id, so
        // the same title is not queued twice.
        string key = e == null ? "m:" + v.Sid : "e:" + e.Id;
        // A job that failed or was stopped does not block adding the same title again.
        if (store.Jobs.Any(j => j.Kind == "dl" && j.Key == key && j.State is not ("mislukt" or "gestopt")))
        {
            Status("Staat al in Downloads");
            ShowJobs(false);
            return;
        }
        // Example of an episode title: "Naam – S01E05".
        string title = e == null ? v.Name : $"{v.Name} – S{e.Season:00}E{e.Num:00}";
        Status("Ondertitels zoeken…");
        List<SubFile> subs;
        try
        {
            // Subtitles are optional, so a lookup error just leaves an empty list.
            subs = (await xt.Subtitles(v.Type, v.Sid, e?.Id ?? "")).Select(s => new SubFile(s.Lang, s.Url)).ToList();
        }
        catch (Exception)
        {
            subs = new();
        }
        Status("");
        // Episodes go into a subfolder named after the series.
        string root = e == null ? DownloadDir : Path.Combine(DownloadDir, Safe(v.Name));
        var pick = AskSave("Downloaden", title, root, subs);
        // Null means the save dialog was cancelled, and nothing is queued.
        if (pick == null)
        {
            return;
        }
        var (dir, subFiles, _) = pick.Value;
        // An item without a known extension is saved as .mp4.
        string ext = e == null ? (v.Ext == "" ? "mp4" : v.Ext) : (e.Ext == "" ? "mp4" : e.Ext);
        // A download has no stop time, so DateTime.MaxValue is used. The id is a GUID in 32 hex
        // digits without dashes.
        store.Jobs.Add(new Job(Guid.NewGuid().ToString("N"), "dl", title,
            e == null ? xt.FilmUrl(v) : xt.EpisodeUrl(e),
            Path.Combine(dir, Safe(title) + "." + ext), DateTime.Now, DateTime.MaxValue,
            false, key, v.Type, v.Sid, e?.Id ?? "", subFiles.Count > 0, "") { SubFiles = subFiles });
        store.Save();
        // The message depends on the connection being free at this moment. JobsTick then decides
        // what actually runs.
        Status(running == null && !playerOnline ? "Download gestart" : "Download staat in de wachtrij");
        JobsTick();
    }

    private async void ShowLive()
    {
        back = null;
        Redraw = null;

        Active("TV");
        Visit("tv", ShowLive);
        GuideRow.Numbers = store.GuideNumbers;
        GuideRow.ShowLogos = store.GuideLogos;

        // A placeholder shows until the channel list and categories have loaded.
        Page(Text("Zenders laden…", 16, "Steen"));
        List<Channel> all;
        List<Category> cats;
        try
        {
            all = await Lineup();
            cats = await xt.LiveCategories();
        }
        catch (Exception)
        {
            Page(Text("De provider is niet bereikbaar.", 16, "Steen"));
            return;
        }
        // The user may have gone to another page during the awaits. Building the guide then would
        // replace that page.
        if (activePage != "TV")
        {
            return; // intussen ergens anders gekomen
        }
        catNames = cats.ToDictionary(c => c.Id, c => c.Name);
        // PushAll runs only on the first successful load of this page in the window's lifetime.
        if (!pushedAll)
        {
            pushedAll = true;
            PushAll();
        }
        RefreshFromTv();

        var groups = new ListBox { FontSize = 15, SelectionMode = SelectionMode.Extended };
        GuideRow.Marked.Clear();
        var d = new LiveGuide { main = this, groups = groups, all = all };
        GuideRow.Selected = (null, null);
        // The saved width of the channel column is kept between 150 and 520 pixels, 250 by
        // default.
        GuideRow.Head = Math.Clamp(store.Widths.GetValueOrDefault("head", 250), 150, 520);
        Ruler.Dragged = () => { SaveWidths(); d.FitBar(); };
        // Three fixed groups come first, with tags starting with "@". The category groups from
        // GuideGroups follow from index 3 on.
        groups.Items.Add(new ListBoxItem { Content = "Favorieten", Tag = "@fav" });
        groups.Items.Add(new ListBoxItem { Content = "Geschiedenis", Tag = "@hist" });
        groups.Items.Add(new ListBoxItem { Content = "Alle kanalen", Tag = "@all" });
        var groupList = GuideGroups(cats);
        foreach (var (k, name) in groupList)
        {
            groups.Items.Add(new ListBoxItem { Content = Icons.Tagged(name, 15), Tag = k });
        }

        var title = Text("", 26);
        var when = Text("", 14, "Steen", 4);
        var desc = Text("", 15, null, 8, 900);
        desc.MaxHeight = 66;
        desc.TextTrimming = TextTrimming.CharacterEllipsis;
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 10) };
        var info = Stack([title, when, desc, buttons]);
        info.Height = 190;

        DateTime today = DateTime.Now.Date;
        // The guide reaches back as many days as the longest archive among the channels, kept
        // between 1 and 7. Example: a 3-day archive starts the guide at midnight three days ago.
        // Without channels Max gives null, which becomes 0 and then 1.
        GuideRow.From = today.AddDays(-Math.Clamp(all.Max(c => (int?)c.ArchiveDays) ?? 0, 1, 7));
        GuideRow.To = DateTime.Now.AddDays(2);
        GuideRow.Epg = epg;
        var time = new Ruler { Height = 30 };

        // This separate scroll bar moves the timeline. The channel list's own horizontal scroll
        // bar is turned off below.
        var bar = new ScrollBar { Orientation = Orientation.Horizontal, Minimum = 0, SmallChange = 240, LargeChange = 960 };
        var rows = new ListBox
        {
            ItemTemplate = new DataTemplate { VisualTree = new FrameworkElementFactory(typeof(GuideRow)) },
        };
        // Recycling virtualization builds GuideRow controls only for the visible channels and
        // reuses them while scrolling.
        VirtualizingPanel.SetIsVirtualizing(rows, true);
        VirtualizingPanel.SetVirtualizationMode(rows, VirtualizationMode.Recycling);
        ScrollViewer.SetHorizontalScrollBarVisibility(rows, ScrollBarVisibility.Disabled);
        var rowStyle = new Style(typeof(ListBoxItem));
        rowStyle.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(ListBoxItem))
        {
            VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)),
        }));
        rowStyle.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
        // The style replaces the ListBoxItem's own template with a bare presenter.
        rows.ItemContainerStyle = rowStyle; // anders kleurt elke zenderrij bij selecteren of focus opeens
        // The scroll bar range is fitted again whenever its value or the list size changes.
        bar.ValueChanged += (_, _) => d.FitBar();
        rows.SizeChanged += (_, _) => d.FitBar();
        rows.PreviewMouseWheel += d.OnGuideWheel;
        d.title = title; d.when = when; d.desc = desc; d.buttons = buttons; d.bar = bar; d.rows = rows; d.groupList = groupList;
        groups.SelectionChanged += d.OnGroupSelected;
        GuideRow.HasReminder = HasReminder;
        GuideRow.Pick = (c, p, full) => d.PickProgram(c, p, full);
        GuideRow.Rename = (c, target) =>
        {
            d.EditChannelName(c, target);
        };
        // Double-clicking does nothing on the three fixed groups, only on category groups.
        groups.MouseDoubleClick += (_, e) =>
        {
            if (groups.SelectedItem is not ListBoxItem { Tag: var t })
            {
                return;
            }
            if (t is not ("@fav" or "@hist" or "@all"))
            {
                d.OnGroupDoubleClick(groups, e);
            }
        };
        GuideRow.Context = d.ShowChannelMenu;
        Draggable(rows, (picked, to) =>
        {
            d.MoveChannels(picked, to);
            d.FitBar();
        }, d.InHeader, d.MarkedChannels,
            d.SelectOnly);
        Draggable(groups, (picked, to) =>
        {
            d.MoveGroups(picked, to);
        }, null, d.SelectedGroups, d.SelectGroup);
        groups.PreviewMouseRightButtonUp += (_, e) =>
        {
            d.ShowGroupMenu(groups, e);
        };
        // Details are shown only when the selection moved to a different channel than the one
        // already selected in the guide.
        rows.SelectionChanged += (_, _) =>
        {
            if (rows.SelectedItem is Channel c && GuideRow.Selected.Ch != c)
            {
                d.ShowDetails(c, epg.Now(c)!);
                Status(c.Name);
            }
        };
        rows.PreviewKeyDown += (_, e) =>
        {
            d.OnGuideKey(rows, e);
        };

        // The rows are program info, time ruler, channel rows (taking the remaining height) and
        // scroll bar. The "now" button sits in the info row, at its bottom right.
        var guide = new Grid();
        foreach (var height in new[] { GridLength.Auto, GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto })
        {
            guide.RowDefinitions.Add(new RowDefinition { Height = height });
        }
        var toNow = new Button { Content = Icons.With("M20,12a8,8 0 1,1 -16,0a8,8 0 1,1 16,0M12,7v5l3,2", "Spring naar nu", false, null), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new(0, 0, 4, 10) };
        toNow.Click += (_, _) => ShowHour();
        Grid.SetRow(info, 0);
        Grid.SetRow(time, 1);
        Grid.SetRow(rows, 2);
        Grid.SetRow(bar, 3);
        guide.Children.Add(info);
        guide.Children.Add(toNow);
        guide.Children.Add(time);
        guide.Children.Add(rows);
        guide.Children.Add(bar);
        Page(Columns(groups, guide, "guide", 250));
        Redraw = () => GuideRow.Changed?.Invoke();
        // The start group is Favorieten when there are favourites, else Geschiedenis when there is
        // history, else index 3, the first category group.
        groups.SelectedIndex = store.Favs.Count > 0 ? 0 : store.History.Count > 0 ? 1 : 3;
        // Waiting for Loaded makes the viewport size known before scrolling to now.
        rows.Loaded += (_, _) => ShowHour();

        // Helpers the guide page's handlers call.
        void SaveWidths() { store.Widths["head"] = GuideRow.Head; store.Save(); }
        // The first draw and "Spring naar nu" put now at a third of the visible width.
        void ShowHour() { d.FitBar(); d.ScrollTo((DateTime.Now - GuideRow.From).TotalMinutes * GuideRow.Px - bar.ViewportSize * 0.35); rows.Focus(); }
    }
}
