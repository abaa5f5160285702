/*
 * Drives the interactive side of the live programme guide: the details panel with its action
 * buttons, Ctrl/Shift multi-selection of channels, context menus for channels and groups,
 * reordering, renaming, and keyboard and wheel navigation. Selecting a group fills `shown`. The
 * list's selection then calls `ShowDetails`, which records the choice in `GuideRow.Selected` and
 * rebuilds the buttons. `GuideRow.Marked` holds the multi-selection as channel keys, and `anchor`
 * holds the start point for Shift ranges. Changes to order, favourites or names are written to
 * `main.store` and saved. Channel and group order changes are then handed to `main.Later`, and
 * `GuideRow.Changed` is raised so rows redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Alletia;

sealed partial class MainWindow : Window
{
    sealed partial class LiveGuide
    {
        /// <summary>
        /// Only Shift+wheel is taken: the delta scrolls the timeline sideways, so a wheel-up of 120
        /// moves `bar` 120 units toward earlier times. Without Shift the event stays unhandled and
        /// normal vertical scrolling happens.
        /// </summary>
        internal void OnGuideWheel(object a, MouseWheelEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Shift) { ScrollTo(bar!.Value - e.Delta); e.Handled = true; }
        }
        /// <summary>
        /// `p` may be null for a channel without a programme. The button panel is rebuilt on every
        /// call, and the button handlers call this method again so their labels follow the new
        /// state.
        /// </summary>
        internal void ShowDetails(Channel c, Prog p)
        {
            GuideRow.Selected = (c, p);
            GuideRow.Changed?.Invoke();
            DateTime now = DateTime.Now;
            // A programme counts as archived only if it has ended and started within the channel's
            // archive window. With `ArchiveDays` 7, one that started 8 days ago is excluded even
            // though it ended.
            bool archived = p != null && p.Stop <= now && c.ArchiveDays > 0 && p.Start >= now.AddDays(-c.ArchiveDays);
            string label = Icons.Label(c.Name).Label;
            title!.Text = p?.Title ?? label;
            // Duration is whole minutes, so a 20:00–21:30 programme shows "90 min". Archived
            // programmes get an extra marker at the end.
            @when!.Text = p == null ? label : $"{label}  ·  {p.Start:ddd d MMM  HH:mm}–{p.Stop:HH:mm}  ·  {(int)(p.Stop - p.Start).TotalMinutes} min" + (archived ? "  ·  ● terugkijken" : "");
            desc!.Text = p?.Desc ?? "";
            buttons!.Children.Clear();
            bool later = p != null && p.Start > now;
            var watch = Icons.With(Icons.Play, archived ? "Terugkijken" : "Kijk live");
            var view = new Button { Style = (Style)main!.FindResource("Primary"), Content = watch };
            // `shown` is passed along so live playback knows the current channel list.
            view.Click += (_, _) => { if (archived) main!.PlayArchive(c, p!); else main!.PlayLive(c, shown); };
            buttons.Children.Add(view);
            // Reminders apply only to programmes that have not started yet.
            if (later) {
                var rem = new Button { Content = main!.HasReminder(c, p) ? "🔔 Herinnering verwijderen" : "🔔 Herinnering" };
                rem.Click += (_, _) => { main!.ToggleReminder(c, p!); ShowDetails(c, p!); };
                buttons.Children.Add(rem);
            }
            bool fav = main!.store.Favs.Contains(c.Key);
            var favbtn = new Button { Content = Icons.With(Icons.Star, fav ? "Verwijderen uit favorieten" : "Toevoegen aan favorieten", fav) };
            // The new favourite state is read from the store at click time rather than from `fav`,
            // so repeated clicks keep toggling correctly.
            favbtn.Click += (_, _) => { main!.store.SetFav(c.Key, !main.store.Favs.Contains(c.Key)); main.store.Save(); ShowDetails(c, p!); };
            buttons.Children.Add(favbtn);
            // Without a chosen programme, the record button works on whatever the channel is
            // airing now.
            Prog? pr = p ?? main!.epg.Now(c);
            // Recording is offered for programmes still running or upcoming, and for ended ones
            // the archive still holds. The label reads cancel when a recording exists, "Opslaan"
            // for ended programmes and "Opnemen" otherwise.
            if (pr != null && (pr.Stop > now || archived || (pr == p && c.ArchiveDays > 0 && pr.Start >= now.AddDays(-c.ArchiveDays)))) {
                var rec = new Button { Content = Icons.With(Icons.Record, main.RecordingOf(c, pr) != null ? "Opname annuleren" : pr.Stop <= now ? "Opslaan" : "Opnemen", true, "Live") };
                rec.ToolTip = pr.Stop <= now ? "Het hele programma via terugkijken opslaan (Opnames)" : "Opnemen naar deze pc (Opnames)";
                rec.Click += (_, _) => { main.Record(c, pr, shown); ShowDetails(c, p!); };
                buttons.Children.Add(rec);
            }
        }
        /// <summary>
        /// With Ctrl or Shift held, only the marked set changes and nothing opens. Otherwise marks
        /// are cleared, the row is selected, and the programme is either shown (`open` false) or
        /// acted on.
        /// </summary>
        internal void PickProgram(Channel c, Prog? p, bool open)
        {
            var mods = Keyboard.Modifiers;
            if ((mods & (ModifierKeys.Control | ModifierKeys.Shift)) != 0) {
                // When a multi-selection starts, the channel selected so far is marked first so it
                // stays in the set.
                if (GuideRow.Marked.Count == 0 && GuideRow.Selected.Ch != null) GuideRow.Marked.Add(GuideRow.Selected.Ch.Key);
                if (mods.HasFlag(ModifierKeys.Shift)) {
                    // The range runs from `anchor` (else the selected channel, else `c`) to `c`,
                    // inclusive. From 2 to 5 gives Skip 2, Take 4, which is indices 2–5. If the
                    // start is not in `shown`, the range collapses to `c` alone.
                    int from = shown.IndexOf(anchor ?? GuideRow.Selected.Ch ?? c), to = shown.IndexOf(c);
                    if (from < 0) from = to;
                    foreach (var x in shown.Skip(Math.Min(from, to)).Take(Math.Abs(from - to) + 1)) GuideRow.Marked.Add(x.Key);
                } else { if (!GuideRow.Marked.Remove(c.Key)) GuideRow.Marked.Add(c.Key); anchor = c; }
                GuideRow.Changed?.Invoke();
                return;
            }
            GuideRow.Marked.Clear();
            anchor = c;
            rows!.SelectedItem = c;
            // GuideRow takes the press, so the row gets the keyboard focus Up/Down start from here.
            (rows.ItemContainerGenerator.ContainerFromItem(c) as ListBoxItem)?.Focus();
            DateTime now = DateTime.Now;
            if (!open) { ShowDetails(c, p!); return; }
            // Opening a future programme toggles its reminder. A past one plays only when the
            // channel's archive still holds it, otherwise nothing happens. Anything else plays live.
            if (p != null && p.Start > now) { main!.ToggleReminder(c, p); ShowDetails(c, p); }
            else if (p != null && p.Stop <= now) { if (c.ArchiveDays > 0 && p.Start >= now.AddDays(-c.ArchiveDays)) main!.PlayArchive(c, p!); }
            else main!.PlayLive(c, shown);
        }
        internal void EditChannelName(Channel c, FrameworkElement row)
        {
            // After renaming, the lineup is reloaded and the group selection is cleared and
            // restored so `OnGroupSelected` rebuilds `shown`. The channel is then found again by
            // key, because the row objects are new.
            MainWindow.EditName(c.Name, async n => { main!.SetName(c.Key, n); all = await main.Lineup(); object? sel = groups!.SelectedItem; groups.SelectedItem = null; groups.SelectedItem = sel; rows!.SelectedItem = shown.FirstOrDefault(x => x.Key == c.Key); }, null, row, 8, Math.Max(160, GuideRow.Head - 16));
        }
        internal void EditGroupName(ListBoxItem item)
        {
            // Ids starting with '@' are built-in groups and cannot be renamed.
            if (item.Tag is not string id || id.StartsWith('@')) return;
            // An empty name restores the group's default label, built from its category name.
            MainWindow.EditName(groupList!.First(g => g.id == id).name, n => { main!.SetName("g:" + id, n); int k = groupList!.FindIndex(g => g.id == id); groupList[k] = (id, n != "" ? n : Icons.Dot(main.catNames.GetValueOrDefault(id, ""))); item.Content = Icons.Tagged(groupList[k].name, 15); ReselectGroup(); groups!.SelectedItem = item; }, item, null, 0, 200);
        }
        internal void OnGroupDoubleClick(object a, MouseButtonEventArgs e)
        {
            if (MainWindow.ItemAt(groups!, e.OriginalSource) is ListBoxItem item) EditGroupName(item);
        }
        /// <summary>
        /// Setting null first forces a second SelectionChanged with the same item, so
        /// `OnGroupSelected` rebuilds the list. The null step itself is ignored there.
        /// </summary>
        internal void ReselectGroup() { object? sel = groups!.SelectedItem; groups.SelectedItem = null; groups.SelectedItem = sel; }
        internal void ShowChannelMenu(Channel c, Prog? p, FrameworkElement row)
        {
            // Right-clicking one of several marked channels opens a bulk menu. An entry gets a
            // null action when it has nothing to do, for example "add" when every marked channel
            // is already a favourite.
            if (GuideRow.Marked.Count > 1 && GuideRow.Marked.Contains(c.Key)) {
                var keys = GuideRow.Marked.ToList();
                MainWindow.Menu(rows!, new List<(string, Action?)> {
                    ($"{keys.Count} zenders toevoegen aan favorieten", keys.All(main!.store.Favs.Contains) ? null : () => { foreach (string k in keys) if (!main.store.Favs.Contains(k)) main.store.SetFav(k, true); main.store.Save(); GuideRow.Changed?.Invoke(); if (GuideRow.Selected.Ch is { } selected) ShowDetails(selected, GuideRow.Selected.Pr!); }),
                    ($"{keys.Count} zenders verwijderen uit favorieten", !keys.Any(main.store.Favs.Contains) ? null : () => { foreach (string k in keys) if (main.store.Favs.Contains(k)) main.store.SetFav(k, false); main.store.Save(); if (CurrentGroup() == "@fav") ReselectGroup(); else if (GuideRow.Selected.Ch is { } selected) ShowDetails(selected, GuideRow.Selected.Pr!); }),
                    ("Selectie opheffen", () => { GuideRow.Marked.Clear(); GuideRow.Changed?.Invoke(); })
                }); return;
            }
            ShowDetails(c, p!);
            DateTime now = DateTime.Now;
            List<(string, Action?)> m = new();
            bool archived = p != null && p.Stop <= now && c.ArchiveDays > 0 && p.Start >= now.AddDays(-c.ArchiveDays);
            if (archived) m.Add(("Terugkijken", () => main!.PlayArchive(c, p!)));
            else m.Add(("Kijk live", () => main!.PlayLive(c, shown)));
            if (p is { Start: var s } && s > now) m.Add((main!.HasReminder(c, p) ? "Herinnering verwijderen" : "Herinnering", () => { main.ToggleReminder(c, p); ShowDetails(c, p); }));
            Prog? pr = p ?? main!.epg.Now(c);
            if (pr is { Stop: var te } && (te > now || archived)) m.Add((main.RecordingOf(c, pr) != null ? "Opname annuleren" : pr.Stop <= now ? "Opslaan" : "Opnemen", () => { main.Record(c, pr, shown); ShowDetails(c, p); }));
            bool fav = main!.store.Favs.Contains(c.Key); m.Add((fav ? "Verwijderen uit favorieten" : "Toevoegen aan favorieten", () => { main.store.SetFav(c.Key, !fav); main.store.Save(); ShowDetails(c, p); }));
            // The history group keeps its own recency order, so moving is unavailable there and at
            // either end of the list.
            int i = shown!.IndexOf(c); bool g = CurrentGroup() != "@hist";
            m.Add(("Zender omhoog", g && i > 0 ? () => MoveChannels(new() { i }, i - 1) : null));
            m.Add(("Zender omlaag", g && i < shown.Count - 1 ? () => MoveChannels(new() { i }, i + 1) : null));
            m.Add(("Naam wijzigen", () => EditChannelName(c, row)));
            MainWindow.Menu(rows!, m);
        }
        internal string CurrentGroup() => groups!.SelectedItem is ListBoxItem li && li.Tag is string s ? s : "";
        internal void MoveChannels(List<int> from, int to)
        {
            string id = CurrentGroup(); if (id == "@hist") return;          // de geschiedenis sorteert zelf op wat je recentst keek
            object sel = rows!.SelectedItem;
            // `MoveMany` returns the new key order, which is stored per group id. Sending it on is
            // handed to `Later` under the key "c:" + id.
            main!.store.ChanOrder[id] = MainWindow.MoveMany(shown!, from, to, x => x.Key);
            main.store.Save();
            main.Later("c:" + id, () => main!.PushChannels(id));
            rows.Items.Refresh();
            rows.SelectedItem = sel;
            GuideRow.Changed?.Invoke();
        }
        /// <summary>
        /// A pointer left of `GuideRow.Head` is over the channel-name column, not the timeline.
        /// </summary>
        internal bool InHeader(MouseEventArgs e) => e.GetPosition(rows!).X < GuideRow.Head;
        internal List<object> MarkedChannels() => shown!.Where(x => GuideRow.Marked.Contains(x.Key)).Cast<object>().ToList();
        /// <summary>
        /// Non-channel objects only clear the marks.
        /// </summary>
        internal void SelectOnly(object x) { GuideRow.Marked.Clear(); if (x is Channel ch) { anchor = ch; rows!.SelectedItem = ch; ShowDetails(ch, main!.epg.Now(ch)); } }
        internal void MoveGroups(List<int> from, int to)
        {
            // The first three entries in the group list are not part of groupList, so those indices are
            // shifted by 3 before reordering. Nothing may be moved into or out of those first
            // slots.
            if (from.Count == 0 || from.Any(i => i < 3) || to < 3) return;
            // The indices are shifted past the three fixed entries: moving [4,5] to 3 becomes
            // moving groupList [1,2] to 0. `Arrange` then applies the order from offset 3.
            main!.store.GroupOrder = MainWindow.MoveMany(groupList!, from.Select(i => i - 3).ToList(), to - 3, g => g.id);
            main.store.Save(); main.Arrange(groups!, 3, main.store.GroupOrder);
            main.Later("groups", main.PushGroups);
        }
        internal List<object> SelectedGroups() => groups!.SelectedItems.Cast<object>().ToList();
        internal void SelectGroup(object x) => groups!.SelectedItem = x;
        internal void ShowGroupMenu(object a, MouseButtonEventArgs e)
        {
            if (MainWindow.ItemAt(groups!, e.OriginalSource) is not ListBoxItem item || item.Tag is not string id) return;
            if (!groups.SelectedItems.Contains(item)) groups.SelectedItem = item;
            // Selected groups are turned into sorted list positions so the menu can check the
            // first and last of the block.
            List<int> set = groups.SelectedItems.Cast<object>().Select(GroupIndex).OrderBy(x => x).ToList();
            List<(string, Action?)> m = new() {
                ("Map omhoog", set[0] > 3 ? () => MoveGroups(set, set[0] - 1) : null),
                ("Map omlaag", set[0] >= 3 && set[^1] < groups.Items.Count - 1 ? () => MoveGroups(set, set[^1] + 1) : null),
                ("Bovenaan zetten", set[0] > 3 ? () => MoveGroups(set, 3) : null)
            };
            // Resetting is offered only when the group has its own channel order or a stored order
            // under its `TvName` other than "@fav".
            if (id != "@hist") m.Add(("Zendervolgorde herstellen", main!.store.ChanOrder.ContainsKey(id) || main.TvName(id) is string t && t != "@fav" && main.store.TvOrders.ContainsKey(t) ? () => { main!.ResetOrder(id); ReselectGroup(); } : null));
            m.Add(("Naam wijzigen", id.StartsWith('@') ? null : () => EditGroupName(item)));
            m.Add(("Volgorde aanpassen in Instellingen", OpenChannelSettings));
            MainWindow.Menu(groups!, m);
            e.Handled = true;
        }
        /// <summary>
        /// Linear search over the items, giving -1 when `x` is not present.
        /// </summary>
        internal int GroupIndex(object x) => Array.IndexOf(groups!.Items.Cast<object>().ToArray(), x);
        internal void OpenChannelSettings() => main!.ShowSettings("Zenders en mappen");
        internal void OnChannelSelected(object a, SelectionChangedEventArgs b)
        {
            // The details are left untouched when the selection already matches this channel, so a
            // programme picked via `PickProgram` is not replaced by the current one.
            if (rows!.SelectedItem is Channel c && GuideRow.Selected.Ch != c) ShowDetails(c, main!.epg.Now(c));
        }

        internal void OnGuideKey(object a, KeyEventArgs e)
        {
            // Escape is consumed only while something is marked. Otherwise it passes on.
            if (e.Key == Key.Escape && GuideRow.Marked.Count > 0) { GuideRow.Marked.Clear(); GuideRow.Changed?.Invoke(); e.Handled = true; return; }
            if (rows!.SelectedItem is not Channel c) return;
            (Channel ch, Prog pr) = GuideRow.Selected;
            // `i` is -1 when nothing is selected or the selected programme belongs to another
            // channel. Right then goes to the first programme, and Left does nothing.
            List<Prog> list = main!.epg.For(c); int i = pr != null ? list.IndexOf(pr) : -1;
            if (e.Key == Key.Right || e.Key == Key.Left) {
                Prog? next = e.Key == Key.Right ? (i + 1 < list.Count ? list[i + 1] : null) : (i > 0 ? list[i - 1] : null);
                // `x` is the programme start in pixels: 90 minutes after `From` at `Px` 4 gives
                // 360. If it lies left of the view or within 200 px of the right edge, the view
                // scrolls so it starts 60 px in.
                if (next != null) { ShowDetails(c, next); double x = (next.Start - GuideRow.From).TotalMinutes * GuideRow.Px; if (x < bar!.Value || x > bar.Value + bar.ViewportSize - 200) ScrollTo(x - 60); }
                e.Handled = true;
            } else if (e.Key == Key.Return) {
                // Enter opens the selected programme if it is on this channel, and the one airing
                // now otherwise.
                GuideRow.Pick?.Invoke(c, ch == c ? pr : main.epg.Now(c), true);
                e.Handled = true;
            }
        }

        internal void OnGroupSelected(object a, SelectionChangedEventArgs b)
        {
            // Changes made while `main.arranging` is set are ignored.
            if (main!.arranging || groups!.SelectedItem is not ListBoxItem li || li.Tag is not string id) return;
            GuideRow.Marked.Clear();                      // een andere groep, een andere selectie
            Dictionary<string, Channel> byKey = new();
            // `TryAdd` keeps the first channel for a repeated key. History entries whose key is
            // gone from the lineup are dropped by `OfType`, and at most the 50 most recent remain.
            if (id == "@hist") foreach (var x in all!) byKey.TryAdd(x.Key, x);
            shown = id == "@hist"
                ? main.store.History.OrderByDescending(h => h.Value).Select(h => byKey.GetValueOrDefault(h.Key)).OfType<Channel>().Take(50).ToList()
                : main.InGroup(id, all!);
            rows!.ItemsSource = shown;
            // Selecting the first row lets `OnChannelSelected` fill the details. An empty group
            // shows a placeholder text instead.
            if (shown.Count > 0) rows.SelectedIndex = 0;
            else { title!.Text = id == "@fav" ? "Nog geen favorieten" : "Geen zenders"; @when!.Text = id == "@fav" ? "Kies een zender en dan Toevoegen aan favorieten." : ""; desc!.Text = ""; buttons!.Children.Clear(); }
        }
        internal void OnRedraw(object a, RoutedEventArgs b) { FitBar(); }

        internal void OnRedrawFocus(object a, RoutedEventArgs b) { FitBar(); rows!.Focus(); }
    }
}
