using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Primitives = System.Windows.Controls.Primitives;

namespace Alletia;

sealed partial class MainWindow
{
    /// <summary>
    /// Pushes everything the screen keeps under the link's key: the folder order, each folder's channel order
    /// and the own names.
    /// </summary>
    void PushAll()
    {
        // Without a link key there is nowhere to push to, so nothing is sent.
        if (store.Key == "")
        {
            return;
        }

        if (store.GroupOrder.Count > 0)
        {
            PushGroups();
        }

        // Both loops run over a snapshot (ToList), so the collections can change during a push
        // without breaking the enumeration.
        foreach (var gid in store.ChanOrder.Keys.ToList())
        {
            PushChannels(gid);
        }

        foreach (var (key, name) in store.MyNames.ToList())
        {
            PushName(key, name);
        }
    }

    /// <summary>
    /// Asks the link again, at most once a minute. When the lineup changed and the TV page is showing,
    /// that page is drawn again.
    /// </summary>
    async Task RefreshFromTv()
    {
        if (store.Key == "" || DateTime.Now - lastTvFetch < TimeSpan.FromMinutes(1))
        {
            return;
        }

        // The stamp is set before the fetch, so a failed fetch also waits a full minute before the
        // next try.
        lastTvFetch = DateTime.Now;
        var before = OrderJson();
        try
        {
            await tv.Fetch();
            // A fetch may bring a new sync secret.
            sync.Keys();
            store.Save();
        }
        catch (Exception) { return; }
        // The TV page is redrawn only when the lineup really changed and that page is the one on
        // screen.
        if (OrderJson() != before && activePage == "TV")
        {
            ShowLive();
        }
    }

    /// <summary>
    /// <c>Later</c> runs <paramref name="a"/> after 800 ms; a new call with the same key replaces the one still waiting.
    /// </summary>
    void Later(string key, Action a)
    {
        // Stopping the waiting timer means that, of a burst of calls with one key, only the last
        // action runs.
        if (later.TryGetValue(key, out var t))
        {
            t.Stop();
        }
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
        // The timer stops itself and leaves the table before the action runs, so the action can
        // call Later again with the same key.
        timer.Tick += (_, _) => { timer.Stop(); later.Remove(key); a(); };
        later[key] = timer;
        timer.Start();
    }

    // ---------------- order ----------------

    /// <summary>
    /// <c>Ordered</c> puts the items where the person left them; whatever the order does not know about yet goes at the end.
    /// </summary>
    public static List<T> Ordered<T>(List<T> l, Func<T, string> key, List<string> order)
    {
        // TryAdd keeps the first place of an id listed twice in the order.
        var rank = new Dictionary<string, int>();
        for (var i = 0; i < order.Count; i++)
        {
            rank.TryAdd(order[i], i);
        }

        // Unknown items get order.Count plus their own index, so they come after every known one
        // and keep their original order among themselves. OrderBy is stable. Example: order [b, a]
        // and list [a, c, b] give b=0, a=1, c=2+1=3, so the result is b, a, c.
        return l.Select((x, i) => (x, i)).OrderBy(t => rank.TryGetValue(key(t.x), out var r) ? r : order.Count + t.i).Select(t => t.x)
            .ToList();
    }

    /// <summary>
    /// <c>Move</c> moves what was dragged to where it was dropped, and gives back the order of the whole list.
    /// </summary>
    public static List<string> Move<T>(List<T> l, int from, int to, Func<T, string> key) =>
        MoveMany(l, new() { from }, to, key);

    // ---------------- drag and drop ----------------

