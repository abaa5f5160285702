/*
 * Builds the main window's screens: pairing with a tv or entering server details by hand, browsing
 * films and series by category with a stored sort order, search, saved lists, a parental lock and
 * the start of playback. The browse, search and saved screens clear back and Redraw, register
 * themselves with Visit so navigation can replay them, and replace the content through Page.
 * Settings, positions, favourites and cached metadata all live in store, and changes are written
 * with store.Save. Playback always passes through Allowed and FreeConnection, then TakeStream,
 * before Open creates a PlayerWindow and records it in player and playerOnline.
 */
using System.Globalization;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Alletia;

sealed partial class MainWindow : Window
{
    /// <summary>
    /// Drops every channel whose Key is in store.HiddenCh, then picks the name: a MyNames entry
    /// wins over RenamedCh, and an empty MyNames value keeps the channel's own name and also blocks
    /// RenamedCh. For example, MyNames["k"] = "" with RenamedCh["k"] = "X" leaves the name
    /// unchanged.
    /// </summary>
    async Task<List<Channel>> Lineup()
    {
        var all = await xt.Channels();
        return all.Where(c => !store.HiddenCh.Contains(c.Key))
            .Select(c => store.MyNames.TryGetValue(c.Key, out var n) ? (n == "" ? c : c with { Name = n })
                       : store.RenamedCh.TryGetValue(c.Key, out var r) ? c with { Name = r } : c).ToList();
    }

