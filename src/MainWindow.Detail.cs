/*
 * Builds the detail page for a film or series, plus the small layout helpers this page and others
 * share. ShowDetail shows a loading text and fetches details through xt.Info. It then assembles a
 * backdrop with gradient overlays, a row of action buttons and, for series, a season-by-season
 * episode list from Episodes. The buttons call Play, which works out a start position and opens a
 * player whose closing rebuilds the detail page. Redraw marks which page is current across awaits,
 * and the episodes field feeds the player's Next callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Alletia;

/// <summary>
/// Het venster. Het heeft geen eigen inhoud: het kiest een pagina en toont die.
/// </summary>
sealed partial class MainWindow : Window
{
    async void ShowDetail(VodItem v)
    {
        Action me = null;
        // The delegate `me` identifies this particular call. Redraw is compared with it after each
        // await to tell whether the user has moved on to another page in the meantime.
        Redraw = me = () => ShowDetail(v);
        Visit("detail" + v.Type + v.Sid, me);
        // Stores a copy of the item with Added reset to 0, under a key such as "m:123" made from
        // type and sid.
        store.Meta[v.Type + ":" + v.Sid] = v with { Added = 0 };
        Page(Text("Laden…", 16, "Steen", 0, double.PositiveInfinity));

        VodInfo ep;
        try { ep = await xt.Info(v); }
        catch
        {
            // The error page is shown only if this call is still the current page, so a late
            // failure cannot cover a newer page.
            if (Redraw == me) Page(Stack(Text("Laden lukt niet.", 18, null, 0, double.PositiveInfinity), BackButton()));
            return;
        }
        // Another page took over while the details were loading, so the stale result is dropped.
        if (Redraw != me) return;

        // The star widths split the row 30/70. Any picture goes into the right column, and the
        // text panel spans both.
        var backdrop = new Grid { MinHeight = 400, ClipToBounds = true };
        backdrop.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(30, GridUnitType.Star) });
        backdrop.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70, GridUnitType.Star) });
        // The Grafiet brush is cast to SolidColorBrush so its colour can be reused below with
        // different alpha values.
        var grey = ((SolidColorBrush)Brush("Grafiet")).Color;
        // Plaatje hoog en rechts (de crop blijft boven in beeld, en het gezicht
        // zit meestal in het bovendeel). Tekst blijft links op een donkere vlak.
        if (Uri.TryCreate(ep.Backdrop != "" ? ep.Backdrop : v.Icon, UriKind.Absolute, out var img) && (img.Scheme == "http" || img.Scheme == "https"))
        {
            // Reached only when the chosen URL, the episode-info backdrop or else the item icon,
            // is an absolute http or https address. Otherwise the overlays sit on an empty right
            // column.
            var pic = new Border { Height = 400, CornerRadius = new CornerRadius(18), VerticalAlignment = VerticalAlignment.Top, Background = new ImageBrush(new BitmapImage(img)) { Stretch = Stretch.UniformToFill, AlignmentY = AlignmentY.Center } };
            Grid.SetColumn(pic, 1);
            backdrop.Children.Add(pic);
        }
        // The horizontal gradient (angle 0) is opaque grey over the left 30%, drops to alpha 176
        // at 55% and to alpha 48 at the right edge. This keeps the left-hand text readable over
        // the picture.
        var veil = new Border { Background = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(grey, 0), new GradientStop(grey, 0.3),
                new GradientStop(Color.FromArgb(176, grey.R, grey.G, grey.B), 0.55),
                new GradientStop(Color.FromArgb(48, grey.R, grey.G, grey.B), 1),
            }, 0) };
        // The vertical gradient (angle 90) stays transparent down to 35%, reaches alpha 192 at 75%
        // and is opaque at the bottom, so the picture fades into the page.
        var fade = new Border { Background = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(Color.FromArgb(0, grey.R, grey.G, grey.B), 0.35),
                new GradientStop(Color.FromArgb(192, grey.R, grey.G, grey.B), 0.75),
                new GradientStop(grey, 1),
            }, 90) { MappingMode = BrushMappingMode.RelativeToBoundingBox } };
        // Both overlays are added after the picture, so they paint over it. The panel is added
        // last and so lies on top of everything.
        Grid.SetColumnSpan(veil, 2); Grid.SetColumnSpan(fade, 2);
        backdrop.Children.Add(veil);
        backdrop.Children.Add(fade);
        // Keeps only the non-empty parts. The rating is left out when it is empty or "0". For
        // example, year "2019", genre "" and rating "7.1" give "2019  ·  ★ 7.1".
        var meta = string.Join("  ·  ", new[] { ep.Year, ep.Genre, v.Rating is { Length: > 0 } and not "0" ? "★ " + v.Rating : "" }.Where(s => s != ""));
        var blurb = Text(ep.Plot, 14, null, 14, 600);
        // At 21 px per line, the 120 px limit allows about five lines before the word ellipsis.
        blurb.MaxHeight = 120; blurb.TextTrimming = TextTrimming.WordEllipsis; blurb.LineHeight = 21;
        var panel = Stack(Icons.Tagged(v.Name, 28), Text(meta, 14, "Steen", 6, 600), blurb,
            Text(ep.Cast == "" ? "" : "Met " + ep.Cast, 12, "Steen", 10, 600));
        panel.Margin = new Thickness(0, 36, 24, 24);
        Grid.SetColumnSpan(panel, 2);
        backdrop.Children.Add(panel);

        // De knoppen staan op een eigen regel, niet tussen de informatie in.
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 26, 0, 26) };
        // Only the backdrop and buttons go in here for now. A series gets its episode list
        // appended below them.
        var bodyStack = Stack(backdrop, buttons);

        if (v.Type == "m")
        {
            var mark = store.Resume("m:" + v.Sid);
            // With a saved mark there are two buttons: resume from the mark, shown as a clock
            // time, or restart with fromStart set.
            if (mark > 0) { Action("Hervatten " + Clock(mark), () => Play(v, null, false), true, Icons.Play); Action("Vanaf het begin", () => Play(v, null, true), false, null); }
            else Action("Afspelen", () => Play(v, null, false), true, Icons.Play);
        }
        else if (ep.Episodes.Count > 0)
        {
            // Finds the key of the most recently stamped position among this series' episodes, or
            // null if none has been watched.
            var last = store.Positions.Where(InSeries).OrderByDescending(p => p.Value.Ts).Select(p => p.Key).FirstOrDefault();
            // Falls back to the first episode when nothing was watched or the watched episode is
            // no longer listed. The label says "Hervatten" only if that episode has a resume mark.
            var next = ep.Episodes.FirstOrDefault(e => "e:" + e.Id == last) ?? ep.Episodes[0];
            Action((store.Resume("e:" + next.Id) > 0 ? "Hervatten" : "Afspelen") + $" S{next.Season} A{next.Num}", () => Play(v, next, false), true, Icons.Play);
            // The episode list opens on the season of the episode the main button would play.
            bodyStack.Children.Add(Episodes(v, ep.Episodes, next.Season));
            // Kept in a field so the player's Next callback can step through the same list.
            episodes = ep.Episodes;
        }
        if (v.Type == "m") Action("Downloaden", () => Download(v, null), false, Icons.Download);
        Action(store.MyList.Contains(v.Type + ":" + v.Sid) ? "✓ Mijn lijst" : "+ Mijn lijst", () =>
        {
            store.SetMyList(v.Type + ":" + v.Sid, !store.MyList.Contains(v.Type + ":" + v.Sid));
            store.Save();
            // Rebuilds the whole page so the button label shows the new list state. This also
            // replaces Redraw with a new identity.
            ShowDetail(v);
        }, false, null);

        // The page is swapped in only after every button has been added to the row.
        Page(new ScrollViewer { Content = bodyStack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        // A watched episode of this series: episode keys carry the series id in their Position.
        bool InSeries(KeyValuePair<string, Position> p) => p.Key.StartsWith("e:") && p.Value.Type == "s" && p.Value.Sid == v.Sid;

        // One button in the row under the backdrop, with an icon in front of the text when given.
        void Action(string text, Action go, bool primary, string? icon)
        {
            // The icon variant is chosen by comparing against the play icon, so only play buttons
            // get that treatment.
            var b = new Button { Content = icon == null ? text : (object)Icons.With(icon, text, icon == Icons.Play), Margin = new Thickness(0, 0, 10, 0) };
            if (primary) b.Style = (Style)FindResource("Primary");
            b.Click += (_, _) => go();
            buttons.Children.Add(b);
        }
    }

    Grid Columns(FrameworkElement left, UIElement right, string key, double width)
    {
        var grid = new Grid();
        // The width saved under key, or the given default, is clamped to 140..700. A saved 900,
        // for instance, opens at 700.
        var col = new ColumnDefinition { Width = new GridLength(Math.Clamp(store.Widths.GetValueOrDefault(key, width), 140, 700)), MinWidth = 140, MaxWidth = 700 };
        grid.ColumnDefinitions.Add(col);
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(56) });
        grid.ColumnDefinitions.Add(new() { MinWidth = 240 });
        var line = new Border { Width = 2, CornerRadius = new CornerRadius(1), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 4) };
        line.SetResourceReference(Border.BackgroundProperty, "Line");
        // PreviousAndNext makes the drag move width between the left column and the right column,
        // leaving the 56 px middle fixed.
        var split = new GridSplitter { Width = 56, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent, Focusable = false, ResizeBehavior = GridResizeBehavior.PreviousAndNext, Cursor = Cursors.SizeWE, ToolTip = "Sleep om de breedte aan te passen" };
        split.MouseEnter += (_, _) => line.SetResourceReference(Border.BackgroundProperty, "Steen");
        split.MouseLeave += (_, _) => line.SetResourceReference(Border.BackgroundProperty, "Line");
        // Saves the width the column actually has after the drag, so the clamp above rarely
        // changes it on the next build.
        split.DragCompleted += (_, _) => { store.Widths[key] = col.ActualWidth; store.Save(); };
        // NaN clears any fixed width, so the left element fills whatever the column gives it.
        left.Width = double.NaN;
        Grid.SetColumn(line, 1);
        Grid.SetColumn(split, 1);
        Grid.SetColumn(right, 2);
        grid.Children.Add(left);
        grid.Children.Add(line);
        // The splitter shares column 1 with the line but is added after it, so it lies on top and
        // receives the mouse.
        grid.Children.Add(split);
        grid.Children.Add(right);
        return grid;
    }

    /// <summary>
    /// Afleveringen per seizoen. Je bladert één seizoen tegelijk met een keuzelijst.
    /// </summary>
    UIElement Episodes(VodItem v, List<Episode> eps, int season)
    {
        // Distinct keeps first-appearance order. The combo label shows position, for example
        // "Seizoen 3  (2 / 4)".
        var seasons = eps.Select(e => e.Season).Distinct().ToList();
        var pick = new ComboBox { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 12) };
        foreach (var s in seasons) pick.Items.Add(new ComboBoxItem { Content = $"Seizoen {s}  ({seasons.IndexOf(s) + 1} / {seasons.Count})", Tag = s });
        var list = new StackPanel();
        pick.SelectionChanged += (_, _) =>
        {
            list.Children.Clear();
            // The handler rebuilds the list from scratch for the season stored in the selected
            // item's Tag.
            foreach (var e in eps.Where(e => e.Season == (int)((ComboBoxItem)pick.SelectedItem).Tag))
            {
                var key = "e:" + e.Id;
                // Progress is clamped to 0..1. The filled bar is 160·fill pixels wide, so 0.5
                // draws 80 px.
                var fill = Math.Clamp(store.Progress(key), 0, 1);
                // Balk onder de aflevering toont tot waar je kijkt.
                var bar = fill > 0.02
                    ? new Grid { Height = 4, Margin = new Thickness(0, 6, 0, 0), Children = { new Border { Background = Brush("Line") },
                                 new Border { Background = Brush("Ember"), HorizontalAlignment = HorizontalAlignment.Left, Width = 160 * fill } } }
                    : null;
                var info = Stack(Label($"S{e.Season} A{e.Num}  {e.Title}"),
                    Text(e.Plot, 12, "Steen", 2, 520),
                    Text((e.Length > 0 ? $"{e.Length} min" : "") + (fill > 0.97 ? "  ·  gezien" : fill > 0.02 ? "  ·  ▶ hervatten" : ""), 12, "Steen", 4, 520), bar);
                ItemRow(() => Play(v, e, false), e.Image, store.Resume(key) > 0 ? Icons.Hervat : Icons.Play, info, null,
                    "Deze aflevering bekijken", () => Download(v, e));
            }
        };
        // Setting the index after attaching the handler fires it once and fills the list. An
        // unknown season gives IndexOf −1, and Max turns that into the first season.
        pick.SelectedIndex = Math.Max(0, seasons.IndexOf(season));
        return Stack(pick, list);

        // One episode: play button, still, the episode's text, and a download button at the end.
        void ItemRow(Action play, string image, string icon, UIElement info, UIElement? extra, string tip, Action save)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 16) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            // Four columns: play button, still, text taking the remaining width, and the end
            // buttons.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var go = new Button { Content = Icons.Icon(icon, 24, true), ToolTip = tip, Padding = new Thickness(10), Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Top };
            go.Click += (_, _) => play();
            row.Children.Add(go);
            // The still is added only for absolute http or https image URLs. Otherwise column 1
            // stays empty and collapses as Auto.
            if (Uri.TryCreate(image, UriKind.Absolute, out var img) && (img.Scheme == "http" || img.Scheme == "https"))
            {
                var still = new Border { Width = 160, Height = 90, CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 14, 0), VerticalAlignment = VerticalAlignment.Top,
                                         Background = new ImageBrush(new BitmapImage(img)) { Stretch = Stretch.UniformToFill } };
                Grid.SetColumn(still, 1);
                row.Children.Add(still);
            }
            Grid.SetColumn(info, 2);
            row.Children.Add(info);
            var end = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(14, 0, 0, 0) };
            if (extra != null) end.Children.Add(extra);
            var dl = new Button { Content = Icons.Icon(Icons.Download, 20), ToolTip = "Downloaden", Padding = new Thickness(8) };
            dl.Click += (_, _) => save();
            end.Children.Add(dl);
            Grid.SetColumn(end, 3);
            row.Children.Add(end);
            list.Children.Add(row);
        }
    }

    Button BackButton()
    {
        var b = new Button { Content = "Terug" };
        // Uses the stored back action when there is one, and otherwise opens the film browse page
        // "m".
        b.Click += (_, _) => (back ?? (() => ShowBrowse("m")))();
        return b;
    }

    async void Play(VodItem v, Episode e, bool fromStart)
    {
        // Films are keyed "m:sid" and episodes "e:id". The same keys are used for resume marks and
        // progress.
        var key = e == null ? "m:" + v.Sid : "e:" + e.Id;
        // Nothing plays unless FreeConnection reports true.
        if (!FreeConnection()) return;
        var at = await TakeStream(key);
        // Reads as fromStart ? 0 : (at ?? resume mark). A position from TakeStream wins over the
        // stored mark.
        long pos = fromStart ? 0 : at ?? store.Resume(key);
        var name = e == null ? v.Name : v.Name + $" – S{e.Season} A{e.Num}";
        Open(new PlayItem(name, e == null ? xt.FilmUrl(v) : xt.EpisodeUrl(e), key, v.Type, v.Sid, e?.Id ?? "", pos, false), w =>
        {
            w.Closed += (_, _) =>
            {
                if (w.HandedBack) Status("De tv speelt verder");
                // On close the detail page is rebuilt, so progress bars and resume labels show the
                // new position.
                ShowDetail(v);
            };
            if (e != null) w.Next = () =>
            {
                // Looks up the current episode in the episodes field. A missing id gives −1 + 1 =
                // 0, and the check below stops. Assigning e moves the captured episode forward, so
                // each call advances one step: from index 4, say, to index 5.
                var i = episodes.FindIndex(x => x.Id == e.Id) + 1;
                if (i <= 0 || i >= episodes.Count) return null;
                e = episodes[i];
                return new PlayItem(v.Name + $" – S{e.Season} A{e.Num}", xt.EpisodeUrl(e), "e:" + e.Id, v.Type, v.Sid, e.Id, store.Resume("e:" + e.Id), false);
            };
        });
    }

    void Page(UIElement e)
    {
        page.Child = e;
    }

    static string Clock(long ms)
    {
        var t = TimeSpan.FromMilliseconds(ms);
        // Hours appear only from one hour up. For example, 3,725,000 ms gives "1:02:05" and 65,000
        // ms gives "1:05".
        return t.ToString(ms >= 3600000 ? @"h\:mm\:ss" : @"m\:ss");
    }

    static FrameworkElement Gap(double h) => new Border { Height = h };

    static TextBlock Label(string s)
    {
        var t = Text(s, 17, "Steen", 18, double.PositiveInfinity);
        t.FontWeight = FontWeights.SemiBold;
        return t;
    }

    static StackPanel Stack(params UIElement[] items)
    {
        var p = new StackPanel();
        // Null items are skipped, so callers can pass optional elements such as an absent progress
        // bar.
        foreach (var item in items) if (item != null) p.Children.Add(item);
        return p;
    }

    static TextBlock Text(string s, double size, string brush = null, double top = 0, double maxWidth = double.PositiveInfinity)
    {
        var t = new TextBlock { Text = s, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, top, 0, 0), MaxWidth = maxWidth, HorizontalAlignment = HorizontalAlignment.Left };
        if (brush != null) t.Foreground = Brush(brush);
        // Sizes of 18 and up are always semibold, on top of any font weight the caller sets.
        if (size >= 18) t.FontWeight = FontWeights.SemiBold;
        return t;
    }

    /// <summary>
    /// Shows a modal dialog with a masked input. It returns the typed text after OK or Enter, and
    /// null when the dialog is closed any other way.
    /// </summary>
    string Ask(string question)
    {
        var box = new PasswordBox { Margin = new Thickness(0, 12, 0, 12) };
        var ok = new Button { Content = "OK", Style = (Style)FindResource("Primary"), IsDefault = true, HorizontalAlignment = HorizontalAlignment.Left };
        var dlg = new Window
        {
            Owner = this, Title = "ALLETIA", Width = 420, SizeToContent = SizeToContent.Height,
            Background = Brush("Grafiet"), Foreground = Brush("Krijt"),
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize,
            Content = new Border { Padding = new Thickness(20), Child = Stack(Text(question, 15), box, ok) },
        };
        DarkTitle(dlg);
        // Setting DialogResult closes the dialog and makes ShowDialog return true.
        ok.Click += (_, _) => dlg.DialogResult = true;
        dlg.Loaded += (_, _) => box.Focus();
        return dlg.ShowDialog() == true ? box.Password : null;
    }

    async Task LoadGuide()
    {
        try
        {
            var chans = await xt.Channels();
            Status("EPG laden…");
            // The guide is loaded for the largest archive span of any channel. An empty channel
            // list makes Max throw, which ends in the error status below.
            await epg.Load(xt.EpgUrl, chans, chans.Max(c => c.ArchiveDays));
            Status("");
            // Redraws the current page so it can pick up the new guide data.
            Redraw?.Invoke();
        }
        catch { Status("De EPG kon niet geladen worden."); }
    }

    /// <summary>
    /// A programme counts as reminded when a reminder matches both its channel id and its start.
    /// </summary>
    bool HasReminder(Channel c, Prog p) => store.Reminders.Any(r => r.ChannelId == c.Id && r.Start == p.Start);
}