    /// <summary>
    /// <c>MoveMany</c> moves a ctrl-selection all at once, keeping the relative order of whatever moved, and gives
    /// back the id list.
    /// </summary>
    public static List<string> MoveMany<T>(List<T> l, List<int> from, int to, Func<T, string> key)
    {
        // Out-of-range and repeated indices are dropped, and the rest are sorted, so idx[0] is the
        // topmost row being moved.
        var idx = from.Where(i => i >= 0 && i < l.Count).Distinct().OrderBy(i => i).ToList();
        // With nothing valid to move, the current order is returned unchanged.
        if (idx.Count == 0 || l.Count == 0)
        {
            return l.Select(key).ToList();
        }

        var moved = idx.Select(i => l[i]).ToList();
        // The drop target is held by item, not by index, because the indices shift once the moved
        // rows are removed. A target past either end is clamped to the first or last row.
        var target = l[Math.Clamp(to, 0, l.Count - 1)];
        // A drop below the first moved row means the move is downward, so the block goes after the
        // target. A drop above it means the block goes before the target.
        var after = to > idx[0];
        // Rows are removed from the highest index down, so the lower indices still in idx stay
        // valid.
        for (var i = idx.Count - 1; i >= 0; i--)
        {
            l.RemoveAt(idx[i]);
        }

        // Where the target stood once the moved ones were lifted out, or where it is now if it was moved too,
        // in which case it falls back where the block was.
        var at = moved.Contains(target) ? idx[0] : l.IndexOf(target) + (after ? 1 : 0);
        // Example: with [A, B, C, D], from [0] and to 2, the target is C and the move is downward.
        // After A is lifted out the list is [B, C, D], C is at 1, so the block goes in at 2 and
        // the result is [B, C, A, D].
        l.InsertRange(Math.Clamp(at, 0, l.Count), moved);
        return l.Select(key).ToList();
    }

    /// <summary>
    /// <c>Arrange</c> puts the list box in the order the screen now holds, without rebuilding it: a rebuild is what made the drop jump.
    /// </summary>
    void Arrange(ListBox lb, int skip, List<string> ids)
    {
        // While this is set, the folder list's SelectionChanged returns early, so removing and
        // inserting rows does not clear and refill the channel list.
        arranging = true;
        try
        {
            // The Tag of every row past skip must be a string id. If two rows share an id, only
            // the first of them is moved.
            var map = lb.Items.Cast<ListBoxItem>().Skip(skip).GroupBy(i => (string)i.Tag!).ToDictionary(g => g.Key, g => g.First());
            var sel = lb.SelectedItems.Cast<object>().ToList();
            for (var k = 0; k < ids.Count; k++)
            {
                // A row is moved only when it is not already in its place, so an unchanged order
                // touches nothing.
                if (map.TryGetValue(ids[k], out var it) && lb.Items.IndexOf(it) != k + skip)
                {
                    lb.Items.Remove(it);
                    lb.Items.Insert(k + skip, it);
                }
            }
            // Moving an item takes its highlight with it; give it back.
            foreach (var s in sel)
            {
                if (!lb.SelectedItems.Contains(s))
                {
                    lb.SelectedItems.Add(s);
                }
            }
        }
        finally
        {
            arranging = false;
        }
    }

