/*
 * This part of the main window asks where to save a recording or download and which subtitles to
 * keep. It turns a guide programme into a recording job, or cancels one already active, and lists
 * the recording and download jobs with a button row for each. It also maps portal categories and
 * channels onto synced ALLETIA groups and sends order and name changes to that server. Jobs live
 * in store.Jobs and are saved after each list change. The running job and jobCts are shared with
 * the job runner, and jobLines lets JobsChanged update row text without rebuilding the page.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Alletia;

sealed partial class MainWindow : Window
{
    #region Save dialog

    (string Dir, List<SubFile> Subs, bool AllSubs)? AskSave(string action, string title, string dir, List<SubFile>? subs)
    {
        // The folder text is both what the user sees and what the dialog returns; the folder
        // picker only overwrites it.
        var folder = Text(dir, 13, "Steen", 4, 380);
        var change = new Button
        {
            Content = "Andere map…",
            Padding = new Thickness(14, 6, 14, 6),
            FontSize = 13,
            Margin = new Thickness(0, 10, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        change.Click += (_, _) =>
        {
            // The picker starts in the shown folder, or in DownloadDir when that folder does not
            // exist.
            var d = new Microsoft.Win32.OpenFolderDialog { Title = "Opslaan in", InitialDirectory = Directory.Exists(folder.Text) ? folder.Text : DownloadDir };
            if (d.ShowDialog(Window.GetWindow(change)) == true) folder.Text = d.FolderName;
        };
        var stack = Stack(Text(title, 18), Label("Opslaan in"), folder, change);
        var checks = new List<(CheckBox Box, SubFile Sub)>();

        // all subtitles (= RecSubs): TS and MKV take them all along
        var allCb = new CheckBox { IsChecked = store.RecSubs, Margin = new Thickness(0, 8, 0, 0), Content = new TextBlock { Text = "Ondertitels meenemen (als de zender ze uitzendt)", TextWrapping = TextWrapping.Wrap, MaxWidth = 360 } };
        // A null list means a recording: only the all-subtitles box is shown, checks stays empty,
        // and the returned list is always empty.
        if (subs == null)
        {
            // recording only: everything depends on the chosen format
            stack.Children.Add(Label("Ondertitels"));
            stack.Children.Add(allCb);
            // Any RecFormat other than "mp4" or "ts" gets the MKV text.
            stack.Children.Add(Text(store.RecFormat switch
            {
                "mp4" => "Opslaan als MP4: ondertitels van tv-zenders passen daar niet in (kies MKV in Instellingen › Overige).",
                "ts" => "Opslaan als TS: alles van de uitzending blijft erin.",
                _ => "Opslaan als MKV: originele kwaliteit, kleiner dan de uitzending zelf.",
            }, 13, "Steen", 6, 380));
        }

        if (subs != null)
        {
            stack.Children.Add(Label("Ondertitels"));
            if (subs.Count == 0) stack.Children.Add(Text("De provider heeft voor deze titel geen losse ondertitels. Ondertitels die in de video zelf zitten, komen altijd mee.", 13, "Steen", 4, 380));
            var wanted = store.Langs.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            int n = 0;
            foreach (var s in subs)
            {
                // A box starts checked only when DlSubs is on and the track either has no language
                // or starts with a wanted code. "nl" also matches "Dutch…" and "en" also matches
                // "English…". Example: Langs "nl, en" checks "Dutch (forced)" and "en-US" but not
                // "de".
                bool on = store.DlSubs && (s.Lang == "" || wanted.Any(l => s.Lang.StartsWith(l, StringComparison.OrdinalIgnoreCase)
                    || (l == "nl" && s.Lang.StartsWith("Dutch", StringComparison.OrdinalIgnoreCase))
                    || (l == "en" && s.Lang.StartsWith("English", StringComparison.OrdinalIgnoreCase))));
                var cb = new CheckBox { IsChecked = on, Margin = new Thickness(0, 8, 0, 0),
                    Content = new TextBlock { Text = s.Lang != "" ? s.Lang : $"Ondertitel {++n}" } };
                checks.Add((cb, s));
                stack.Children.Add(cb);
            }
        }
        stack.Children.Add(Text("Tijdens het " + (subs == null ? "opnemen" : "downloaden") + " is je ene verbinding met de provider bezet.", 13, "Steen", 14, 380));

        var ok = new Button { Content = action, Style = (Style)FindResource("Primary"), IsDefault = true };
        var no = new Button { Content = "Annuleren", IsCancel = true };
        stack.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 18, 0, 0), Children = { ok, no } });

        var w = new Window
        {
            Owner = this, Title = action, Width = 460, SizeToContent = SizeToContent.Height,
            Background = Brush("Grafiet"), Foreground = Brush("Krijt"),
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize,
            Content = new Border { Padding = new Thickness(24), Child = stack },
        };
        DarkTitle(w);
        // Setting DialogResult closes the window, while Annuleren closes it through IsCancel.
        ok.Click += (_, _) => { w.DialogResult = true; };
        // Cancelling or closing the window returns null, and no settings are changed.
        if (w.ShowDialog() != true) return null;

        var chosen = checks.Where(b => b.Box.IsChecked == true).Select(b => b.Sub).ToList();
        // DlSubs remembers whether any subtitle was kept, but only when there were boxes. RecSubs
        // is only updated for recordings. AllSubs is returned in both cases.
        if (subs is { Count: > 0 }) store.DlSubs = chosen.Count > 0;
        if (subs == null) store.RecSubs = allCb.IsChecked == true;
        return (folder.Text, chosen, allCb.IsChecked == true);
    }

    #endregion

    #region Live recording

    /// <summary>
    /// Pressing record on a programme that already has an active recording removes that job instead
    /// of creating a second one.
    /// </summary>
    void Record(Channel c, Prog p, List<Channel> list)
    {
        var now = DateTime.Now;
        // already recording → pressing again cancels
        var existing = RecordingOf(c, p);
        if (existing != null)
        {
            store.Jobs.Remove(existing);
            // The job is removed before its token is cancelled, so the runner cannot pick it up
            // again.
            if (existing == running) jobCts?.Cancel();
            store.Save();
            Status("Opname geannuleerd");
            return;
        }

        // A programme that has ended is fetched from the archive URL; anything else uses the
        // channel's live URL.
        bool past = p.Stop <= now;                       // already shown → TS export
        bool live = p.Start <= now && p.Stop > now;
        string title = $"{p.Title} ({c.Name}, {p.Start:ddd d MMM HH:mm})";

        var ask = AskSave(past ? "Opslaan" : "Opnemen", title, RecordDir, null);
        // The dialog returns null on cancel, which ends the method here.
        if (ask is not { Dir: var folder }) return;

        // The recording path always ends in .ts here; the save-format text in the dialog depends
        // on RecFormat instead.
        var n = Safe($"{p.Title} – {c.Name} {p.Start:yyyy-MM-dd HH.mm}");
        string file = Path.Combine(folder, n + ".ts");
        // The window is padded by RecPre minutes before and RecPost minutes after. With
        // 20:00–21:00, RecPre 2 and RecPost 5, the job runs 19:58–21:05. Past and live jobs start
        // as "wacht" and future ones as "gepland".
        var j = new Job(Guid.NewGuid().ToString("N"), "rec", title,
            past ? xt.ArchiveUrl(c, p) : xt.LiveUrl(c), file,
            p.Start.AddMinutes(-store.RecPre), p.Stop.AddMinutes(store.RecPost),
            !past, "", "archive", c.Id, "", ask.Value.AllSubs, c.Id) { State = (past || live) ? "wacht" : "gepland" };
        store.Jobs.Add(j);
        store.Save();
        Status(past ? "Programma wordt opgeslagen (Opnames)"
            : live ? (playerOnline ? "Opname start zodra je stopt met kijken" : "Opname gestart")
            : $"Opname gepland: {p.Start:ddd HH:mm}");
        JobsTick();
    }

    /// <summary>
    /// This matches on channel id plus the start-time suffix that Record writes into the title.
    /// Finished or failed jobs are ignored, so pressing record again after them creates a new job.
    /// </summary>
    Job? RecordingOf(Channel c, Prog p) => store.Jobs.FirstOrDefault(j => j.Kind == "rec" && j.ChannelId == c.Id
        && j.Title.EndsWith($", {p.Start:ddd d MMM HH:mm})") && (j.State == "gepland" || j.State == "wacht" || j.State == "bezig"));

    // redraw only the row text; a full rebuild only when the page is on screen
    void JobsChanged(bool full = false)
    {
        // Off the job pages there are no rows to update, and jobLines may still hold rows from an
        // earlier visit.
        bool watching = activePage is "Opnames" or "Downloads";
        if (!watching) return;
        if (full) { ShowJobs(activePage == "Opnames"); return; }
        foreach (var j in store.Jobs) if (jobLines.TryGetValue(j.Id, out var tb)) tb.Text = JobLine(j);
    }

    #endregion

    #region Downloads / Opnames

    /// <summary>
    /// Sizes below 1 GiB are shown as whole megabytes (1048576 bytes each), e.g. 524288000 bytes
    /// shows as "500 MB". Larger sizes get one decimal in GB.
    /// </summary>
    static string Size(long b) => b < 1 << 30 ? $"{b / 1048576.0:0} MB" : $"{b / (double)(1 << 30):0.0} GB";
    /// <summary>
    /// The percentage uses integer division, so 999 of 1000 bytes shows 99%. Without a known Total
    /// only the size is shown. Unknown states are shown capitalised, and any Note is appended to
    /// every state.
    /// </summary>
    static string JobLine(Job j) => (j.State switch
    {
        "bezig" when j.Live => $"● Neemt op · tot {j.Stop:HH:mm} · {Size(j.Bytes)}",
        "bezig" => j.Total > 0 ? $"Downloaden · {j.Bytes * 100 / j.Total}% · {Size(j.Bytes)} van {Size(j.Total)}" : "Downloaden · " + Size(j.Bytes),
        "gepland" => $"Gepland · {j.Start:ddd d MMM HH:mm}–{j.Stop:HH:mm}",
        "wacht" => "In de wachtrij (start zodra de verbinding vrij is)",
        "gepauzeerd" => "Gepauzeerd · " + Size(j.Bytes) + (j.Total > 0 ? " van " + Size(j.Total) : ""),
        "klaar" => "Klaar · " + Size(j.Bytes) + (j.Kind == "rec" ? " · " + System.IO.Path.GetExtension(j.File).TrimStart('.').ToUpper() : ""),
        "omzetten" => "Omzetten",
        _ => char.ToUpper(j.State[0]) + j.State[1..] + (j.Bytes > 0 ? " · " + Size(j.Bytes) : ""),
    }) + (j.Note != "" ? "  ·  " + j.Note : "");

    void ShowJobs(bool recs)
    {
        // The page clears the previous page's redraw and back handlers, then registers itself so
        // it can be shown again with the same recs flag.
        Redraw = null; back = null;
        string name = recs ? "Opnames" : "Downloads";
        Active(name);
        Visit(name, () => ShowJobs(recs));

        // jobLines is refilled with only the rows built below, so JobsChanged touches only what is
        // on screen.
        jobLines.Clear();
        var inner = new StackPanel();
        var folders = new Button { Content = "Map openen", HorizontalAlignment = HorizontalAlignment.Left };
        folders.Click += (_, _) =>
        {
            var dir = recs ? RecordDir : DownloadDir;
            // The folder is created first, so the shell always has a directory to open.
            if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
            Process.Start(new ProcessStartInfo(dir) { UseShellExecute = true });
        };
        inner.Children.Add(Text(name, 28));
        inner.Children.Add(Text(recs
            ? "Neem op vanuit de TV gids: kies een programma en dan Opnemen. Een voorbij programma met terugkijken wordt in zijn geheel opgeslagen."
            : "Download films en afleveringen vanaf hun pagina. Bekijken kan daarna zonder internet.", 14, "Steen", 6, 760));
        inner.Children.Add(Text("Er is één verbinding met je provider: een download of opname wacht terwijl je online kijkt, en een opname gaat voor een download.", 13, "Steen", 4, 760));
        inner.Children.Add(new Border { Height = 14 });
        inner.Children.Add(folders);
        inner.Children.Add(new Border { Height = 18 });

        // Running jobs come first, then waiting, scheduled and paused ones, then the rest. Within
        // each group the latest start comes first.
        var items = store.Jobs.Where(j => j.Kind == (recs ? "rec" : "dl"))
            .OrderBy(j => j.State == "bezig" ? 0 : j.State is "wacht" or "gepland" or "gepauzeerd" ? 1 : 2)
            .ThenByDescending(j => j.Start).ToList();
        if (items.Count == 0) inner.Children.Add(Text(recs ? "Nog geen opnames." : "Nog geen downloads.", 16, "Steen"));

        foreach (var j in items)
        {
            var line = Text(JobLine(j), 13, "Steen", 4, 900);
            jobLines[j.Id] = line;
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            // Playing and showing the file need both an existing file and at least one byte
            // written.
            bool hasFile = File.Exists(j.File) && j.Bytes > 0;
            if (hasFile && j.State != "bezig") B("Afspelen", () => PlayFile(j), true);
            if (hasFile) B("In map tonen", () => Process.Start(new ProcessStartInfo(Path.GetDirectoryName(j.File)!) { UseShellExecute = true }));
            if (j.State == "bezig") B("Stoppen", () => jobCts?.Cancel());
            // Only downloads that are paused, failed or stopped can resume, through a short-lived
            // JobRow built for this list.
            if (j.Kind == "dl" && j.State is "gepauzeerd" or "mislukt" or "gestopt") B("Verder downloaden", () => new JobRow { Job = j, List = new JobList { Main = this, Recs = recs } }.Retry());
            // Unstarted jobs say Annuleren, others Verwijderen. Either way the job entry is
            // removed, a running job is cancelled, and the page is rebuilt.
            B(j.State is "gepland" or "wacht" ? "Annuleren" : "Verwijderen", () =>
            {
                if (j == running) jobCts?.Cancel();
                store.Jobs.Remove(j);
                store.Save();
                ShowJobs(recs);
            });
            inner.Children.Add(new Border
            {
                Background = Brush("Cell"), CornerRadius = new CornerRadius(12), Padding = new Thickness(18, 14, 18, 14), Margin = new Thickness(0, 0, 0, 10),
                Child = Stack(Text(j.Title, 16), line, Text(Path.GetDirectoryName(j.File) ?? "", 12, "Steen", 2, 900), buttons),
            });
            // The local helper adds a button to this job's row; def gives it the Primary style.
            void B(string t, Action a, bool def = false) { var b = new Button { Content = t, Margin = new Thickness(0, 0, 8, 0) }; if (def) b.Style = (Style)FindResource("Primary"); b.Click += (_, _) => a(); buttons.Children.Add(b); }
        }
        Page(new ScrollViewer { Content = inner, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
    }

    // opens files from both downloads/ and opnames: the file lies in one of them
    void PlayFile(Job j) => Open(new PlayItem(j.Title, j.File, j.Kind == "dl" ? j.Key : "",
        j.Kind == "dl" ? j.Type : "archive", j.Sid, j.Ep, j.Kind == "dl" ? store.Resume(j.Key) : 0));

    #endregion

    #region Guides and sync

    // TV sync: the portal only knows internal category_id values, the ALLETIA groups go by name
    List<(string Cat, string Name)> GuideGroups(List<Category> cats)
    {
        // Categories with duplicate names keep the first id, because the ALLETIA groups are matched by
        // name only.
        var byName = cats.GroupBy(c => c.Name).ToDictionary(x => x.Key, x => x.First().Id);
        // Without ALLETIA groups, all portal categories are shown under their own names. With ALLETIA
        // groups, only those whose name exists on the portal are shown, in ALLETIA order.
        IEnumerable<(string Cat, string Name)> fresh = store.TvGroups.Count > 0
            ? store.TvGroups.Where(tg => byName.ContainsKey(tg.Id)).Select(tg => (byName[tg.Id], Icons.Dot(tg.Name)))
            : cats.Select(c => (c.Id, Icons.Dot(c.Name)));
        // a local rename wins over the synced one
        fresh = fresh.Select(g => store.MyNames.TryGetValue("g:" + g.Cat, out var my)
            ? (g.Cat, my != "" ? my : Icons.Dot(cats.First(c => c.Id == g.Cat).Name)) : g);
        // The local GroupOrder, keyed by category id, is applied last on top of the synced order.
        return Ordered(fresh.ToList(), g => g.Cat, store.GroupOrder);
    }

    List<Channel> InGroup(string id, List<Channel> all)
    {
        var list = id == "@fav" ? all.Where(c => store.Favs.Contains(c.Key)).ToList()
            : id == "@all" ? all.ToList()
            : all.Where(c => c.Cat == id).ToList();
        // the app's own order comes before the shared one
        return store.ChanOrder.TryGetValue(id, out var mine) ? Ordered(list, c => c.Key, mine)
            : TvName(id) is { } n && store.TvOrders.TryGetValue(n, out var theirs) ? Ordered(list, c => c.Key, theirs)
            : list;
    }

    string? TvName(string id) => id == "@fav" ? "@fav" : catNames.TryGetValue(id, out var n) ? n : null;

    /// <summary>
    /// Without a key nothing is sent. Only an explicit true from Send counts as success.
    /// </summary>
    async Task<bool> ToTv(string path, object body) => store.Key != "" && await tv.Send(path, body) == true;

    // the new group order goes to the ALLETIA server
    async void PushGroups()
    {
        // Ids without a synced name are dropped. If none remain, nothing is sent.
        var names = store.GroupOrder.Select(TvName).OfType<string>().ToList();
        bool ok = names.Count > 0 && await ToTv("order", new { kind = "tv", names });
        if (!ok) return;
        var rank = new Dictionary<string, int>();
        // With a duplicate name, TryAdd keeps the first position.
        for (int i = 0; i < names.Count; i++) rank.TryAdd(names[i], i);
        // The stable sort puts groups in the sent order and leaves unlisted ones at the end in
        // their old order.
        store.TvGroups = store.TvGroups.OrderBy(g => rank.TryGetValue(g.Id, out var i) ? i : int.MaxValue).ToList();
        // The local order is cleared once the server has accepted it, since TvGroups now carries
        // the same order.
        store.GroupOrder.Clear();
        store.Save();
    }

    async void PushChannels(string id)
    {
        // "@all", "@hist", groups without a synced name, and groups without a local order are not
        // pushed.
        if (id is "@all" or "@hist" || TvName(id) is not { } name || !store.ChanOrder.TryGetValue(id, out var keys)) return;
        if (!await ToTv("order", new { kind = "tv", group = name, keys })) return;
        store.TvOrders[name] = keys;
        // The local order is dropped only if it is still the same list that was sent, so a change
        // made during the await is kept.
        if (store.ChanOrder.GetValueOrDefault(id) == keys) store.ChanOrder.Remove(id);
        store.Save();
    }

    async void ResetOrder(string? id)
    {
        // A null id resets the group order; any other id resets only that group's channel order.
        if (id == null)
        {
            store.GroupOrder.Clear();
            if (await ToTv("order", new { kind = "tv", names = Array.Empty<string>() })) lastTvFetch = DateTime.MinValue;
        }
        else
        {
            store.ChanOrder.Remove(id);
            // "@all" is only reset locally. The shared order is forgotten only after the server
            // accepts the empty list.
            if (TvName(id) is { } name && id != "@all" && await ToTv("order", new { kind = "tv", group = name, keys = Array.Empty<string>() }))
                store.TvOrders.Remove(name);
        }
        store.Save();
    }

    async void PushName(string key, string name)
    {
        // Keys starting with "g:" carry a category id for a group; any other key is a channel
        // name.
        bool group = key.StartsWith("g:");
        string? name0 = group ? TvName(key[2..]) : key;
        if (name0 == null || !await ToTv("rename", new { kind = group ? "tv" : "ch", name = name0, to = name })) return;
        // An empty name restores a group's synced name, or removes a channel's rename.
        if (group) store.TvGroups = store.TvGroups.Select(t => t.Id == name0 ? t with { Name = name == "" ? name0 : name } : t).ToList();
        else if (name == "") store.RenamedCh.Remove(name0);
        else store.RenamedCh[name0] = name;
        // The local rename is dropped only if it still equals what was sent, so a rename made
        // during the await is kept.
        if (store.MyNames.GetValueOrDefault(key, "") == name) store.MyNames.Remove(key);
        store.Save();
    }

    #endregion
}
