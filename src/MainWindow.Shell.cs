using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace Alletia;

sealed partial class MainWindow : Window
{
    // ---------------- state the pages share ----------------

    readonly Store store = Store.Load();
    Xtream xt = null!;                  // made by Ready from the first Xtream playlist
    readonly TvLink tv;
    readonly Epg epg = new();
    readonly Sync sync;
    PlayerWindow? player;               // the open player, if any
    bool playerOnline;                  // the player holds the one provider connection
    readonly Border page = new() { Padding = new Thickness(32, 28, 32, 20) };
    Action? back, Redraw;               // where "Terug" goes; what redraws the page when data arrives
    string activePage = "";
    Dictionary<string, string> catNames = new();   // live group id -> name
    Job? running;
    CancellationTokenSource? jobCts;
    bool pausing;                       // the running job is cancelled to pause it, not to stop it
    readonly Dictionary<string, TextBlock> jobLines = new();
    readonly Dictionary<string, DispatcherTimer> later = new();
    DateTime lastTvFetch;
    bool pushedAll, arranging;
    List<Episode> episodes = [];        // the episodes of the series last opened, for Next
    DateTime unlockedUntil;             // parental lock opened with the PIN until then
    string searchText = "";
    bool moving;                        // Move is re-showing a step; Visit records nothing
    JsonNode? update;                   // the newer version Update.CheckAsync found
    readonly DispatcherTimer syncTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    int syncTicks;
    readonly DispatcherTimer jobTimer = new() { Interval = TimeSpan.FromSeconds(10) };
    Forms.NotifyIcon? tray;
    readonly StackPanel panel = new();  // ShowSettingsPanel's container
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    bool quitting;                      // a real close, not one to the tray