    /// <summary>
    /// <c>Draggable</c> lets a list be rearranged by dragging, and lets the caller say whether a press may start a drag.
    /// A plain click never picks anything up, so this is nailed to the preview events rather than to the drop ones.
    /// </summary>
    static void Draggable(ListBox lb, Action<List<int>, int> moved, Func<MouseEventArgs, bool>? canStart = null,
        Func<List<object>>? chosen = null, Action<object>? single = null)
    {
        var start = new Point();
        object? item = null;
        // A press on an item of a larger selection, held back until it turns out not to be a drag.
        object? pending = null;
        // What is being dragged right now.
        List<object>? dragging = null;
        // Until this moment, DragOver does not act on the row under the pointer. It starts as
        // MinValue, so the first DragOver is never held back.
        var calm = DateTime.MinValue;

        lb.AllowDrop = true;
        lb.PreviewMouseLeftButtonDown += (_, e) =>
        {
            start = e.GetPosition(lb);
            pending = null;
            // A press in a text box, or one that canStart turns down, picks nothing up, so editing
            // a name in place never turns into a drag.
            item = canStart?.Invoke(e) == false || e.OriginalSource is TextBox ? null : ItemAt(lb, e.OriginalSource);
            // Already selected, with a selection around it: the click is on the way to a drag, and if it is not the
            // selection has to survive it (this press is the one that empties it).
            if (item != null && e.ClickCount == 1 && Keyboard.Modifiers == ModifierKeys.None && chosen?.Invoke() is { Count: > 1 } all && all.Contains(item))
            {
                pending = item;
                // Handling the press keeps the ListBox from narrowing the selection to this one
                // row. The narrowing happens on release instead, through single, and only when no
                // drag followed.
                e.Handled = true;
            }
        };
        // A press that never became a drag is the single pick. WPF gives the press nothing, because it is the one that deselects.
        lb.PreviewMouseLeftButtonUp += (_, _) => { if (pending is { } p) { pending = null; single?.Invoke(p); } };
        lb.PreviewMouseMove += (_, e) =>
        {
            // A drag begins only after the pointer has moved 10 pixels up or down with the button
            // still held.
            if (item == null || e.LeftButton != MouseButtonState.Pressed ||
                Math.Abs(e.GetPosition(lb).Y - start.Y) < 10)
            {
                return;
            }

            // Once a drag begins, the held-back single pick is dropped, so the selection survives
            // the drag.
            pending = null;
            // Dragging something that is already selected moves the whole selection; dragging any other item picks it up alone.
            var all = chosen?.Invoke();
            dragging = all != null && all.Contains(item) ? all : [item];
            var first = item;
            // The item is cleared before DoDragDrop, which runs until the drop. Mouse moves during
            // the drag then cannot start a second drag.
            item = null;
            try
            {
                DragDrop.DoDragDrop(lb, new DataObject("alletia", first), DragDropEffects.Move);
            }
            finally
            {
                // Clearing this in finally makes later DragOver events show None even if the drag
                // ended by an exception.
                dragging = null;
            }
        };
        lb.DragOver += (_, e) =>
        {
            e.Effects = dragging != null ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
            // Hovering over one of the rows being dragged does nothing, because moving a block
            // onto itself has no meaning.
            if (dragging == null || DateTime.Now < calm || ItemAt(lb, e.OriginalSource) is not { } x ||
                dragging.Contains(x))
            {
                return;
            }

            // Indices are found again on every DragOver, because each earlier move has already
            // changed them.
            var from = dragging.Select(lb.Items.IndexOf).Where(i => i >= 0).ToList();
            var at = lb.Items.IndexOf(x);
            if (from.Count == 0 || at < 0)
            {
                return;
            }

            // Remember where every row is, act, and then slide each one into its place, so the list reads as one movement and not a restart.
            var before = Positions(lb);
            moved(from, at);
            if (Slide(lb, before))
            {
                // While the rows slide, the row under the pointer changes by itself; wait for them to settle.
                calm = DateTime.Now.AddMilliseconds(180);
            }
        };
    }

    // ---------------- sliding into place ----------------

    static Dictionary<object, double> Positions(ListBox lb)
    {
        var p = new Dictionary<object, double>();
        foreach (var fe in Realized(lb))
        {
            var it = lb.ItemContainerGenerator.ItemFromContainer(fe);
            if (it != DependencyProperty.UnsetValue)
            {
                p[it] = fe.TranslatePoint(new(), lb).Y;
            }
        }

        return p;
    }

