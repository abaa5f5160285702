/*
 * Nested helper classes give MainWindow's screens their behaviour: the download and recording
 * lists, in-place renaming, the editor for the order of folders and channels, search results and
 * label/value info rows. Each holds a back-reference to MainWindow (Main, or List.Main) and works
 * through its methods and its store. Changes to jobs or order are written with store.Save(null)
 * before the lists are redrawn or the new order is pushed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Controls;
using System.Linq;

namespace Alletia;

internal sealed partial class MainWindow : Window {

    /// <summary>Alle markeringen in de gids wissen en de gids laten bijwerken.</summary>
    static void ClearMarks() { GuideRow.Marked.Clear(); GuideRow.Changed?.Invoke(); }

    /// <summary>
    /// Copies Id and Name from the NamedId into a new Category.
    /// </summary>
    static Category ToCategory(NamedId c) => new Category(c.Id, c.Name);

    /// <summary>De lijst met downloads of opnames.</summary>
    private sealed class JobList {
        /// <summary>
        /// Back-reference that must be set before any member is used; null! only silences the
        /// nullable check.
        /// </summary>
        public MainWindow Main = null!;
        /// <summary>
        /// True for the recordings list, false for downloads; it picks both the folder and which
        /// jobs are shown.
        /// </summary>
        public bool Recs;

        public void Refresh() => Main.ShowJobs(Recs);

        public void OpenFolder(object sender, RoutedEventArgs e) {
            var dir = Recs ? Main.RecordDir : Main.DownloadDir;
            // The folder is created first, so Explorer opens an existing path even before anything
            // has been saved there.
            Directory.CreateDirectory(dir);
            Process.Start("explorer.exe", dir);
        }

        /// <summary>
        /// Reads as (j.Kind == "rec") == Recs: a job with Kind "rec" is shown only when Recs is
        /// true, and any other kind only when it is false.
        /// </summary>
        public bool Shows(Job j) => j.Kind == "rec" == Recs;

        /// <summary>
        /// Cancels the running job's token if there is one; with no running job this does nothing.
        /// </summary>
        public void Cancel() => Main.jobCts?.Cancel();
    }

    /// <summary>Eén regel in de lijst met downloads of opnames.</summary>
    private sealed class JobRow {
        public Job Job = null!;
        public JobList List = null!;

        public void Play() => List.Main.PlayFile(Job);

        /// <summary>
        /// The path is quoted so Explorer's /select argument survives spaces in the file name.
        /// </summary>
        public void Reveal() => Process.Start("explorer.exe", "/select,\"" + Job.File + "\"");

        public void Retry() {
            // The job goes back to state "wacht" and is saved before JobsTick and JobsChanged are
            // called.
            Job.State = "wacht";
            List.Main.store.Save(null);
            List.Main.JobsTick();
            List.Main.JobsChanged(true);
        }
    }

    /// <summary>De knoppen onder een download of opname.</summary>
    private sealed class JobActions {
        public StackPanel Buttons = null!;
        public bool HasFile;
        public JobRow Row = null!;

        public void Add(string text, Action action, bool primary = false) {
            var b = new Button { Content = text, Padding = new Thickness(16, 7, 16, 7), FontSize = 13 };
            // Primary buttons take the "Primary" style from the main window's resources;
            // FindResource throws if that key is missing.
            if (primary) b.Style = (Style)Row.List.Main.FindResource("Primary");
            b.Click += (_, _) => action();
            Buttons.Children.Add(b);
        }

        /// <summary>Weghalen uit de lijst; een lopende taak wordt eerst gestopt, en het bestand gaat mee van de schijf.</summary>
        public async void Delete() {
            var main = Row.List.Main;
            var job = Row.Job;
            // Confirmation is asked only when there is a file; without one the entry is removed
            // straight away.
            if (HasFile && MessageBox.Show(main, "\"" + job.Title + "\" verwijderen, ook het bestand van deze pc?", "ALLETIA", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            if (job == main.running) {
                // A running job is cancelled, then polled every 100 ms until main.running no
                // longer points at it, so the job is removed only after it has stopped.
                main.jobCts?.Cancel();
                while (main.running == job) await Task.Delay(100);
            }
            main.store.Jobs.Remove(job);
            main.store.Save(null);
            try {
                // The list entry is already removed and saved; an IOException only skips the file
                // and shows a status message.
                if (File.Exists(job.File)) File.Delete(job.File);
            } catch (IOException) {
                main.Status("Het bestand is in gebruik; verwijder het later zelf.");
            }
            main.ShowJobs(Row.List.Recs);
        }
    }

    /// <summary>Een naam ter plekke bewerken: Enter bewaart, Escape of weggaan breekt af.</summary>
    private sealed class InlineEdit {
        /// <summary>
        /// Set by the first Finish call, so only the first of Enter, Escape or lost focus takes
        /// effect; for example, a lost-focus event after Enter then does nothing.
        /// </summary>
        public bool Over;
        public Popup? Pop;
        /// <summary>
        /// The list item whose content was swapped for the editor; Finish puts Old back into it.
        /// </summary>
        public ListBoxItem? InItem;
        public object? Old;
        public Action<string> Done = null!;
        public TextBox Box = null!;

        public void Finish(bool ok) {
            if (Over) return;
            Over = true;
            if (Pop != null) Pop.IsOpen = false;
            // Content is restored before Done runs, whether the edit was saved or cancelled.
            if (InItem != null) InItem.Content = Old;
            // Done gets the trimmed text, which may be empty.
            if (ok) Done(Box.Text.Trim());
        }

        public void OnKey(object sender, KeyEventArgs e) {
            if (e.Key == Key.Enter) { Finish(true); e.Handled = true; return; }
            if (e.Key == Key.Escape) { Finish(false); e.Handled = true; }
        }

        public void OnLostFocus(object sender, KeyboardFocusChangedEventArgs e) => Finish(false);

        public void FocusBox() {
            // Focus is set both ways and all text is selected, so typing replaces the whole name.
            Box.Focus();
            Keyboard.Focus(Box);
            Box.SelectAll();
        }
    }

    /// <summary>De volgorde van mappen en zenders: de eerste twee mappen (Favorieten, Alle kanalen) liggen vast.</summary>
    private sealed class OrderEditor {
        public ListBox Groups = null!;
        /// <summary>
        /// Holds only the movable folders: entry i here is row i + 2 in Groups.
        /// </summary>
        public List<(string Id, string Name)> GroupList = null!;
        public List<Channel> Shown = null!;
        public MainWindow Main = null!;
        public List<Channel> All = null!;
        public ListBox Chans = null!;
        public StackPanel Bar = null!;
        public List<Category> Cats = null!;

        public string SelectedGroup() => Groups.SelectedIndex >= 0 ? (string)((ListBoxItem)Groups.SelectedItem).Tag : "";

        public void FillGroups(int sel) {
            Groups.Items.Clear();
            Groups.Items.Add(new ListBoxItem { Content = "Favorieten", Tag = "@fav" });
            Groups.Items.Add(new ListBoxItem { Content = "Alle kanalen", Tag = "@all" });
            foreach (var g in GroupList) Groups.Items.Add(new ListBoxItem { Content = g.Name, Tag = g.Id });
            // Keeps the selection in range; with five rows, sel 7 selects row 4. There are always
            // at least two rows.
            Groups.SelectedIndex = Math.Clamp(sel, 0, Groups.Items.Count - 1);
        }

        public void FillChannels(int sel) {
            Shown = Main.InGroup(SelectedGroup(), All);
            Chans.DisplayMemberPath = "Name";
            Chans.ItemsSource = Shown;
            // A sel of -1 leaves no channel selected.
            Chans.SelectedIndex = sel;
        }

        public void MoveGroups(List<int> from, int to) {
            // The first two rows (Favorieten, Alle kanalen) are fixed, so a move touching them or
            // landing on them is ignored; the remaining indices are shifted by two to address
            // GroupList. Moving the rows at indices 3 and 4 up gives from {1, 2} and target 0 in GroupList.
            if (from.Count == 0 || from.Any(i => i < 2) || to < 2 || to >= Groups.Items.Count) return;
            Main.store.GroupOrder = MoveMany(GroupList, from.Select(i => i - 2).ToList(), to - 2, g => g.Id);
            Main.store.Save(null);
            Main.Arrange(Groups, 2, Main.store.GroupOrder);
            Main.Later("groups", Main.PushGroups);
        }

        public void MoveChannels(List<int> from, int to) {
            // Only the target is checked against Shown.Count.
            if (from.Count == 0 || to < 0 || to >= Shown.Count) return;
            // The moved channels are captured before reordering, so the same Channel objects can
            // be selected again afterwards.
            var moved = from.Select(i => Shown[i]).ToList();
            var id = SelectedGroup();
            // Channel order is stored per folder id, keyed by each channel's Key.
            Main.store.ChanOrder[id] = MoveMany(Shown, from, to, c => c.Key);
            Main.store.Save(null);
            Main.Later("c:" + id, () => Main.PushChannels(id));
            // The list is redrawn, then the moved channels are selected again and the first is
            // scrolled into view.
            Chans.Items.Refresh();
            Chans.SelectedItems.Clear();
            foreach (var c in moved) Chans.SelectedItems.Add(c);
            Chans.ScrollIntoView(moved[0]);
        }

        public void OnGroupChanged(object sender, SelectionChangedEventArgs e) {
            // Skipped while Main.arranging is set, so rows reordered by Arrange do not trigger a
            // refill.
            if (!Main.arranging && Groups.SelectedIndex >= 0) FillChannels(-1);
        }

        public List<object> SelectedGroups() => Groups.SelectedItems.Cast<object>().ToList();

        public void SelectGroup(object x) => Groups.SelectedItem = x;

        public List<object> SelectedChannels() => Chans.SelectedItems.Cast<object>().ToList();

        public void SelectChannel(object x) => Chans.SelectedItem = x;

        public void AddButton(string text, Action action) {
            var b = new Button { Content = text, Margin = new Thickness(0, 0, 10, 0) };
            b.Click += (_, _) => action();
            Bar.Children.Add(b);
        }

        /// <summary>
        /// Up targets the row above the first selected index. Selected rows {2, 3} give target 1,
        /// which MoveGroups rejects, so the top movable folder stays put.
        /// </summary>
        public void GroupsUp() { var s = SelectedRows(Groups); if (s.Count > 0) MoveGroups(s, s[0] - 1); }

        /// <summary>
        /// Down targets one past the last selected index; moves past the end are rejected by
        /// MoveGroups.
        /// </summary>
        public void GroupsDown() { var s = SelectedRows(Groups); if (s.Count > 0) MoveGroups(s, s[s.Count - 1] + 1); }

        public void ChannelsUp() { var s = SelectedRows(Chans); if (s.Count > 0) MoveChannels(s, s[0] - 1); }

        public void ChannelsDown() { var s = SelectedRows(Chans); if (s.Count > 0) MoveChannels(s, s[s.Count - 1] + 1); }

        public void ResetAll() {
            // Resets everything only after the user says yes.
            if (MessageBox.Show("De volgorde van alle mappen en zenders terugzetten naar die van de tv en de provider?", "ALLETIA", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            Main.ResetOrder(null);
            // Covers every stored channel order, each category with a TV order (matched by name,
            // reset by id) and "@fav", once each. ToList builds the id list first, so ResetOrder
            // can change ChanOrder without disturbing the loop.
            foreach (var id in Main.store.ChanOrder.Keys.Concat(Cats.Where(c => Main.store.TvOrders.ContainsKey(c.Name)).Select(c => c.Id)).Append("@fav").Distinct().ToList())
                Main.ResetOrder(id);
            // The folder list is rebuilt from the categories and the first row is selected.
            GroupList = Main.GuideGroups(Cats);
            FillGroups(0);
        }

        /// <summary>Zenders en mappen één keer ophalen; lukt dat niet, dan blijft het scherm leeg.</summary>
        public async void Load(object sender, RoutedEventArgs e) {
            // Loading happens only once: a filled channel list or no Xtream connection (Main.xt) skips it.
            if (All.Count > 0 || Main.xt == null) return;
            try {
                All = await Main.Lineup();
                Cats = await Main.xt.LiveCategories();
                // Maps category id to name; duplicate ids make ToDictionary throw, which the catch
                // below handles.
                Main.catNames = Cats.ToDictionary(c => c.Id, c => c.Name);
                GroupList = Main.GuideGroups(Cats);
            } catch (Exception) {
                // On any failure the lists stay unfilled.
                return;
            }
            FillGroups(0);
        }
    }

    /// <summary>Het scherm Zoeken: zenders, programma's, films en series.</summary>
    private sealed class SearchView {
        /// <summary>
        /// Every word must appear in a channel's name, ignoring case; "npo 1" matches "NPO 1 HD".
        /// An empty array matches every channel.
        /// </summary>
        public string[] Words = null!;
        public MainWindow Main = null!;
        public StackPanel Body = null!;
        public List<Channel> Chans = null!;
        public string Query = "";

        public bool Matches(Channel c) => Words.All(w => c.Name.Contains(w, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Rank 0 puts favourites first, but only when SearchFavFirst is on; otherwise every
        /// channel gets 1.
        /// </summary>
        public int FavRank(Channel c) => Main.store.SearchFavFirst && Main.store.Favs.Contains(c.Key) ? 0 : 1;

        public void AddRow(string head, List<VodItem> items) {
            // Empty groups add nothing, not even a heading.
            if (items.Count == 0) return;
            Body.Children.Add(MainWindow.Text($"{head}  ({items.Count})", 20, null, 18, double.PositiveInfinity));
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
            // Each poster gets Main.ShowSearch as its callback.
            foreach (var item in items) row.Children.Add(Main.Poster(item, Main.ShowSearch));
            // Posters scroll sideways only, so a long row does not push the page wider.
            Body.Children.Add(new ScrollViewer { Content = row, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled });
        }

        /// <summary>
        /// Builds a button showing a title with a smaller detail line under it; enabled false shows
        /// the entry but it cannot be clicked.
        /// </summary>
        public Button Entry(string text, string detail, Action go, bool enabled = true) {
            var b = new Button { Style = (Style)Main.FindResource("Rail"), FontSize = 15, IsEnabled = enabled, HorizontalAlignment = HorizontalAlignment.Left };
            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = text });
            panel.Children.Add(MainWindow.Text(detail, 13, "Steen", 0, double.PositiveInfinity));
            b.Content = panel;
            b.Click += (_, _) => go();
            return b;
        }

        /// <summary>
        /// Starts the channel with the search results as the channel list.
        /// </summary>
        public void PlayChannel(Channel c) => Main.PlayLive(c, Chans);
    }

    /// <summary>Een gevonden programma: nu live afspelen, terugkijken, of een herinnering aan- en uitzetten.</summary>
    private sealed class SearchHit {
        public Channel Chan = null!;
        public Prog Item = null!;
        public SearchView View = null!;
        public bool Live;
        public bool Past;

        /// <summary>
        /// A reminder matches this hit by channel id and start time.
        /// </summary>
        public bool IsReminder(Reminder r) => r.ChannelId == Chan.Id && r.Start == Item.Start;

        public void Open() {
            // Live takes precedence over Past; a future programme toggles its reminder instead.
            if (Live) {
                // Plays the channel with a list of just that channel.
                View.Main.PlayLive(Chan, new List<Channel> { Chan });
                return;
            }
            if (Past) {
                View.Main.PlayArchive(Chan, Item);
                return;
            }
            View.Main.ToggleReminder(Chan, Item);
            // The search is shown again with the same query, so the toggled reminder appears.
            View.Main.ShowSearchAgain(View.Query);
        }
    }

    /// <summary>Gegevensregels onder elkaar: een label met de waarde eronder.</summary>
    private sealed partial class InfoRows {
        public StackPanel Panel = null!;
        public MainWindow Main = null!;

        public void Add(string label, string value) {
            Panel.Children.Add(MainWindow.Label(label));
            // An empty value is shown as a dash, so the row keeps its place.
            Panel.Children.Add(MainWindow.Text(value == "" ? "—" : value, 16, null, 0, double.PositiveInfinity));
        }
    }
}