    readonly StackPanel rail = new() { Margin = new Thickness(12, 20, 12, 0), IsEnabled = false };
    readonly TextBlock status = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(18, 0, 12, 16) };
    readonly List<(string Key, Action Show)> steps = [];
    int step = -1;

    public MainWindow()
    {
        Theme.Apply(store);
        tv = new TvLink(store);
        sync = new Sync(store);
        Title = "ALLETIA";
        Width = 1440; Height = 880; MinWidth = 960; MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, "Grafiet");
        SetResourceReference(ForegroundProperty, "Krijt");
        DarkTitle(this);

        // The rail: one button per page; the Tag is the name the page passes to Active.
        void Add(string text, Action go)
        {
            var b = new Button { Content = text, Tag = text, Style = (Style)FindResource("Rail"), Margin = new Thickness(0, 0, 0, 2) };
            b.SetResourceReference(ForegroundProperty, "Steen");
            b.Click += (_, _) => go();
            rail.Children.Add(b);
        }
        Add("TV", ShowLive);
        Add("Films", () => ShowBrowse("m"));
        Add("Series", () => ShowBrowse("s"));
        Add("Zoeken", ShowSearch);
        Add("Verder kijken", () => ShowSaved(false));
        Add("Mijn lijst", () => ShowSaved(true));
        Add("Downloads", () => ShowJobs(false));
        Add("Opnames", () => ShowJobs(true));
        Add("Instellingen", () => ShowSettings());
        Add("Feedback", ShowFeedback);
        status.SetResourceReference(TextBlock.ForegroundProperty, "Steen");
        var side = new DockPanel { Width = 210 };
        DockPanel.SetDock(status, Dock.Bottom);
        side.Children.Add(status);
        side.Children.Add(rail);
        var edge = new Border { Child = side, BorderThickness = new Thickness(0, 0, 1, 0) };
        edge.SetResourceReference(Border.BorderBrushProperty, "Line");
        var root = new DockPanel();
        DockPanel.SetDock(edge, Dock.Left);
        root.Children.Add(edge);
        root.Children.Add(page);
        Content = root;

        // The tray icon shows only while the window is closed to the tray.
        tray = new Forms.NotifyIcon
        {
            Text = "ALLETIA",
            Icon = new System.Drawing.Icon(Application.GetResourceStream(new Uri("pack://application:,,,/ALLETIA;component/alletia.ico")).Stream),
            ContextMenuStrip = new Forms.ContextMenuStrip(),
        };
        tray.ContextMenuStrip.Items.Add("ALLETIA openen", null, (_, _) => FromTray());
        tray.ContextMenuStrip.Items.Add("Afsluiten", null, (_, _) => Quit());
        tray.DoubleClick += (_, _) => FromTray();

        Loaded += Start;
        Loaded += WindowLoaded;
        Closing += WindowClosing;
        MouseUp += Mouse;
        PreviewKeyDown += PreView;
        // Ctrl+F opens the search (SearchAll is what it looks for).
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control && rail.IsEnabled) { ShowSearch(); e.Handled = true; }
        };
        syncTimer.Tick += Tick;
        syncTimer.Start();
        jobTimer.Tick += JobTick;
        jobTimer.Start();
    }

    /// <summary>
    /// Start-up: the queue picks up where it was, a linked tv gives the newest lists (asking the PIN
    /// when it wants one), then the pairing page or the guide, and the last channel when asked.
    /// </summary>
    async Task Begin()
    {
        JobsAfterStart();
        if (store.Key != "")
        {
            Status("Gegevens van de tv ophalen…");
            try
            {
                await FetchWithPin();
                lastTvFetch = DateTime.Now;     // RefreshFromTv need not ask again right away
                store.Save();
                Status("");
            }
            catch (Exception)
            {
                // The lists kept from the last time are used.
                Status("De tv is niet bereikbaar; ALLETIA gebruikt de laatst bekende gegevens.");
            }
        }
        if (store.Key == "" && !store.Playlists.Any(p => p.Xtream))
        {
            ShowPair();
            return;
        }
        Ready();
        if (store.LastOnStart && store.LastCh != "" && xt != null)
        {
            try
            {
                var all = await Lineup();
                // The live group names first: the parental lock checks a channel's group by name.
                await Groups();
                if (all.FirstOrDefault(c => c.Key == store.LastCh) is { } last) PlayLive(last, all);
            }
            catch (Exception) { Status("Het laatste kanaal kon niet gestart worden."); }
        }
    }

    /// <summary>The provider is known: the pages open, the guide loads and the TV page shows.</summary>
    void Ready()
    {
        var pl = store.Playlists.FirstOrDefault(p => p.Xtream);
        if (pl == null)
        {
            ShowManual();
            return;
        }
        xt = new Xtream(pl);
        rail.IsEnabled = true;
        // A fetch from the tv may have brought a new sync secret.
        sync.Keys();
        _ = LoadGuide();
        ShowLive();
    }

    void Status(string s) => status.Text = s;

    // ---------------- back and forward ----------------

    /// <summary>
    /// Records a page for back/forward. The same page again replaces its step (a redraw, or the
    /// settings opened at another section); a new page drops the steps ahead.
    /// </summary>
    void Visit(string key, Action show)
    {
        if (moving) return;
        if (step >= 0 && steps[step].Key == key)
        {
            steps[step] = (key, show);
            return;
        }
        steps.RemoveRange(step + 1, steps.Count - step - 1);
        steps.Add((key, show));
        step = steps.Count - 1;
    }

    /// <summary>One step back (-1) or forward (1).</summary>
    void Move(int by)
    {
        int to = step + by;
        if (to < 0 || to >= steps.Count) return;
        step = to;
        moving = true;
        try { steps[step].Show(); }
        finally { moving = false; }
    }

    /// <summary>
    /// The page now showing: lights its rail button. A page may add to its name after "  ·  "
    /// (Films  ·  Mijn lijst 3), which goes into the title.
    /// </summary>
    void Active(string name)
    {
        activePage = name;
        Title = name == "" ? "ALLETIA" : "ALLETIA  ·  " + name;
        foreach (var b in rail.Children.OfType<Button>())
        {
            var on = b.Tag is string t && (name == t || name.StartsWith(t + "  ·"));
            b.SetResourceReference(ForegroundProperty, on ? "Select" : "Steen");
            b.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
        }
    }

    static Brush Brush(string key) => (Brush)Application.Current.Resources[key];

    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    /// <summary>A dark title bar (DWMWA_USE_IMMERSIVE_DARK_MODE), set once the window has a handle.</summary>
    internal static void DarkTitle(Window w) => w.SourceInitialized += (_, _) =>
    {
        int on = 1;
        DwmSetWindowAttribute(new WindowInteropHelper(w).Handle, 20, ref on, sizeof(int));
    };

    // ---------------- reminders, tray, closing, updates ----------------

    /// <summary>
    /// Reminders that are due (RemBefore minutes ahead of the start) are taken off the list and
    /// told; on yes the channel plays.
    /// </summary>
    void Reminders()
    {
        var now = DateTime.Now;
        var due = store.Reminders.Where(r => r.Start.AddMinutes(-store.RemBefore) <= now).ToList();
        if (due.Count == 0) return;
        // All are removed before the first question: the timer ticks on while a message box is open.
        foreach (var r in due) store.Reminders.Remove(r);
        store.Save();
        foreach (var r in due)
        {
            var text = $"{r.Title}\n{r.Channel}, {r.Start:ddd d MMM HH:mm}";
            if (!IsVisible) tray?.ShowBalloonTip(10000, "Herinnering", text, Forms.ToolTipIcon.Info);
            Window owner = player is { IsVisible: true } ? player : this;
            var yes = owner.IsVisible
                ? MessageBox.Show(owner, text + "\n\nNu kijken?", "ALLETIA", MessageBoxButton.YesNo) == MessageBoxResult.Yes
                : MessageBox.Show(text + "\n\nNu kijken?", "ALLETIA", MessageBoxButton.YesNo) == MessageBoxResult.Yes;
            if (yes) _ = Watch(r.ChannelId);
        }

        async Task Watch(string id)
        {
            if (xt == null) return;
            FromTray();
            try
            {
                var all = await Lineup();
                if (all.FirstOrDefault(c => c.Id == id) is { } c) PlayLive(c, all);
                else Status("Deze zender staat niet meer in de lijst.");
            }
            catch (Exception) { Status("De provider is niet bereikbaar."); }
        }
    }

    /// <summary>Closing with the tray setting on hides the window instead; jobs, reminders and sync go on.</summary>
    bool ToTray(CancelEventArgs e)
    {
        if (!store.CloseToTray || quitting) return false;
        e.Cancel = true;
        Hide();
        tray!.Visible = true;
        return true;
    }

    void FromTray()
    {
        tray!.Visible = false;
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>A real close, also when the tray setting is on.</summary>
    void Quit()
    {
        quitting = true;
        Close();
    }

    /// <summary>Looks for a newer version; it is installed when ALLETIA closes. True when there is one.</summary>
    async Task<bool> OfferUpdate()
    {
        update = await Update.CheckAsync();
        if (update == null || !(Update.StagedVersion > Update.Current)) return false;   // not downloaded: nothing to install on close
        Status($"Versie {update["version"]} staat klaar en wordt geïnstalleerd bij het afsluiten.");
        return true;
    }

    // ---------------- live ----------------

    /// <summary>The live stream of a channel; it becomes the last channel played and goes into the history.</summary>
    PlayItem ItemFor(Channel c)
    {
        store.LastCh = c.Key;
        store.AddHistory(c.Key);
        store.Save();
        // No key: nothing is kept to resume for live.
        return new PlayItem(c.Name, xt.LiveUrl(c), "", "live", c.Id, "", 0, true);
    }

    /// <summary>The provider's live groups; their names are kept for the parental lock and the tv.</summary>
    async Task<List<Category>> Groups()
    {
        var cats = await xt.LiveCategories();
        catNames = cats.ToDictionary(c => c.Id, c => c.Name);
        return cats;
    }
}