    /// <summary>
    /// <c>Slide</c> lays the list out again, measures where each row is now and animates it from where it was,
    /// so the list reads as one movement rather than a restart.
    /// </summary>
    static bool Slide(ListBox lb, Dictionary<object, double> before)
    {
        // Layout is forced first so that the positions read below are the ones after the move.
        lb.UpdateLayout();
        var moved = false;
        foreach (var fe in Realized(lb))
        {
            var it = lb.ItemContainerGenerator.ItemFromContainer(fe);
            if (it == DependencyProperty.UnsetValue || !before.TryGetValue(it, out var was))
            {
                continue;
            }

            // The old transform is cleared before measuring, so a slide still running does not
            // skew the new position.
            fe.RenderTransform = null;
            var dy = was - fe.TranslatePoint(new(), lb).Y;
            // A row that moved less than a pixel is left without an animation.
            if (Math.Abs(dy) < 1)
            {
                continue;
            }

            // The row starts at its old offset, dy, and eases to 0 over 160 ms. It is drawn where
            // it was and slides into its new slot.
            var t = new TranslateTransform();
            fe.RenderTransform = t;
            t.BeginAnimation(TranslateTransform.YProperty,
                new System.Windows.Media.Animation.DoubleAnimation(dy, 0, TimeSpan.FromMilliseconds(160))
                { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
            moved = true;
        }

        return moved;
    }

    /// <summary>
    /// <c>Realized</c> is the row containers the list has made so far.
    /// </summary>
    static IEnumerable<FrameworkElement> Realized(ListBox lb) =>
        ItemsHost(lb)?.Children.OfType<FrameworkElement>().ToList() ?? [];

    /// <summary>
    /// <c>ItemsHost</c> is the panel the rows are laid out in.
    /// </summary>
    static Panel? ItemsHost(DependencyObject d)
    {
        // This is a depth-first search. It returns the first panel marked as the items host, or
        // null before the template is applied.
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(d); i++)
        {
            var c = VisualTreeHelper.GetChild(d, i);
            if (c is Panel { IsItemsHost: true } p)
            {
                return p;
            }

            if (ItemsHost(c) is { } f)
            {
                return f;
            }
        }

        return null;
    }

    // ---------------- editing a name ----------------

    /// <summary>
    /// <c>EditName</c> edits a name where it stands: in the row's own header if there is one, and as a small box over the target otherwise.
    /// </summary>
    static void EditName(string current, Action<string> done, ListBoxItem? inItem = null,
        FrameworkElement? at = null, double x = 0, double width = 220)
    {
        var box = new TextBox { Text = current, FontSize = 14, Width = width };
        var over = false;
        var old = inItem?.Content;
        Primitives.Popup? pop = null;
        void End(bool save)
        {
            // End can be reached twice, for example by Enter and then by the loss of focus that
            // follows. The flag makes it act only once.
            if (over)
            {
                return;
            }

            over = true;
            if (pop != null)
            {
                pop.IsOpen = false;
            }
            if (inItem != null)
            {
                // The row's original content is put back whether the edit is saved or cancelled.
                inItem.Content = old;
            }

            if (save)
            {
                done(box.Text);
            }
        }
        box.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter) { End(true); e.Handled = true; }
            else if (e.Key == Key.Escape) { End(false); e.Handled = true; }
        };
        // Leaving the box counts as accepting the text.
        box.LostKeyboardFocus += (_, _) => End(true);
        if (inItem != null)
        {
            inItem.Content = box;
        }
        else
        {
            pop = new() { PlacementTarget = at, Placement = Primitives.PlacementMode.Relative, HorizontalOffset = x,
                VerticalOffset = 12, Child = box, AllowsTransparency = true, IsOpen = true };
        }