    void ShowPair()
    {
        // Clearing Redraw means a ShowSaved call still awaiting its data will not draw over this
        // page, because it checks Redraw == me first.
        Redraw = null;
        var ip = new TextBox { Text = store.Tv, Width = 220 };
        // The code is shown in upper case and later normalised. Dashes are removed, but they still
        // count against the nine-character limit while typing.
        var code = new TextBox { Width = 220, MaxLength = 9, CharacterCasing = CharacterCasing.Upper, FontSize = 24 };
        var go = new Button { Content = "Koppelen", Style = (Style)FindResource("Primary") };
        var state = Text("TV zoeken op het netwerk…", 16, "Steen");
        var alt = new Button { Content = "Geen tv? Vul je Xtream-gegevens in", Margin = new Thickness(0, 32, 0, 0),
                               HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        Page(Stack(Text("Koppelen met ALLETIA op de tv", 30),
            Text("1.  Open op de tv: Instellingen › Overige › Telefoon › Telefoon koppelen.\n" +
                 "2.  Typ hieronder de code die op de tv achter \"Op een pc: typ de code\" staat.\n" +
                 "3.  Bevestig op de tv met Koppelen.", 16, "Steen", 12),
            Label("Adres van de tv"), ip, Label("Code voor de pc"), code, Gap(14), go, Gap(14), state,
            alt));
        // Runs without being awaited. FindIp catches its own failures, so the only visible result
        // is the status text.
        _ = FindIp();
        async Task FindIp()
        {
            try
            {
                var found = await TvLink.Find();
                // A found address fills the box only while it is empty, so an address the user
                // typed is never overwritten.
                if (found == null) state.Text = "De tv wordt niet gevonden op dit netwerk. Vul het adres hierboven in.";
                else { if (ip.Text == "") ip.Text = found; state.Text = ""; }
            }
            catch { state.Text = "Zoeken mislukt. Vul het adres hierboven in."; }
        }
        // Enter in the code box raises the button's Click, so it runs the same validation and
        // pairing path.
        code.KeyDown += (_, e) => { if (e.Key == Key.Enter) go.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent)); };
        alt.Click += (_, _) => ShowManual();
        go.Click += async (_, _) =>
        {
            var host = ip.Text.Trim();
            // The code is trimmed, upper-cased invariantly and stripped of dashes. For example, "
            // ab-12 " becomes "AB12".
            var c = code.Text.Trim().ToUpperInvariant().Replace("-", "");
            // Each empty-field case returns before the button is disabled. When both fields are
            // empty, the code hint is shown first.
            if (host == "" && c == "") { state.Text = "Vul hierboven de code in die op de tv achter \"Op een pc: typ de code\" staat."; return; }
            if (host == "") { state.Text = "Het adres van de tv kon niet gevonden worden. Vul het hierboven in."; return; }
            if (c == "") { state.Text = "Open Instellingen › Overige › Telefoon › Telefoon koppelen op de tv en typ de code hierboven."; return; }
            // Both catch branches turn the button back on. On success Ready() moves on, so it
            // stays off.
            go.IsEnabled = false; state.Text = "Bezig met koppelen…";
            try
            {
                // Pairing takes two steps: the code sent from here, then Koppelen on the tv, which
                // gives this pc its key.
                var (device, confirm) = await tv.Pair(host, c);
                // The confirmation code is shown only when it is non-empty. For example, confirm
                // "4711" adds " (code 4711)".
                state.Text = "Bevestig op de tv met Koppelen" + (confirm == "" ? "" : $" (code {confirm})") + "…";
                // The two-minute limit is passed to WaitPaired, and the using disposes the source
                // when the handler ends.
                using var wait = new CancellationTokenSource(TimeSpan.FromMinutes(2));
                var r = await tv.WaitPaired(host, device, wait.Token);
                // Any reply other than "ok" becomes a 401 so it reaches the mismatch branch below.
                // "denied" gets the refusal text, and any other reply gets the not-in-time text.
                if (r != "ok") throw new TvError(401, r == "denied" ? "geweigerd op de tv" : "niet op tijd bevestigd op de tv");
                // The address is stored before the fetch, so it stays saved even if FetchWithPin
                // fails afterwards.
                store.Tv = host; store.Save(null);
                Status("TV gekoppeld");
                await FetchWithPin();
                store.Save();
                Ready();
            }
            catch (TvError e) when (e.Status is 423 or 401)
            {
                // A 423 asks for the parental pin, which includes a pin prompt cancelled inside
                // FetchWithPin. A 401 shows the mismatch text, with the error message appended
                // when there is one.
                state.Text = e.Status == 423
                    ? "Vul de pincode van ouderlijk toezicht hierboven in en klik opnieuw op Koppelen." + (e.Message == "" ? "" : "\n" + e.Message)
                    : "De code komt niet overeen" + (e.Message == "" ? "." : ": " + e.Message) + "\nBekijk in Instellingen › Overige › Telefoon › Telefoon koppelen de juiste code en typ die hierboven.";
                go.IsEnabled = true;
            }
            catch (Exception e)
            {
                // Every other failure shows its message and re-enables the button so the user can
                // try again.
                state.Text = "Koppelen lukt niet: " + e.Message + "\nControleer het pc-adres hierboven en of het toestel niet in de vliegtuigmodus staat.";
                go.IsEnabled = true;
            }
        };
    }

    /// <summary>
    /// Tries the fetch without a pin first. On a 423 it asks for the pin once and retries with it.
    /// Cancelling the prompt rethrows the original 423, and an error from the retry propagates
    /// unchanged.
    /// </summary>
    async Task FetchWithPin()
    {
        try { await tv.Fetch(); }
        catch (TvError e) when (e.Status == 423)
        {
            var p = Ask("Pincode van ouderlijk toezicht op de tv");
            if (p == null) throw;
            await tv.Fetch(p);
        }
    }

    /// <summary>
    /// A form for server, user name and password that replaces the whole playlist list with this
    /// one entry once the server answers.
    /// </summary>
    void ShowManual()
    {
        var url = new TextBox { Width = 420 };
        var user = new TextBox { Width = 420 };
        var pass = new PasswordBox { Width = 420 };
        var go = new Button { Content = "Opslaan", Style = (Style)FindResource("Primary"),
                              HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        var state = Text("", 15, "Steen");
        Page(Stack(Text("Xtream Codes-afspeellijst", 30),
            Text("Zonder koppeling met de tv blijven je posities en lijsten op deze pc.", 15, "Steen", 8),
            Label("Server (http://host:poort)"), url, Label("Gebruikersnaam"), user, Label("Wachtwoord"), pass,
            Gap(14), go, Gap(10), state));
        go.Click += async (_, _) =>
        {
            var pl = new Playlist("Xtream Codes", "xtream", url.Text.Trim(), user.Text.Trim(), pass.Password, "");
            // Requires an absolute http or https address and a non-empty user and password. For
            // example, "host:8080" without a scheme is rejected.
            if (!Uri.TryCreate(pl.Url, UriKind.Absolute, out var u) || u.Scheme is not ("http" or "https") || pl.User == "" || pl.Pass == "")
            { state.Text = "Vul een geldige server (met http://), gebruikersnaam en wachtwoord in."; return; }
            // A film-category request serves as the credential check. Any exception counts as
            // failure, and nothing is saved.
            try { await new Xtream(pl).Categories("m"); }
            catch { state.Text = "De server antwoordt niet met deze gegevens."; return; }
            store.Playlists = new() { pl }; store.Save(null);
            Ready();
        };
    }

    // ---------------- films and series ----------------

    List<VodItem> Sorted(List<VodItem> items) => store.VodSort switch
    {
        1 => items.OrderByDescending(v => v.Added).ToList(),
        2 => items.OrderBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase).ToList(),
        3 => items.OrderByDescending(v => v.Name, StringComparer.CurrentCultureIgnoreCase).ToList(),
        4 => items.OrderByDescending(v => double.TryParse(v.Rating, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0).ToList(),
        _ => items,
    };

    /// <summary>
    /// Left column: categories loaded in the background, with a synthetic ★ entry at the top for
    /// this type's saved titles and "♥ " before favourite categories. Right column: the sort box
    /// above the posters of the selected entry.
    /// </summary>
    void ShowBrowse(string type)
    {
        Redraw = null; back = null;
        Visit("browse" + type, () => ShowBrowse(type));
        Active(type == "m" ? "Films" : "Series");
        var cats = new ListBox { FontSize = 15 };
        var right = new Border();
        var sort = new ComboBox { Width = 240, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 14) };
        foreach (var s in Sorts) sort.Items.Add("Sorteren: " + s);
        // Keeps the stored sort index inside the list. The handler is attached later, so this
        // assignment neither saves nor reloads.
        sort.SelectedIndex = Math.Clamp(store.VodSort, 0, Sorts.Length - 1);
        var side = new Grid();
        side.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        side.RowDefinitions.Add(new RowDefinition());
        Grid.SetRow(right, 1);
        side.Children.Add(sort); side.Children.Add(right);
        Page(Columns(cats, side, "browse", 300));
        async Task ShowCat()
        {
            // Entries are display strings. The ★ entry is recognised by its first character, and
            // any other text goes to xt.IdOf, where an empty result means no match.
            var it = cats.SelectedItem as string;
            if (it == null) return;
            if (it[0] == '★')
            {
                var list = await Saved(true, type);
                // Saved(true, type) keeps only my-list keys starting with this type's prefix.
                right.Child = Posters(Sorted(list), () => ShowBrowse(type));
            }
            else
            {
                right.Child = Text("Laden…", 16, "Steen");
                var cat = xt.IdOf(it);
                try
                {
                    right.Child = cat == ""
                        ? Text("Categorie niet gevonden.", 16, "Steen")
                        : Posters(Sorted(await xt.Items(type, cat)), () => ShowBrowse(type));
                }
                catch { right.Child = Text("Laden lukt niet. Controleer de internetverbinding.", 16, "Steen"); }
            }
        }
        cats.SelectionChanged += async (_, _) => await ShowCat();
        sort.SelectionChanged += (_, _) =>
        {
            // An index of -1 appears when the selection is cleared. It is ignored so the store
            // never holds -1.
            if (sort.SelectedIndex < 0) return;
            // The new order is stored at once, and the current entry is redrawn with it.
            store.VodSort = sort.SelectedIndex; store.Save(null);
            _ = ShowCat();
        };
        _ = LoadCats();
        async Task LoadCats()
        {
            try
            {
                var list = await xt.Categories(type);
                // Favourite categories are keyed as "v" + type + ":" + id, for example "vm:12".
                foreach (var c in list) cats.Items.Add(store.Favs.Contains("v" + type + ":" + c.Id) ? "♥ " + c.Name : c.Name);
                // The saved-list count is read from store.Counts under "vm" or "vs". A count of
                // zero leaves the number out of the labels.
                var n = store.Counts.TryGetValue("v" + type, out var v) ? v : 0;
                // The ★ entry is inserted after the categories at index 0, so it is always first.
                cats.Items.Insert(0, "★ " + (type == "m"
                    ? (n == 0 ? "Mijn films" : $"Mijn films ({n})")
                    : (n == 0 ? "Mijn series" : $"Mijn series ({n})")));
                Active((type == "m" ? "Films" : "Series") + (n == 0 ? "" : $"  ·  Mijn lijst {n}"));
                // Selecting index 0 selects the ★ entry and fires SelectionChanged. With no
                // categories nothing is selected, even though the ★ entry exists.
                if (list.Count > 0) cats.SelectedIndex = 0;
            }
            catch
            {
                // A failure replaces the whole page, not just the poster area.
                Page(Text("Laden lukt niet. Controleer de internetverbinding.", 16, "Steen"));
            }
        }
    }

    /// <summary>
    /// Adds the first 24 cards at once and queues each following batch of 24 at Background
    /// priority, so the window stays responsive. For example, 60 items arrive as 24, then 24, then
    /// 12.
    /// </summary>
    UIElement Posters(List<VodItem> items, Action from)
    {
        var wrap = new WrapPanel();
        var scroll = new ScrollViewer { Content = wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // show a small first batch at once, then append the rest in the background
        const int step = 24;
        var shown = 0;
        void More()
        {
            var next = items.Skip(shown).Take(step).ToList();
            foreach (var v in next) wrap.Children.Add(Poster(v, from));
            shown += next.Count;
            // A batch schedules the next one only while items remain.
            if (shown < items.Count) Dispatcher.BeginInvoke(new Action(More), DispatcherPriority.Background);
        }
        More();
        // More has already run, but with zero items it added nothing, so a text takes the place of
        // the empty scroller.
        if (items.Count == 0) return Text("Niets gevonden.", 16, "Steen");
        return scroll;
    }

    /// <summary>
    /// Cards stack their layers in one Grid, in drawing order: the title text as a fallback, the
    /// poster image over it, a rating badge, an icon badge, a "Nieuw" badge and the resume bar. The
    /// caption repeats the title below.
    /// </summary>
    UIElement Poster(VodItem v, Action from)
    {
        var body = new Grid { Width = 150, Height = 225, Background = Brush("Leisteen"), Clip = new System.Windows.Media.RectangleGeometry(new System.Windows.Rect(0, 0, 150, 225), 10, 10) };
        // Icons.Label splits the name into an icon code and the title that the card and caption
        // display.
        var (icon, title) = Icons.Label(v.Name);
        body.Children.Add(new TextBlock { Text = title,
                                                     FontSize = 12, Foreground = Brush("Steen"), TextWrapping = TextWrapping.Wrap,
                                                     TextAlignment = TextAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center,
                                                     Margin = new Thickness(8) });
        // Only absolute http or https addresses are loaded. Anything else leaves the text title
        // visible.
        if (Uri.TryCreate(v.Icon, UriKind.Absolute, out var img)
            && (img.Scheme == "http" || img.Scheme == "https"))
        {
            // Errors while setting up the bitmap are swallowed, which leaves the text fallback.
            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = img;
                bmp.DecodePixelWidth = 150;                         // decode at poster size, not full resolution
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                body.Children.Add(new System.Windows.Controls.Image { Source = bmp, Stretch = Stretch.UniformToFill });
            }
            catch { }
        }
        // The rating is parsed with the invariant culture, so "7.5" works in any locale. Zero or
        // an unparsable value shows no badge, and the badge text is formatted in the current
        // culture.
        if (double.TryParse(v.Rating, NumberStyles.Float, CultureInfo.InvariantCulture, out var rating) && rating > 0)
        {
            body.Children.Add(new Border { Background = Brush("Live"), CornerRadius = new CornerRadius(3), Padding = new Thickness(4, 0, 4, 0),
                Margin = new Thickness(6, 0, 0, 10), VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Child = new TextBlock { Text = rating.ToString("0.0"), FontSize = 11, FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.White } });
        }
        if (icon != "") { var b = Icons.Badge(icon, true); b.Margin = new Thickness(6); b.HorizontalAlignment = System.Windows.HorizontalAlignment.Left; b.VerticalAlignment = System.Windows.VerticalAlignment.Top; body.Children.Add(b); }
        // Added is in Unix seconds. The cut-off is now minus 604800 seconds.
        if (v.Added > DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 7 * 24 * 3600)       // added within the last week
            body.Children.Add(new Border { Background = Brush("Live"), CornerRadius = new CornerRadius(3),
                Padding = new Thickness(4, 0, 4, 1), Margin = new Thickness(6), VerticalAlignment = System.Windows.VerticalAlignment.Top,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                Child = new TextBlock { Text = "Nieuw", FontSize = 11, FontWeight = FontWeights.Bold, Foreground = System.Windows.Media.Brushes.White } });
        // Progress is between 0 and 1, and the coloured bar is 150 * prog wide over a grey track.
        // For example, 0.4 gives 60 pixels.
        var prog = Progress(v);
        if (prog > 0)                                                                    // resume bar
        {
            body.Children.Add(new Border { Height = 4, Background = Brush("Line"), VerticalAlignment = System.Windows.VerticalAlignment.Bottom });
            body.Children.Add(new Border { Height = 4, Background = Brush("Live"), VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Width = 150 * prog });
        }
        var card = new Button { Background = System.Windows.Media.Brushes.Transparent, Padding = new Thickness(0),
                                Margin = new Thickness(0, 0, 14, 18), Width = 150, Style = (Style)FindResource("Plain") };
        card.Content = new StackPanel { Children = { body, new TextBlock { Text = title,
                                                     TextTrimming = TextTrimming.CharacterEllipsis, FontSize = 13, Margin = new Thickness(2, 6, 2, 0) } } };
        // back is set only when the card is clicked, so the detail page returns to the screen this
        // card belongs to.
        card.Click += (_, _) => { back = from; ShowDetail(v); };
        return card;
    }

    /// <summary>
    /// Films use the position under "m:" + Sid. Series use the newest position by Ts among type-"s"
    /// entries with the same Sid, and MaxBy gives null when there are none. Pos 1800 of Dur 3600
    /// gives 0.5, and the result is capped at 1.
    /// </summary>
    double Progress(VodItem v)          // resume position of a title or of its newest episode
    {
        Position p = v.Type == "m" ? (store.Positions.TryGetValue("m:" + v.Sid, out var mp) ? mp : null)
                     : store.Positions.Values.Where(q => q.Type == "s" && q.Sid == v.Sid).MaxBy(q => q.Ts);
        return p == null || p.Pos <= 0 || p.Dur <= 0 ? 0 : Math.Min(1, (double)p.Pos / p.Dur);
    }

    // ---------------- search ----------------

    void ShowSearch()
    {
        Redraw = null; back = null;
        Visit("search", ShowSearch);
        Active("Zoeken");
        // Starts the catalogue load without waiting for it.
        _ = xt.All();   // start loading the catalog
        var box = new TextBox { FontSize = 20 };
        // Mirrors every edit into searchText so the text survives navigation and can be restored
        // below.
        box.TextChanged += (_, _) => searchText = box.Text;
        var results = new Border { Margin = new Thickness(0, 18, 0, 0) };
        var stack = new Grid();
        stack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        stack.RowDefinitions.Add(new RowDefinition());
        stack.Children.Add(box);
        Grid.SetRow(results, 1);
        stack.Children.Add(results);
        Page(stack);
        box.Focus();
        // Set while Move re-shows this step (back/forward); then the previous search text goes into
        // the new box at the end.
        var wasMoving = moving;
        CancellationTokenSource cts = null;
        box.TextChanged += async (_, _) =>
        {
            // Each keystroke cancels the previous wait, so only text left unchanged for 400 ms is
            // searched. Typing "abc" quickly runs one search.
            cts?.Cancel();
            cts = new CancellationTokenSource();
            var me = cts.Token;
            try { await Task.Delay(400, me); } catch (TaskCanceledException) { return; }
            // Fewer than two non-space characters clears the results without searching.
            if (box.Text.Trim().Length < 2) { results.Child = null; return; }
            results.Child = Text("Zoeken… (de eerste keer wordt de hele catalogus geladen)", 15, "Steen");
            try
            {
                var r = await SearchAll(box.Text);
                // Results of a search overtaken by newer typing are dropped. The error text is
                // written either way.
                if (!me.IsCancellationRequested)
                    results.Child = r;
            }
            catch { results.Child = Text("Zoeken lukt niet. Controleer de internetverbinding.", 15, "Steen"); }
        };
        // Setting Text fires both handlers, so the restored search runs again, and the caret is
        // placed at the end.
        if (wasMoving) { box.Text = searchText; box.CaretIndex = box.Text.Length; }
    }

    // ---------------- saved lists ----------------

    async void ShowSaved(bool myList)
    {
        // One delegate serves as Redraw, the Visit target and the posters' return action. After
        // the await, Redraw == me confirms no other screen took over, so stale results are not
        // drawn. The error path does not check this.
        Action me = () => ShowSaved(myList);
        Redraw = me;
        Visit("saved" + myList, me);
        back = null;
        Active(myList ? "Mijn lijst" : "");
        Page(Text("Laden…", 16, "Steen"));
        try
        {
            var items = await Saved(myList);
            if (Redraw == me) Page(Stack(Text(myList ? "Mijn lijst" : "Verder kijken", 28),
                                        Gap(14), Posters(items, me)));
        }
        catch { Page(Text("Laden lukt niet. Controleer de internetverbinding.", 16, "Steen")); }
    }

    /// <summary>
    /// Builds "m:id" and "s:id" keys either from MyList or from positions with Pos &gt; 0 and a
    /// Sid, newest first. Duplicates are removed, so a series with many episode positions appears
    /// once. Keys are filtered by type prefix and capped at 1000 or 60, then turned into items from
    /// the cache or the server.
    /// </summary>
    async Task<List<VodItem>> Saved(bool myList, string type = null)
    {
        var keys = (myList
            ? store.MyList.AsEnumerable()
            : store.Positions.Where(p => p.Value.Pos > 0 && p.Value.Sid != "")
                             .OrderByDescending(p => p.Value.Ts)
                             .Select(p => (p.Value.Type == "s" ? "s:" : "m:") + p.Value.Sid)
                             .Distinct())
            .Where(k => k.Length > 2 && (type == null || k.StartsWith(type + ":")))
            .Take(myList ? 1000 : 60).ToList();
        // At most six item requests run at the same time, and cache hits never wait on the gate.
        using var gate = new SemaphoreSlim(6);
        var items = await Task.WhenAll(keys.Select(async k =>
        {
            if (store.Meta.TryGetValue(k, out var cached)) return cached;
            await gate.WaitAsync();
            // "s:123" splits into type "s" and id "123". Null replies and exceptions yield null,
            // which OfType removes below.
            try { var it = await xt.Item(k[..1], k[2..]); if (it != null) store.Meta[k] = it; return it; }
            catch { return null; }
            finally { gate.Release(); }
        }));
        // Above 3000 entries the whole cache is emptied, not trimmed, and items are fetched again
        // later.
        if (store.Meta.Count > 3000) store.Meta.Clear();    // keep the cache bounded
        store.Save(null);
        // Task.WhenAll keeps the input order, so the newest-first order of the keys survives.
        return items.OfType<VodItem>().ToList();
    }

    // ---------------- parental lock ----------------

    bool Blocked(Channel c) => store.ParentalOn && (store.Blocked.Contains(c.Key)
        || store.Blocked.Contains("g:" + catNames.GetValueOrDefault(c.Cat, "")));

    /// <summary>
    /// Unblocked channels, and any channel during an unlock window, pass straight through.
    /// Otherwise the entered pin is hashed and compared with store.PinHash. A match opens a
    /// 10-minute window for every blocked channel, and cancelling the prompt refuses without a
    /// message.
    /// </summary>
    bool Allowed(Channel c)
    {
        if (!Blocked(c) || DateTime.Now < unlockedUntil) return true;
        var pin = Ask("Deze zender is geblokkeerd. Pincode van ouderlijk toezicht:");
        if (pin == null) return false;
        // The fixed prefix plus the pin is UTF-8 encoded, hashed with SHA-256 and written as
        // lower-case hex to match the stored form.
        var hash = System.Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("alletia-pin:" + pin))).ToLowerInvariant();
        if (hash != store.PinHash) { MessageBox.Show("Onjuiste pincode.", "ALLETIA"); return false; }
        unlockedUntil = DateTime.Now.AddMinutes(10);
        return true;
    }

    // ---------------- playback ----------------

    async void PlayLive(Channel c, List<Channel> list)
    {
        // The parental check comes before FreeConnection, and either refusal stops before anything
        // is sent to the tv.
        if (!Allowed(c) || !FreeConnection()) return;
        await TakeStream();
        // cur is shared by the channel picker and Zap, so both always step from the channel
        // currently playing.
        var cur = c;
        Open(ItemFor(cur), w =>
        {
            // The picker returns null for a refused channel and leaves cur unchanged. The
            // favourite callback flips membership and saves.
            w.Live = new LiveInfo(list, epg, () => cur, ch => Allowed(ch) ? ItemFor(cur = ch) : null!, ch => store.Favs.Contains(ch.Key), ch => { store.SetFav(ch.Key, !store.Favs.Contains(ch.Key)); store.Save(); });
            w.Zap = d =>
            {
                // The offset is applied to the current channel's index. For example, index 5 with
                // d = -1 gives 4. If the current key is missing, FindIndex gives -1, so d = 1
                // lands on 0.
                int i = list.FindIndex(x => x.Key == cur.Key) + d;
                // Out-of-range or refused targets return null and keep cur as it was.
                if (i < 0 || i >= list.Count || !Allowed(list[i])) return null;
                cur = list[i];
                return ItemFor(cur);
            };
        });
    }

    /// <summary>
    /// Passes the same checks as live play, and the title shows the programme's start formatted in
    /// the current culture.
    /// </summary>
    async void PlayArchive(Channel c, Prog p)
    {
        if (!Allowed(c) || !FreeConnection()) return;
        await TakeStream();
        Open(new PlayItem($"{c.Name} – {p.Title} ({p.Start:ddd d MMM HH:mm})", xt.ArchiveUrl(c, p), "", "archive", c.Id, "", 0));
    }

    // take the stream off the tv first
    async Task<long?> TakeStream(string key = "")
    {
        // Any open player is closed first. The status then depends on whether tv.Stop returned a
        // position, and the callers here ignore the returned value.
        player?.Close();
        Status("Tv stoppen…");
        var pos = await tv.Stop(key);
        Status(pos.HasValue ? "Overgenomen van de tv" : "");
        return pos;
    }

    /// <summary>
    /// Subs returns an empty list for live and archive items and otherwise defers to xt.Subtitles.
    /// setup runs before Show, so Live and Zap are set before the window appears.
    /// </summary>
    void Open(PlayItem item, Action<PlayerWindow>? setup = null)
    {
        var w = new PlayerWindow(item, store, tv) { Owner = this,
            Subs = it => it.Type is "live" or "archive" ? Task.FromResult(new List<(string, string)>())   // live has no subtitle track
                                                        : xt.Subtitles(it.Type, it.Sid, it.Ep) };
        setup?.Invoke(w);
        // State is reset only if the closing window is still the current player, so closing an
        // older window after a newer one opened changes nothing.
        w.Closed += (_, _) => { if (player == w) { player = null; playerOnline = false; JobsTick(); } };
        // Any address starting with "http" in any letter case counts as online.
        playerOnline = item.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase);
        player = w;
        w.Show();
    }
}