        // Focus is given at Input priority, after the box is in the visual tree. Focusing it right
        // away could fail.
        box.Dispatcher.BeginInvoke(() => { box.Focus(); box.SelectAll(); }, DispatcherPriority.Input);
    }

    /// <summary>
    /// <c>SetName</c> stores an own name and pushes it when the screen is linked. Without a link, an empty name is dropped.
    /// </summary>
    void SetName(string key, string name)
    {
        // The name is stored even when it is empty. With a link, the empty name is pushed so the
        // far side learns of the change.
        store.MyNames[key] = name;
        store.Save();
        if (store.Key != "")
        {
            PushName(key, name);
        }
        else if (name == "")
        {
            // Without a link, nothing needs to learn of an empty name, so it is removed from the
            // store entirely.
            store.MyNames.Remove(key);
            store.Save();
        }
    }

    // ---------------- small things ----------------

    static object? ItemAt(ItemsControl lb, object src)
    {
        var d = src as DependencyObject;
        // The item is returned only if the source sits inside one of the list's row containers.
        // Anything else gives null.
        return d != null && ItemsControl.ContainerFromElement(lb, d) is { } c &&
               lb.ItemContainerGenerator.ItemFromContainer(c) is { } it && it != DependencyProperty.UnsetValue
            ? it
            : null;
    }

    /// <summary>
    /// <c>Menu</c> is the right mouse button. An entry without an action is shown greyed, and an empty menu is not opened.
    /// </summary>
    static void Menu(UIElement at, IEnumerable<(string text, Action? go)> items)
    {
        var m = new ContextMenu { PlacementTarget = at, Placement = Primitives.PlacementMode.MousePoint };
        foreach (var (text, go) in items)
        {
            var mi = new MenuItem { Header = text, IsEnabled = go != null };
            if (go != null)
            {
                mi.Click += (_, _) => go();
            }
            m.Items.Add(mi);
        }

        // An empty menu is never opened.
        if (m.Items.Count > 0)
        {
            m.IsOpen = true;
        }
    }

    // ---------------- the folders ----------------

    /// <summary>
    /// <c>OrderSection</c> is the whole of the folders page: two lists next to each other, the folders and what is inside
    /// whichever folder is picked, and buttons that do the same as dragging.
    /// </summary>
    UIElement OrderSection()
    {
        var panel = new StackPanel();
        panel.Children.Add(Text("Sleep een map of zender naar een andere plek, of kies hem en gebruik Omhoog en Omlaag. Met Ctrl of Shift kies je er meer, die samen meegaan. " +
                                "Dat kan ook direct in de TV gids, en met de rechtermuisknop.",
            14, "Steen", 0, 640));
        ListBox groups;
        ListBox chans;
        var grid = new Grid { Margin = new(0, 16, 0, 0) };
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new(16) });
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.Children.Add(groups = new() { Height = 420, FontSize = 15, SelectionMode = SelectionMode.Extended });
        grid.Children.Add(chans = new() { Height = 420, FontSize = 15, SelectionMode = SelectionMode.Extended });
        Grid.SetColumn(chans, 2);
        panel.Children.Add(grid);

        var all = new List<Channel>();
        var cats = new List<Category>();
        // The folders in the order they are drawn.
        var gl = new List<(string gid, string label)>();
        // The channels of the folder that is open, in the order they are drawn.
        var cl = new List<Channel>();

        groups.SelectionChanged += (_, _) =>
        {
            if (arranging)
            {
                return;
            }

            chans.Items.Clear();
            cl = [];
            if (SelectedGroup() is { } gid)
            {
                var stars = store.Favs;
                // The own order, else the one the tv has (a pushed own order is kept there).
                foreach (var ch in InGroup(gid, all))
                {
                    chans.Items.Add(new ListBoxItem { Content = $"{ch.Num}   {ch.Name}" + (stars.Contains(ch.Key) ? "  ★" : ""), Tag = ch.Key });
                    cl.Add(ch);
                }
            }
        };

        // The two lists get the same drag behaviour. A single pick selects just the pressed row.
        Draggable(groups, MoveGroups, null, () => groups.SelectedItems.Cast<object>().ToList(), o => groups.SelectedItem = o);
        Draggable(chans, MoveChans, null, () => chans.SelectedItems.Cast<object>().ToList(), o => chans.SelectedItem = o);

        // The same moves as dragging, for whoever would rather use buttons.
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 12, 0, 0) };
        void Btn(string text, Action go)
        {
            var b = new Button { Content = text, Padding = new(8), Margin = new(0, 0, 8, 0) };
            b.Click += (_, _) => go();
            bar.Children.Add(b);
        }

        Btn("Map omhoog", () => Step(groups, MoveGroups, -1));
        Btn("Map omlaag", () => Step(groups, MoveGroups, 1));
        Btn("Zender omhoog", () => Step(chans, MoveChans, -1));
        Btn("Zender omlaag", () => Step(chans, MoveChans, 1));
        Btn("Standaardvolgorde", () =>
        {
            // This resets the selected folder's channel order only when a channel in it is
            // selected. Otherwise it resets the folder order.
            if (SelectedGroup() is { } gid && chans.SelectedIndex >= 0)
            {
                // ResetOrder also tells the tv; a push of the removed order would send nothing.
                ResetOrder(gid);
            }
            else
            {
                ResetOrder(null);
            }

            // A reset is followed by a full rebuild, because the stored order is gone and Ordered
            // falls back to the source order.
            Rebuild();
        });
        panel.Children.Add(bar);
        panel.Loaded += async (_, _) => await Load();

        return panel;

        string? SelectedGroup() => (groups.SelectedItem as ListBoxItem)?.Tag as string;

        void MoveGroups(List<int> f, int at)
        {
            // gl holds the folders in the order drawn, so its indices match the rows of the list
            // box.
            var ids = MoveMany(gl, f, at, x => x.gid);
            store.GroupOrder.Clear();
            store.GroupOrder.AddRange(ids);
            store.Save();
            PushGroups();
            Arrange(groups, 0, ids); // Put away in place, so that the drop does not jump.
        }

        void MoveChans(List<int> f, int at)
        {
            if (SelectedGroup() is not { } gid)
            {
                return;
            }

            // cl is rebuilt on every folder pick, so indices from the channel list box match it.
            var ids = MoveMany(cl, f, at, x => x.Key);
            store.ChanOrder[gid] = ids;
            store.Save();
            PushChannels(gid);
            Arrange(chans, 0, ids);
        }

        void Step(ListBox lb, Action<List<int>, int> move, int by)
        {
            var sel = lb.SelectedItems.Cast<object>().Select(lb.Items.IndexOf).Where(i => i >= 0).OrderBy(i => i).ToList();
            if (sel.Count == 0)
            {
                return;
            }

            // A step moves the whole selection one row past its outer edge. At the top or bottom
            // of the list it does nothing.
            var to = by < 0 ? sel[0] - 1 : sel[^1] + 1;
            if (to < 0 || to >= lb.Items.Count)
            {
                return;
            }

            move(sel, to);
        }

        async Task Load()
        {
            all = await Lineup();
            cats = await Groups();
            Rebuild();
        }

        void Rebuild()
        {
            // The folder list must be rebuilt before the channel list. Clearing the folders fires
            // SelectionChanged, which clears the channels too.
            groups.Items.Clear();
            chans.Items.Clear();
            cl = [];
            gl.Clear();
            // Once pushed, the own order lives in the tv's groups (PushGroups clears GroupOrder).
            foreach (var c in Ordered(cats, x => x.Id, store.GroupOrder.Count > 0 ? store.GroupOrder : GuideGroups(cats).ConvertAll(g => g.Cat)))
            {
                // An own name is stored under "g:" plus the folder id. An empty own name falls
                // back to the source name, and own names are drawn in italics.
                var own = store.MyNames.GetValueOrDefault("g:" + c.Id);
                var label = string.IsNullOrEmpty(own) ? c.Name : own;
                groups.Items.Add(new ListBoxItem
                {
                    Content = label,
                    Tag = c.Id,
                    FontStyle = !string.IsNullOrEmpty(own) ? FontStyles.Italic : FontStyles.Normal
                });
                gl.Add((c.Id, label));
            }
        }
    }

    /// <summary>
    /// <c>SearchAll</c> is what Ctrl-F looks for: the videos and the series from the provider, and the lineup
    /// and what is playing on it over the next while.
    /// </summary>
    async Task<UIElement> SearchAll(string q)
    {
        var vod = await xt.Search(q);
        var all = await Lineup();
        var words = q.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // A channel matches only if every word is in its name, ignoring case. Channels numbered 0
        // sort last, and at most 40 are shown.
        var chans = all.Where(c =>
                words.All(w => c.Name.Contains(w, StringComparison.CurrentCultureIgnoreCase)))
            .OrderBy(new SearchView { Main = this }.FavRank).ThenBy(c => c.Num == 0 ? int.MaxValue : c.Num).Take(40).ToList();
        // Programme search runs only once the EPG is loaded. Otherwise the list stays empty.
        var shows = epg.Ready ? epg.Search(q, all, 60) : [];
        var body = new StackPanel();
        UIElement Row(string title, string sub, Action go, bool tight)
        {
            var b = new Button { HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new(tight ? 6 : 12), Margin = new(0, 2, 0, 0) };
            var s = new StackPanel();
            s.Children.Add(new TextBlock { Text = title, FontSize = 15 });
            if (sub != "")
            {
                s.Children.Add(new TextBlock { Text = sub, FontSize = 12, Foreground = Brushes.Gray });
            }

            b.Content = s;
            b.Click += (_, _) => go();
            return b;
        }
        void Part(string heading, List<VodItem> items)
        {
            if (items.Count == 0)
            {
                return;
            }

            body.Children.Add(Text($"{heading}  ({items.Count})", 20, null, 18));
            foreach (var v in items)
            {
                body.Children.Add(Row($"{v.Name}{(v.Year is { } y ? $" ({y})" : "")}", "",
                    () => { Status("Even geduld, " + v.Name); ShowDetail(v); }, tight: true));
            }
        }
        Part("Films", vod.Where(v => v.Type == "m").ToList());
        Part("Series", vod.Where(v => v.Type == "s").ToList());
        if (chans.Count > 0)
        {
            body.Children.Add(Text($"Kanalen  ({chans.Count})", 20, null, 18));
            foreach (var c in chans)
            {
                var p = epg.Now(c);
                body.Children.Add(Row((c.Num > 0 ? c.Num + "   " : "") + c.Name, p != null ? $"{p.Start:HH:mm}  {p.Title}" : "", () => PlayLive(c, [c]), tight: true));
            }
        }
        if (shows.Count > 0)
        {
            body.Children.Add(Text($"Programma's  ({shows.Count})", 20, null, 18));
            var now = DateTime.Now;
            foreach (var (c, p) in shows)
            {
                bool live = p.Start <= now && p.Stop > now, past = p.Stop <= now;
                // A reminder is identified by its channel id and start time together, the same
                // pair that ToggleReminder removes by.
                bool rem = store.Reminders.Any(r => r.ChannelId == c.Id && r.Start == p.Start);
                var lede = live ? "● NU" : past ? "⏺ terugkijken" : rem ? "🔔 herinnering staat" : "kies voor een herinnering";
                body.Children.Add(Row(p.Title, $"{c.Name}  ·  {p.Start:ddd d MMM HH:mm}  ·  {lede}",
                    () =>
                    {
                        if (live) { PlayLive(c, [c]); }
                        else if (past) { if (c.ArchiveDays > 0) { PlayArchive(c, p); } else { Status("Niet terug te kijken."); } }
                        else { ToggleReminder(c, p); ShowSearchAgain(q); }
                    }, tight: true));
            }
        }
        if (body.Children.Count == 0)
        {
            body.Children.Add(Text(epg.Ready ? "Niets gevonden." : "Niets gevonden. (Programma's zoeken kan zodra de EPG geladen is.)",
                16, "Steen", 0));
        }

        return new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    async void ShowSearchAgain(string q)
    {
        // Re-render the search page in place after toggling a reminder.
        if (page.Child is Grid g && g.Children.OfType<Border>().FirstOrDefault() is { } b)
        {
            b.Child = await SearchAll(q);
        }
    }

    void ToggleReminder(Channel c, Prog p)
    {
        // RemoveAll returning 0 means no reminder existed for this channel and start time, so one
        // is added. Otherwise the existing ones are removed.
        if (store.Reminders.RemoveAll(r => r.ChannelId == c.Id && r.Start == p.Start) == 0)
        {
            store.Reminders.Add(new(c.Id, c.Name, p.Start, p.Title));
            Status($"Herinnering: {p.Title}, {p.Start:ddd HH:mm}");
        }
        else
        {
            Status("Herinnering verwijderd");
        }

        store.Save();
    }
}
