/*
 * Plays live TV, films and episodes with mpv, which draws into a native video host, while a
 * transparent, borderless overlay window kept over that host carries the control bar, the side
 * panels and status messages. Loaded shows the overlay, positions it and calls Start, which
 * creates the player, applies stored settings and loads the first item; mpv's load result comes
 * back through OnLoaded, which fills the track lists and the menu. A 500 ms timer drives Tick,
 * which re-places the overlay, polls the player or the cast device, refreshes guide and position
 * info, saves progress, chains episodes and hides the bar when idle. While the cast field is set,
 * position, pause, seek and volume go to the device instead of mpv, Load forwards new items to it,
 * and StopCast resumes locally at the device's position. Keys from both the player window and the
 * overlay go through OnKey.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Alletia;

/// <summary>Eigen afspeelvenster voor live-tv, films en series.</summary>
internal sealed class PlayerWindow : Window
{
    /// <summary>
    /// Indexed by the view field; ApplyView checks the indices 1 to 4 by number, so this order must
    /// match its checks.
    /// </summary>
    private static readonly string[] Views = ["Normaal", "Zoom", "Uitrekken", "16:9", "4:3"];
    /// <summary>
    /// Sleep timer choices in minutes, stepped through by sleepIdx; 0 means off.
    /// </summary>
    private static readonly int[] Sleeps = [0, 15, 30, 60, 90, 120];

    /// <summary>
    /// Current item; Load replaces it, and SavePosition, HandBack and Tick read it.
    /// </summary>
    private PlayItem item;
    private readonly Store store;
    private readonly TvLink tv;

    /// <summary>
    /// Its Handle is the window mpv renders into; Place sizes the overlay to this element's screen
    /// rectangle.
    /// </summary>
    private readonly VideoHost host = new();
    /// <summary>
    /// Separate, owned window that holds every control shown over the video.
    /// </summary>
    private readonly Window overlay;
    private readonly Border bar;
    private readonly Border chanPanel, menuPanel, castPanel, messageBox;
    private readonly StackPanel castBody = new();
    /// <summary>
    /// Non-null only while playing on a device; seek, pause, volume, Tick, SavePosition and Load
    /// all branch on it.
    /// </summary>
    private Cast? cast;
    /// <summary>
    /// Subtitle language sent with the cast, set by StartCast; Recast looks up the same language
    /// for the next item.
    /// </summary>
    private string castLang;   // taal van de ondertitel die uitgestuurd wordt
    /// <summary>Haalt voor dit item de beschikbare ondertitels op (lang, url).</summary>
    public Func<PlayItem, Task<List<(string Lang, string Url)>>>? Subs;
    private readonly ListBox chans = new() { FontSize = 15 };
    private readonly StackPanel menu = new();
    private readonly Slider seek = new() { IsMoveToPointEnabled = true, Margin = new(0, 6, 0, 2) };
    /// <summary>
    /// Title and subtitle lines of the bar; "Steen" is a resource key set as a live reference.
    /// </summary>
    private readonly TextBlock title = T(22, true), sub = T(15), next = T(14, false, "Steen"), time = T(14, false, "Steen"), message = T(20);
    private readonly Image logo = new() { Width = 84, Height = 52, Margin = new(0, 0, 16, 0), Stretch = Stretch.Uniform };
    private readonly Border progress = new() { Height = 3, HorizontalAlignment = HorizontalAlignment.Left,
        Margin = new(0, 6, 0, 4), CornerRadius = new(1.5) };
    /// <summary>
    /// Items are tagged with mpv track id strings; choosing one sets aid or sid unless FillTracks
    /// is refilling them.
    /// </summary>
    private readonly ComboBox audio = new() { Width = 300 }, subs = new() { Width = 300 };
    private readonly Button pause = Glyph("\uE769"), zenders = new() { Content = "Zenders" }, back = new() { Content = "Verder op tv" };
    /// <summary>
    /// With a 500 ms tick, Tick's ticks % 4 work runs about every 2 seconds and ticks % 60 about
    /// every 30 seconds.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(500) };
    private readonly WrapPanel labels = new() { Margin = new(0, 8, 0, 0) };
    /// <summary>
    /// Joined text of the chips currently shown; ShowLabels rebuilds them only when the new joined
    /// text differs.
    /// </summary>
    private string labelKey = "";
    private readonly Slider volume = new() { Width = 110, Minimum = 0, Maximum = 100, Value = 100, VerticalAlignment = VerticalAlignment.Center, Focusable = false };
    private readonly Slider bright = new() { Width = 110, Minimum = -50, Maximum = 50, Value = 0, VerticalAlignment = VerticalAlignment.Center, Focusable = false };
    private readonly Button mute = Glyph("\uE767"), castBtn = Glyph("");
    private readonly FrameworkElement head, sliders;

    private Mpv? mpv;
    /// <summary>
    /// started is set once the current item has loaded or the cast started; filling mutes the track
    /// box handlers; wasInside holds whether the cursor was over the window on the previous tick.
    /// </summary>
    private bool started, fullscreen, pip, filling, wasInside;
    /// <summary>
    /// Window bounds before picture-in-picture, restored when leaving it.
    /// </summary>
    private Rect normal;
    /// <summary>
    /// ticks counts timer ticks; view indexes Views; sleepIdx indexes Sleeps.
    /// </summary>
    private int ticks, view, sleepIdx;
    /// <summary>
    /// Audio offset in milliseconds, kept within −1000..1000 and sent to mpv in seconds.
    /// </summary>
    private long delayMs;
    private DispatcherTimer? sleep;
    /// <summary>
    /// Cursor position from the previous tick, in screen pixels, used to detect movement.
    /// </summary>
    private POINT lastCursor;
    /// <summary>
    /// Time of the last activity; the bar hides once this is 4 seconds old.
    /// </summary>
    private DateTime active = DateTime.Now;
    /// <summary>
    /// Both calls report physical screen pixels, so Tick can compare the cursor to the window
    /// rectangle directly.
    /// </summary>
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT p);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(nint h, out RECT r);

    /// <summary>Zappen in een richting. Geeft het nieuwe item, of null.</summary>
    public Func<int, PlayItem?>? Zap;
    /// <summary>Volgende aflevering, of null.</summary>
    public Func<PlayItem?>? Next;
    /// <summary>Livezenders met gids, voor zappen en de zenderlijst.</summary>
    public LiveInfo? Live;

    /// <summary>Het afspelen is doorgegeven aan de tv.</summary>
    public bool HandedBack { get; private set; }
    /// <summary>
    /// Button whose content is a TextBlock; Tick casts pause and mute content to TextBlock to swap
    /// their glyphs, so those two must stay Glyph buttons, while castBtn and pipBtn get their
    /// content replaced by vector icons.
    /// </summary>
    private static Button Glyph(string glyph) => new()
    {
        Content = new TextBlock { Text = glyph, FontFamily = new("Segoe MDL2 Assets"), FontSize = 16 },
        MinWidth = 52
    };

    /// <summary>
    /// Text with ellipsis trimming; brush is a resource key applied by reference, so the colour
    /// follows later resource changes.
    /// </summary>
    private static TextBlock T(double size, bool bold = false, string? brush = null)
    {
        var tb = new TextBlock { FontSize = size, TextTrimming = TextTrimming.CharacterEllipsis,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal };
        if (brush != null) tb.SetResourceReference(TextBlock.ForegroundProperty, brush);
        return tb;
    }

    /// <summary>
    /// Builds all controls and the overlay here; nothing plays until Loaded, which shows the
    /// overlay, places it and calls Start.
    /// </summary>
    public PlayerWindow(PlayItem item, Store store, TvLink tv)
    {
        this.item = item;
        this.store = store;
        this.tv = tv;
        Width = 1280; Height = 760;
        Background = Brushes.Black;
        MainWindow.DarkTitle(this);
        SetResourceReference(ForegroundProperty, "Krijt");
        Icon = BitmapFrame.Create(new Uri("pack://application:,,,/ALLETIA;component/alletia.ico"));
        Content = host;
        progress.SetResourceReference(Border.BackgroundProperty, "Live");
        seek.SetResourceReference(Control.ForegroundProperty, "Live");

        pause.Click += (_, _) => TogglePause();
        zenders.Click += (_, _) => ToggleChannels();
        back.Click += async (_, _) => await HandBack();
        Button menuButton = new() { Content = "Menu" };
        menuButton.Click += (_, _) => ToggleMenu();
        Button fs = Glyph("\uE740"); fs.ToolTip = "Volledig scherm (F)";
        fs.Click += (_, _) => ToggleFullscreen();

        // FillTracks clears and refills these boxes, which raises SelectionChanged; the filling
        // check keeps that refill from sending aid or sid back to mpv.
        audio.SelectionChanged += (_, _) => { if (!filling && audio.SelectedItem is ComboBoxItem c) mpv?.Set("aid", (string)c.Tag); };
        subs.SelectionChanged += (_, _) => { if (!filling && subs.SelectedItem is ComboBoxItem c) mpv?.Set("sid", (string)c.Tag); };
        // The seek is sent once on mouse release, as an absolute time in seconds with an invariant
        // decimal point, so dragging the thumb does not seek continuously.
        seek.PreviewMouseLeftButtonUp += (_, _) =>
        {
            if (cast != null) cast.Seek(seek.Value);
            else mpv?.Command("seek", seek.Value.ToString(CultureInfo.InvariantCulture), "absolute");
        };

        // Replaces the empty glyph with a vector icon built from this path.
        castBtn.Content = Icons.Icon("M21,3H3C1.9,3 1,3.9 1,5v3h2V5h18v14h-7v2h7c1.1,0 2,-0.9 2,-2V5C23,3.9 22.1,3 21,3zM1,18v3h3C4,19.34 2.66,18 1,18zM1,14v2c2.76,0 5,2.24 5,5h2C8,17.13 4.87,14 1,14zM1,10v2c4.97,0 9,4.03 9,9h2C12,14.92 7.07,10 1,10z", 20, true);
        castBtn.ToolTip = "Casten naar Chromecast of Google TV";
        AutomationProperties.SetName(castBtn, "Casten");
        castBtn.Click += (_, _) => ShowCast();
        Button pipBtn = Glyph(""); pipBtn.Content = Icons.Icon("M3,5h18v14h-18zM12,12h6v4h-6z", 20, false);
        pipBtn.ToolTip = "Beeld-in-beeld (P)";
        AutomationProperties.SetName(pipBtn, "Beeld-in-beeld");
        pipBtn.Click += (_, _) => TogglePip();
        mute.ToolTip = "Geluid uit/aan (M)";
        mute.Click += (_, _) => { mpv?.Command("cycle", "mute"); Wake(); };
        volume.ToolTip = "Volume";
        // While casting, slider 0..100 is scaled to 0..1 for the device, e.g. 40 becomes 0.4.
        // Locally, Tick writes mpv's volume into the slider, which raises this event again; the
        // 0.5 threshold stops that echo from being sent back to mpv.
        volume.ValueChanged += (_, e) =>
        {
            if (cast != null) _ = cast.Volume(e.NewValue / 100.0);
            else if (mpv != null && Math.Abs(mpv.GetNum("volume") - e.NewValue) > 0.5) mpv.Set("volume", ((int)e.NewValue).ToString(CultureInfo.InvariantCulture));
        };
        Button brightBtn = Glyph("\uE706");   // helderheid
        brightBtn.ToolTip = "Helderheid (klik: standaard)";
        // Setting 0 raises ValueChanged on the slider, which sends brightness 0 to mpv.
        brightBtn.Click += (_, _) => bright.Value = 0;
        bright.ToolTip = "Helderheid";
        // Slider range −50..50 is sent as a whole number.
        bright.ValueChanged += (_, e) => mpv?.Set("brightness", ((int)e.NewValue).ToString(CultureInfo.InvariantCulture));
        foreach (var button in new[] { mute, brightBtn })
        {
            button.MinWidth = 0; button.Padding = new(10, 8, 10, 8); button.Margin = new(14, 0, 6, 0);
        }
        // Kanaallogo, titel, voortgang en het komende programma.
        DockPanel left = new();
        // Logo docks left; the text stack fills the rest.
        DockPanel.SetDock(logo, Dock.Left);
        left.Children.Add(logo);
        left.Children.Add(new StackPanel { Children = { title, sub, progress, next, labels } });
        // Kept so picture-in-picture can collapse the whole left block.
        head = left;
        StackPanel blends = new() { Orientation = Orientation.Horizontal };
        blends.Children.Add(mute); blends.Children.Add(volume); blends.Children.Add(brightBtn); blends.Children.Add(bright);
        // Also collapsed in picture-in-picture.
        sliders = blends;
        DockPanel.SetDock(sliders, Dock.Right);
        DockPanel below = new() { Margin = new(0, 10, 0, 0) };
        below.Children.Add(sliders);
        StackPanel other = new() { Orientation = Orientation.Horizontal };
        other.Children.Add(pause); other.Children.Add(zenders); other.Children.Add(menuButton);
        other.Children.Add(back); other.Children.Add(castBtn); other.Children.Add(pipBtn); other.Children.Add(fs);
        below.Children.Add(other);
        // Gradient runs from transparent at the top to mostly opaque from 35% down, with large top
        // padding so the controls sit on the darker part.
        Border bottom = new()
        {
            Background = new LinearGradientBrush
            {
                StartPoint = new(0, 0), EndPoint = new(0, 1),
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(0, 18, 20, 23), 0),
                    new GradientStop(Color.FromArgb(230, 18, 20, 23), 0.35)
                }
            },
            VerticalAlignment = VerticalAlignment.Bottom, Padding = new(36, 60, 36, 24)
        };
        // Vertical order of the bar: info block, seek slider, time text, then the button row.
        bottom.Child = new StackPanel { Children = { left, seek, time, below } };
        bar = bottom;

        // Channel list on the left, 460 wide; a click or Return tunes the selected row.
        chanPanel = Panel("Zenders", chans, HorizontalAlignment.Left);
        chans.MouseUp += (_, _) => TuneSelected();
        chans.KeyDown += (_, e) => { if (e.Key == Key.Return) { TuneSelected(); e.Handled = true; } };
        menuPanel = Panel("Menu", new ScrollViewer { Content = menu, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            HorizontalAlignment.Right);
        castPanel = Panel("Casten", new ScrollViewer { Content = castBody, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            HorizontalAlignment.Right);
        message.TextWrapping = TextWrapping.Wrap;
        message.TextAlignment = TextAlignment.Center;
        messageBox = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Padding = new(28, 20, 28, 20), CornerRadius = new(12), MaxWidth = 720,
            Background = new SolidColorBrush(Color.FromArgb(230, 18, 20, 23)),
            Child = message
        };

        // Transparent, borderless, not in the taskbar and not activated when shown; it becomes
        // owned by the player window in Loaded.
        overlay = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            ShowActivated = false,
            Foreground = (Brush)Application.Current.Resources["Krijt"],
            ResizeMode = ResizeMode.NoResize,
            Content = new Grid
            {
                Children = { bar, chanPanel, menuPanel, castPanel, messageBox }
            }
        };
        // Keys reach OnKey from whichever of the two windows has focus.
        overlay.PreviewKeyDown += OnKey;
        // Rechterklik is de snelle weg naar de menu's.
        overlay.MouseRightButtonUp += (_, _) => ToggleMenu();
        PreviewKeyDown += OnKey;

        // Owner can only be set to a window that has already been shown, so it is set here rather
        // than in the constructor; Place needs the overlay visible, and Start needs the host
        // loaded for its handle.
        Loaded += (_, _) =>
        {
            overlay.Owner = this;
            overlay.Show();
            Place();
            Start();
        };
        // These events can fire before Loaded; Place returns early until the overlay is visible.
        LocationChanged += (_, _) => Place();
        SizeChanged += (_, _) => Place();
        StateChanged += (_, _) => Place();
        // Timers stop first so no Tick runs during teardown; SavePosition runs before mpv is
        // disposed because it reads mpv's position; the device stop is not awaited.
        Closing += (_, _) =>
        {
            timer.Stop();
            sleep?.Stop();
            SavePosition();
            _ = cast?.Stop();
            cast = null;
            mpv?.Dispose();
            mpv = null;
            overlay.Close();
        };
        timer.Tick += (_, _) => Tick();
    }

    /// <summary>Paneel bovenop het beeld, met een sluitknop.</summary>
    private Border Panel(string head, UIElement body, HorizontalAlignment side)
    {
        // Two rows: an auto-height header with the title and a close button, and the body in the
        // remaining row.
        Grid inner = new()
        {
            RowDefinitions = { new RowDefinition { Height = GridLength.Auto }, new RowDefinition() }
        };
        TextBlock htb = T(22, true); htb.Text = head; htb.VerticalAlignment = VerticalAlignment.Center;
        Button xb = Glyph("\uE711"); xb.ToolTip = "Sluiten (Esc)";
        xb.Style = (Style)FindResource("Square");
        xb.MinWidth = 0; xb.Padding = new(12, 10, 12, 10); xb.Margin = new(0);
        DockPanel hp = new() { Margin = new(0, 0, 0, 12) };
        DockPanel.SetDock(xb, Dock.Right);
        hp.Children.Add(xb);
        hp.Children.Add(htb);
        Grid.SetRow(body, 1);
        inner.Children.Add(hp);
        inner.Children.Add(body);
        // Left panels are 460 wide and right panels 380; every panel starts collapsed.
        Border panel = new()
        {
            Width = side == HorizontalAlignment.Left ? 460 : 380, HorizontalAlignment = side,
            Padding = new(24),
            Background = new SolidColorBrush(Color.FromArgb(242, 18, 20, 23)),
            Child = inner, Visibility = Visibility.Collapsed
        };
        // Closing a panel activates the player window again so keys reach OnKey there.
        xb.Click += (_, _) => { panel.Visibility = Visibility.Collapsed; Activate(); };
        return panel;
    }

    /// <summary>Plaats het overlayvenster op de beeldscherm-coördinaten van het HWND-huis.</summary>
    private void Place()
    {
        // The overlay must be shown and the host loaded before screen coordinates can be taken.
        if (!overlay.IsVisible || !host.IsLoaded) return;
        // PointToScreen gives device pixels while Left and Top use device-independent units; at
        // 150% scaling a host corner at device (300, 150) becomes (200, 100).
        Matrix m = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
        Point p = m.Transform(host.PointToScreen(new Point(0, 0)));
        overlay.Left = p.X;
        overlay.Top = p.Y;
        overlay.Width = host.ActualWidth;
        overlay.Height = host.ActualHeight;
    }

    /// <summary>
    /// Creates the player, applies stored options, loads the current item and starts the timer.
    /// </summary>
    private void Start()
    {
        try
        {
            // On failure mpv stays null, so Tick returns early and the mpv calls in handlers do
            // nothing.
            mpv = new Mpv(host.Handle);
        }
        catch (Exception e)
        {
            Show("De speler start niet: " + e.Message);
            return;
        }
        // OnLoaded runs through the window's dispatcher, where it can touch the controls.
        mpv.Loaded += ok => Dispatcher.BeginInvoke(() => OnLoaded(ok));
        // Hardwaredecodering volgens de instelling.
        mpv.Set("hwdec", store.HwDec ? "auto-safe" : "no");
        // Store.Buffer is clamped to 0..2 and picks from both arrays, e.g. 5 gives 90 s and
        // 500MiB, −1 gives 10 s and 50MiB.
        mpv.Set("cache-secs", new[] { "10", "30", "90" }[Math.Clamp(store.Buffer, 0, 2)]);
        mpv.Set("demuxer-max-bytes", new[] { "50MiB", "150MiB", "500MiB" }[Math.Clamp(store.Buffer, 0, 2)]);
        // An empty value turns passthrough off.
        mpv.Set("audio-spdif", store.Passthrough ? "ac3,eac3,dts" : "");   // surround naar de versterker
        mpv.Set("alang", store.Langs);      // voorkeurstalen
        mpv.Set("slang", store.Langs);      // voorkeurstalen
        Load(item);
        timer.Start();
    }

    /// <summary>
    /// Shared entry for zapping, auto-next, the channel list and cast fallbacks. Resetting started
    /// keeps SavePosition and auto-next idle until OnLoaded confirms the new item.
    /// </summary>
    public void Load(PlayItem it)
    {
        item = it;
        Title = it.Title + " – ALLETIA";
        started = false;
        // Seek slider and time are hidden for live items; the hand-back button also needs a
        // non-empty Key.
        seek.Visibility = time.Visibility = it.Live ? Visibility.Collapsed : Visibility.Visible;
        back.Visibility = it.Live || it.Key == "" ? Visibility.Collapsed : Visibility.Visible;
        zenders.Visibility = logo.Visibility = Live != null ? Visibility.Visible : Visibility.Collapsed;
        logo.Source = null;
        // The logo comes from the current channel; a URL that won't parse leaves it empty, and
        // image errors are swallowed.
        if (Live != null && Uri.TryCreate(Live.Current().Logo, UriKind.Absolute, out Uri logoSource))
        {
            try { logo.Source = new BitmapImage(logoSource); } catch { }
        }
        // Resume point in ms becomes seconds, e.g. 90500 gives 90.5; OnLoaded resets start to none
        // so later files don't inherit it. While casting, Recast passes StartMs itself.
        if (it.StartMs > 0 && cast == null)
            mpv?.Set("start", (it.StartMs / 1000.0).ToString(CultureInfo.InvariantCulture));
        Show("Laden…");
        Wake();
        // Tijdens het casten speelt het nieuwe item op het apparaat.
        if (cast != null) _ = Recast(it);
        else mpv?.Command("loadfile", it.Url);
    }

    /// <summary>
    /// Reached on mpv's load result; the null check covers results that arrive after Closing
    /// disposed mpv.
    /// </summary>
    private void OnLoaded(bool ok)
    {
        if (mpv == null) return;
        if (ok)
        {
            started = true;
            mpv.Set("start", "none");
            Show("");
            // Subtitles are forced off when the setting says so, overriding mpv's language pick.
            if (!store.SubsOn) mpv.Set("sid", "no");
            ApplyView();
            // The stored offset is sent again for each loaded file.
            mpv.Set("audio-delay", (delayMs / 1000.0).ToString(CultureInfo.InvariantCulture));
            FillTracks();
            return;
        }
        // A failure after a successful start means the stream dropped; before any start it is
        // shown as the one-stream limit message.
        Show(started
            ? "De verbinding met de provider viel weg."
            // Een IPTV-provider laat vaak maar één stream tegelijk toe.
            : "Afspelen lukt niet. Je provider staat één stream tegelijk toe: stop het afspelen op de tv (of de andere app) en probeer het opnieuw.");
    }

    /// <summary>
    /// An empty text hides the box; a visible box keeps the bar shown in Tick.
    /// </summary>
    private void Show(string text)
    {
        message.Text = text;
        messageBox.Visibility = text == "" ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Rebuilds both boxes from mpv's track-list properties, selecting the tracks mpv reports as
    /// selected; the off entry tagged "no" is always first in subs, which is why Probe subtracts
    /// one.
    /// </summary>
    private void FillTracks()
    {
        filling = true;
        audio.Items.Clear();
        subs.Items.Clear();
        subs.Items.Add(new ComboBoxItem { Content = "Ondertiteling uit", Tag = "no" });
        int n = (int)mpv!.GetNum("track-list/count");
        for (int i = 0; i < n; i++)
        {
            string p = $"track-list/{i}/";
            string type = mpv.Get(p + "type");
            // Empty parts are dropped, e.g. lang "eng", no title and codec "aac" gives "eng ·
            // aac"; codec is only added for audio.
            string name = string.Join(" · ", new[] { mpv.Get(p + "lang"), mpv.Get(p + "title"), type == "audio" ? mpv.Get(p + "codec") : "" }.Where(s => s != ""));
            var entry = new ComboBoxItem
            {
                Content = name == "" ? "Spoor " + mpv.Get(p + "id") : name,
                Tag = mpv.Get(p + "id")
            };
            // Tracks of other types, such as video, are skipped.
            ComboBox? box = type == "audio" ? audio : type == "sub" ? subs : null;
            if (box != null)
            {
                box.Items.Add(entry);
                if (mpv.Get(p + "selected") == "yes") box.SelectedItem = entry;
            }
        }
        // With no subtitle selected by mpv, the off entry is shown.
        if (subs.SelectedItem == null) subs.SelectedIndex = 0;
        filling = false;
        BuildMenu();
    }

    /// <summary>
    /// Rebuilt from scratch each time; Clear detaches the shared audio and subs boxes before they
    /// are added again, since an element can have only one parent. Each Item button rebuilds the
    /// menu after its action so the labels show the new state.
    /// </summary>
    private void BuildMenu()
    {
        void Head(string s)
        {
            TextBlock tb = T(14, false, "Steen");
            tb.Text = s;
            tb.Margin = new(0, 14, 0, 4);
            menu.Children.Add(tb);
        }
        void Item(string text, Action a)
        {
            Button b = new() { Content = text, Margin = new(0, 4, 0, 0) };
            b.HorizontalContentAlignment = HorizontalAlignment.Left;
            b.Click += (_, _) => { a(); BuildMenu(); };
            menu.Children.Add(b);
        }
        menu.Children.Clear();
        Head("Audiospoor");
        menu.Children.Add(audio);
        Head("Ondertiteling");
        menu.Children.Add(subs);
        Head("Beeld");
        // Cycles 0..4 and back to 0, applying the mode at once.
        Item("Weergave modus: " + Views[view], () => { view = (view + 1) % Views.Length; ApplyView(); });
        Head("Audio offset");
        StackPanel offs = new() { Orientation = Orientation.Horizontal };
        // Each step moves the offset by 100 ms within ±1000, e.g. 950 + 100 gives 1000, sent as 1
        // second.
        foreach (var (label, d) in new[] { ("−100 ms", -100L), ("+100 ms", 100L) })
        {
            Button b = new() { Content = label, Margin = new(0, 4, 10, 0) };
            b.Click += (_, _) =>
            {
                delayMs = Math.Clamp(delayMs + d, -1000, 1000);
                mpv?.Set("audio-delay", (delayMs / 1000.0).ToString(CultureInfo.InvariantCulture));
                BuildMenu();
            };
            offs.Children.Add(b);
        }
        TextBlock value = T(15);
        // Shows a sign for non-zero values, e.g. "+100 ms", "-200 ms", "0 ms".
        value.Text = $"{delayMs:+0;-0;0} ms";
        value.VerticalAlignment = VerticalAlignment.Center;
        value.Margin = new(0, 4, 0, 0);
        offs.Children.Add(value);
        menu.Children.Add(offs);
        Head("Slaaptimer");
        // Each click advances the choice, stops the old timer and starts a new one with the full
        // interval, so the countdown restarts; landing on 0 leaves it stopped. When it fires the
        // window closes.
        Item(Sleeps[sleepIdx] == 0 ? "Uit" : $"Over {Sleeps[sleepIdx]} minuten stoppen", () =>
        {
            sleepIdx = (sleepIdx + 1) % Sleeps.Length;
            sleep?.Stop();
            if (Sleeps[sleepIdx] > 0)
            {
                sleep = new DispatcherTimer { Interval = TimeSpan.FromMinutes(Sleeps[sleepIdx]) };
                sleep.Tick += (_, _) => Close();
                sleep.Start();
            }
        });
        // The favourite toggle applies to the channel that is current when the menu is built.
        if (Live is { } l)
        {
            Channel now = l.Current();
            Head("Zender");
            Item(l.IsFav(now) ? "★ Verwijderen uit favorieten" : "☆ Toevoegen aan favorieten", () => l.ToggleFav(now));
        }
        // Shown only when Load made the hand-back button visible.
        if (back.Visibility == Visibility.Visible)
        {
            Head("Tv");
            Item("Verder op tv", async () => await HandBack());
        }
    }

    /// <summary>
    /// Each call sets all three options so the previous mode is undone: 1 fills by cropping, 2
    /// stretches, 3 and 4 force an aspect ratio, and "-1" clears the override.
    /// </summary>
    private void ApplyView()
    {
        if (mpv == null) return;
        mpv.Set("panscan", view == 1 ? "1.0" : "0");
        mpv.Set("keepaspect", view == 2 ? "no" : "yes");
        mpv.Set("video-aspect-override", view == 3 ? "16:9" : view == 4 ? "4:3" : "-1");
    }

    /// <summary>
    /// Returns at once without a player, so no polling happens after a failed Start or after
    /// Closing.
    /// </summary>
    private void Tick()
    {
        if (mpv == null) return;
        Place();
        // Device status is refreshed on every fourth tick; the reads below use the last refresh.
        if (cast != null && ticks % 4 == 0) cast.Refresh();
        // Pause state comes from the device while casting, otherwise from mpv.
        bool paused = cast?.Paused ?? mpv.Get("pause") == "yes";
        // Volume en stiltetoets volgen mpv, behalve terwijl je aan het balkje trekt.
        if (cast == null)
        {
            // The slider follows mpv except while the user holds it.
            if (!volume.IsMouseCaptureWithin) volume.Value = mpv.GetNum("volume");
            ((TextBlock)mute.Content).Text = mpv.Get("mute") == "yes" ? "\uE74F" : "\uE767";
        }
        // Chips are recomputed about every 2 seconds.
        if (ticks % 4 == 0) ShowLabels();
        ((TextBlock)pause.Content).Text = paused ? "\uE768" : "\uE769";
        // Live items with guide data show channel number and name, the current programme and what
        // follows.
        if (Live != null && item.Live)
        {
            Channel now = Live.Current();
            Prog? current = Live.Epg.Now(now);
            title.Text = (now.Num > 0 ? now.Num.ToString() + "  " : "") + Icons.Label(now.Name).Label;
            sub.Text = current == null ? "Geen programma-informatie" : $"{current.Start:HH:mm}–{current.Stop:HH:mm}   {current.Title}";
            // Elapsed fraction times 420, e.g. a 20:00–21:00 programme at 20:15 gives 0.25 × 420 =
            // 105; the clamp keeps it within 0..420.
            progress.Width = current == null ? 0 : Math.Clamp((DateTime.Now - current.Start) / (current.Stop - current.Start), 0, 1) * 420;
            // The next programme is the first guide entry starting at or after the current one
            // ends.
            Prog? after = current == null ? null : Live.Epg.For(now).FirstOrDefault(x => x.Start >= current.Stop);
            next.Text = after == null ? "" : $"Straks  {after.Start:HH:mm}   {after.Title}";
        }
        else
        {
            // On-demand position and duration come from the device while casting; the slider
            // maximum only changes once a duration is known.
            double pos = cast?.Position ?? mpv.GetNum("time-pos");
            double dur = cast?.Duration ?? mpv.GetNum("duration");
            if (dur > 0)
            {
                seek.Maximum = dur;
                if (!seek.IsMouseCaptureWithin) seek.Value = pos;
            }
            title.Text = item.Title;
            sub.Text = next.Text = "";
            progress.Width = 0;
            time.Text = Clock(pos) + " / " + Clock(dur);
        }
        foreach (var tb in new[] { sub, next })
            tb.Visibility = tb.Text == "" ? Visibility.Collapsed : Visibility.Visible;
        progress.Visibility = item.Live ? Visibility.Visible : Visibility.Collapsed;
        // ticks is incremented here, so the % 4 checks above use the previous count; every 60
        // ticks the position and store are saved.
        if (++ticks % 60 == 0)
        {
            SavePosition();
            store.Save();
        }
        // Serie aan een stuk: bij het eind gaat het automatisch verder.
        if (started && store.AutoNext && Next != null && mpv.Get("eof-reached") == "yes")
        {
            // Saved before Load replaces the item, so the finished episode's position is stored
            // under its own key; a null from Next leaves the ended file and the check repeats on
            // each tick.
            SavePosition();
            if (Next() is { } nextItem) Load(nextItem);
        }
        // De balk verdwijnt na vier seconden zonder beweging.
        GetCursorPos(out POINT cur);
        // Cursor and window rectangle are both in physical screen pixels.
        GetWindowRect(new WindowInteropHelper(this).Handle, out RECT wr);
        bool inside = cur.X >= wr.Left && cur.X < wr.Right && cur.Y >= wr.Top && cur.Y < wr.Bottom;
        // Only movement inside the window counts as activity.
        if (inside && (cur.X != lastCursor.X || cur.Y != lastCursor.Y)) Wake();
        // Leaving the window sets active far in the past, so the bar hides on this tick unless a
        // panel, a message or a pause with the cursor inside keeps it.
        if (wasInside && !inside) active = DateTime.MinValue;   // muis weg: balk meteen weg
        lastCursor = cur;
        wasInside = inside;
        // The bar stays while recently active, paused under the cursor, or while any panel or
        // message is open.
        bool show = (DateTime.Now - active).TotalSeconds < 4 || (paused && inside)
            || chanPanel.IsVisible || menuPanel.IsVisible || castPanel.IsVisible || messageBox.IsVisible;
        bar.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        // The cursor is hidden over the overlay whenever the bar is.
        overlay.Cursor = show ? null : Cursors.None;
    }

    /// <summary>Beweging zet de balk weer aan.</summary>
    private void Wake() => active = DateTime.Now;

    /// <summary>Labels met kwaliteit en techniek; alleen opnieuw opgebouwd als ze veranderen.</summary>
    private void ShowLabels()
    {
        // The list is compared as one joined string, so chips are rebuilt only when some label
        // text or their order changes.
        List<string> list = Quality();
        string key = string.Join("|", list);
        if (key == labelKey) return;
        labelKey = key;
        labels.Children.Clear();
        foreach (string text in list)
        {
            Border chip = new()
            {
                CornerRadius = new(4), BorderThickness = new(1), Padding = new(7, 1, 7, 2), Margin = new(0, 0, 6, 0),
                Child = new TextBlock { Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold }
            };
            chip.SetResourceReference(Border.BorderBrushProperty, "Steen");
            labels.Children.Add(chip);
        }
        // With no labels the whole row is collapsed.
        labels.Visibility = list.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>Kwaliteit en techniek van wat speelt, zoals mpv het meldt.</summary>
    private List<string> Quality()
    {
        // Empty without a player, before load or while casting, so no chips show during a cast.
        List<string> list = [];
        if (mpv == null || !started || cast != null) return list;
        double h = mpv.GetNum("video-params/h"), fps = mpv.GetNum("container-fps");
        // Frame height picks the label, e.g. 2160 gives 4K, 1080 gives 1080p, 800 gives 720p and
        // 576 gives SD.
        if (h > 0) list.Add(h >= 2000 ? "4K" : h >= 1400 ? "1440p" : h >= 1000 ? "1080p" : h >= 700 ? "720p" : "SD");
        // Rounded, e.g. 29.97 gives "30 fps".
        if (fps > 0) list.Add($"{Math.Round(fps)} fps");
        string gamma = mpv.Get("video-params/gamma");
        // The transfer function names the HDR format; other values add nothing.
        if (gamma == "pq") list.Add("HDR10");
        else if (gamma == "hlg") list.Add("HLG");
        string vc = mpv.Get("video-format");
        // Known codec names get a friendly label; others are shown uppercased.
        if (vc != "") list.Add(vc switch { "h264" => "H.264", "hevc" => "HEVC", "av1" => "AV1", "mpeg2video" => "MPEG-2", "vp9" => "VP9", _ => vc.ToUpperInvariant() });
        string ac = mpv.Get("audio-codec-name");
        if (ac != "") list.Add(ac switch { "ac3" => "Dolby Digital", "eac3" => "Dolby Digital+",
            "truehd" => "Dolby TrueHD", "dts" => "DTS", "aac" => "AAC", "mp2" => "MP2", "mp3" => "MP3",
            "opus" => "Opus", _ => ac.ToUpperInvariant() });
        int ch = (int)mpv.GetNum("audio-params/channel-count");
        // Channel counts map to layouts, e.g. 6 gives "5.1", 3 gives "3 kanalen".
        if (ch > 0) list.Add(ch switch { 1 => "Mono", 2 => "Stereo", 6 => "5.1", 8 => "7.1", _ => ch + " kanalen" });
        // A chip appears only when a real subtitle track is active.
        if (mpv.Get("sid") is not ("no" or "" or "auto")) list.Add("Ondertiteld");
        return list;
    }

    /// <summary>Televisie in het klein naast het andere werk.</summary>
    private void TogglePip()
    {
        // Fullscreen is left first so the saved rectangle holds windowed bounds.
        if (fullscreen) ToggleFullscreen();
        pip = !pip;
        if (pip)
        {
            // Losmaken van het hoofdvenster.
            normal = new Rect(Left, Top, Width, Height);
            // Detached from its owner while small; on return it is owned again only if the main
            // window is visible and is another window.
            Owner = null;
            WindowStyle = WindowStyle.ToolWindow;   // te verplaatsen
            // Placed 16 units from the work area's bottom-right corner, e.g. a 1920×1040 work area
            // gives Left 1424 and Top 724.
            Rect w = SystemParameters.WorkArea;
            Width = 480; Height = 300;
            Left = w.Right - Width - 16;
            Top = w.Bottom - Height - 16;
        }
        else
        {
            WindowStyle = WindowStyle.SingleBorderWindow;
            Left = normal.X; Top = normal.Y; Width = normal.Width; Height = normal.Height;
            // Weer aan het hoofdvenster hangen.
            if (Application.Current.MainWindow is Window w && w.IsVisible && w != this) Owner = w;
        }
        // Both windows must be topmost, or the overlay could fall behind the player.
        Topmost = overlay.Topmost = pip;
        // Picture-in-picture keeps only the seek row and buttons, with tighter padding.
        head.Visibility = sliders.Visibility = pip ? Visibility.Collapsed : Visibility.Visible;
        bar.Padding = pip ? new(12, 30, 12, 10) : new(36, 60, 36, 24);
        Place();
        Wake();
    }

    /// <summary>
    /// Zero, negative or missing times show "0:00"; 75 gives "1:15" and 3725 gives "1:02:05".
    /// </summary>
    private static string Clock(double s)
    {
        if (s <= 0) return "0:00";
        TimeSpan t = TimeSpan.FromSeconds(s);
        return t.ToString(s >= 3600 ? @"h\:mm\:ss" : @"m\:ss");
    }

    /// <summary>Korte toestand van de speler, voor de zelftest.</summary>
    public string Probe() => $"tijd {time.Text}, audiosporen {audio.Items.Count}, " +
        $"ondertitels {subs.Items.Count - 1}, melding '{message.Text}'";

    /// <summary>
    /// Saves position and duration in ms, from the device while casting; skipped before load and
    /// for items without a Key.
    /// </summary>
    private void SavePosition()
    {
        if (mpv == null || !started || item.Key == "") return;
        store.SavePosition(item.Key, item.Type, item.Sid,
            (long)((cast?.Position ?? mpv.GetNum("time-pos")) * 1000),
            (long)((cast?.Duration ?? mpv.GetNum("duration")) * 1000));
        store.Save();
    }

    /// <summary>
    /// Pause toggles on the device or in mpv, and counts as activity.
    /// </summary>
    private void TogglePause()
    {
        if (cast != null) cast.Pause(!cast.Paused);
        else mpv?.Command("cycle", "pause");
        Wake();
    }

    /// <summary>
    /// mpv seeks relative by s seconds; the device is given an absolute target from its last known
    /// position.
    /// </summary>
    private void SeekBy(int s)
    {
        if (cast != null) cast.Seek(cast.Position + s);
        else mpv?.Command("seek", s.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>Apparaat kiezen om op af te spelen.</summary>
    private async void ShowCast()
    {
        // Async void because it runs from a click; the panel opens at once with the "this pc" row
        // and a searching note, and device rows are added once discovery finishes.
        chanPanel.Visibility = menuPanel.Visibility = Visibility.Collapsed;
        castBody.Children.Clear();
        castBody.Children.Add(Choice("M4,5h16v11h-16zM2,19h20", "Deze pc", cast == null ? "Speelt hier" : "", StopCast));
        TextBlock note = T(14, false, "Steen"); note.TextWrapping = TextWrapping.Wrap;
        note.TextTrimming = TextTrimming.None; note.Margin = new(0, 12, 0, 4);
        note.Text = "Zoeken naar Chromecast en Google TV…";
        castBody.Children.Add(note);
        castPanel.Visibility = Visibility.Visible;
        overlay.Activate();
        Wake();

        List<Sharpcaster.Models.ChromecastReceiver> found;
        // A discovery failure or an empty result leaves only the note with the reason.
        try { found = await Cast.Find(); }
        catch (Exception e) { note.Text = "Zoeken lukt niet: " + e.Message; return; }
        if (found.Count == 0)
        {
            note.Text = "Geen apparaat gevonden. Staat je Chromecast of Google TV aan, op hetzelfde netwerk als deze pc?";
            return;
        }
        // Ondertitels van de provider, om mee te sturen naar de ontvanger.
        var subList = new List<(string Lang, string Url)>();
        // Subtitles are fetched only for non-live items with an http URL; a failing fetch leaves
        // the list empty.
        if (!Cast.IsLive(item) && Subs != null && item.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            try { subList = await Subs(item); } catch { }
        }
        ComboBox pick = new() { Margin = new(0, 6, 0, 8) };
        pick.Items.Add("Geen ondertitel");
        foreach (var s in subList) pick.Items.Add(s.Lang == "" ? "Ondertitel" : s.Lang);
        // Index 1 is the first subtitle, chosen when subtitles are on in the settings; 0 is none.
        pick.SelectedIndex = store.SubsOn && subList.Count > 0 ? 1 : 0;   // ondertitels aan volgens de instelling

        note.Text = "Apparaten op je netwerk";
        foreach (var r in found)
        {
            string model = r.Model ?? "";
            // The icon is chosen from words in the model name, falling back to the last path.
            string icon = model.Contains("Hub", StringComparison.OrdinalIgnoreCase)
                ? "M4,4h16a1,1 0 0 1 1,1v11a1,1 0 0 1 -1,1h-16a1,1 0 0 1 -1,-1v-11a1,1 0 0 1 1,-1zM8,21h8M12,17v4"   // beeldscherm
                : model.Contains("Audio", StringComparison.OrdinalIgnoreCase) || model.Contains("Home", StringComparison.OrdinalIgnoreCase)
                || model.Contains("Mini", StringComparison.OrdinalIgnoreCase) || model.Contains("Group", StringComparison.OrdinalIgnoreCase)
                || model.Contains("Speaker", StringComparison.OrdinalIgnoreCase)
                ? "M7,3h10a2,2 0 0 1 2,2v14a2,2 0 0 1 -2,2h-10a2,2 0 0 1 -2,-2v-14a2,2 0 0 1 2,-2zM15,14a3,3 0 1,1 -6,0a3,3 0 1,1 6,0M12,7h0.01"   // speaker
                : "M5,5h14a2,2 0 0 1 2,2v8a2,2 0 0 1 -2,2h-14a2,2 0 0 1 -2,-2v-8a2,2 0 0 1 2,-2zM8,20h8";   // tv
            // The device already in use is matched by name; clicking it does nothing.
            bool on = cast?.Name == r.Name;
            castBody.Children.Add(Choice(icon, r.Name, on ? "Verbonden" : model, async () =>
            {
                // The picker index is off by one against subList because entry 0 is none, e.g.
                // index 2 sends subList[1].
                if (!on) await StartCast(r, pick.SelectedIndex > 0 ? subList[pick.SelectedIndex - 1] : null);
            }));
        }
        // The subtitle picker is only added when there is something to choose.
        if (subList.Count > 0)
        {
            TextBlock sn = T(15, true); sn.Text = "Ondertitel"; sn.Margin = new(0, 16, 0, 0);
            castBody.Children.Add(sn);
            castBody.Children.Add(pick);
        }
    }

    /// <summary>Een rij in het casten-paneel: icoon, naam en de stand.</summary>
    private Button Choice(string icon, string name, string note, Func<Task> go)
    {
        // On click the panel closes and the player window is activated before the action is
        // awaited.
        Button b = new() { Style = (Style)FindResource("Rail"), FontSize = 15, Margin = new(0, 2, 0, 2), Padding = new(12, 10, 12, 10) };
        StackPanel sp = new() { Orientation = Orientation.Horizontal };
        sp.Children.Add(Icons.Icon(icon, 24));
        StackPanel lab = new() { Margin = new(16, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        lab.Children.Add(new TextBlock { Text = name });
        lab.Children.Add(new TextBlock
        {
            Text = note, FontSize = 12, FontWeight = FontWeights.Normal, Opacity = 0.7,
            Visibility = note == "" ? Visibility.Collapsed : Visibility.Visible
        });
        sp.Children.Add(lab);
        b.Content = sp;
        b.Click += async (_, _) =>
        {
            castPanel.Visibility = Visibility.Collapsed;
            Activate();
            await go();
        };
        return b;
    }

    /// <summary>Afspelen op een apparaat, vanaf de huidige positie.</summary>
    private async Task StartCast(Sharpcaster.Models.ChromecastReceiver r, (string Lang, string Url)? sub)
    {
        // Start point: the device's position when switching devices, mpv's position once playing,
        // otherwise the item's resume point.
        double pos = cast != null ? cast.Position
            : started && mpv != null ? mpv.GetNum("time-pos") : item.StartMs / 1000.0;
        // The local position is saved before mpv or the old cast is stopped.
        SavePosition();
        // Passing false keeps the old cast from reloading the item locally.
        if (cast != null) await StopCast(false);
        mpv?.Command("stop");
        // For live items, a missing converter file gets a message that it will be fetched first.
        Show(Cast.IsLive(item) && !File.Exists(Update.FfmpegFile)
            ? "Eenmalig de omzetter ophalen (ongeveer 40 MB)…"
            : "Verbinden met " + r.Name + "…");
        Cast? c = null;
        try
        {
            c = await Cast.Open(r);
            await c.Play(item, sub?.Url, pos);
            // cast is only set after Play succeeds, so a failure leaves local playback in charge.
            cast = c;
            castLang = sub?.Lang;
            started = true;
            castBtn.SetResourceReference(ForegroundProperty, "Live");
            Show("Speelt op " + r.Name);
        }
        catch (Exception e)
        {
            // On failure the opened connection is disposed and the item reloads locally at the
            // same position, e.g. 312.4 s becomes StartMs 312400.
            c?.Dispose();
            MessageBox.Show(this, "Casten lukt niet: " + e.Message, "ALLETIA");
            // Terug op deze pc, op precies het punt waar het was.
            Load(item with { StartMs = (long)(pos * 1000) });
        }
    }

    /// <summary>Een nieuw item naar het apparaat, met dezelfde ondertiteltaal als
    /// voorheen.</summary>
    private async Task Recast(PlayItem it)
    {
        // Without a match, FirstOrDefault returns a default tuple whose Url is null, so the item
        // plays without subtitles; lookup errors are ignored the same way.
        string sub = null;
        if (castLang != null && Subs != null && !Cast.IsLive(it))
        {
            try
            {
                var subs = await Subs(it);
                sub = subs.FirstOrDefault(s => s.Lang == castLang).Url;
            }
            catch { }
        }
        try
        {
            // Called from Load only while cast is set; it plays from the item's resume point.
            await cast!.Play(it, sub, it.StartMs / 1000.0);
            started = true;
            Show("Speelt op " + cast.Name);
        }
        catch (Exception e) { Show("Casten lukt niet: " + e.Message); }
    }

    /// <summary>
    /// Parameterless form for the "this pc" row, which resumes locally after stopping.
    /// </summary>
    private Task StopCast() => StopCast(true);

    /// <summary>
    /// SavePosition runs while cast is still set so it stores the device position; cast is cleared
    /// before awaiting Stop so Tick and the handlers switch back to mpv at once.
    /// </summary>
    private async Task StopCast(bool resume)
    {
        Cast? c = cast;
        if (c == null) return;
        SavePosition();
        // Positie vóór het stoppen bewaren; daarna geldt de status niet meer.
        double at = c.Position;
        cast = null;
        castBtn.ClearValue(ForegroundProperty);
        await c.Stop();
        // Live items restart at the live point; others resume at the captured position in ms.
        if (resume) Load(Cast.IsLive(item) ? item : item with { StartMs = (long)(at * 1000) });
    }

    /// <summary>
    /// Opening the menu closes the channel list and rebuilds the menu so it shows current values.
    /// </summary>
    private void ToggleMenu()
    {
        chanPanel.Visibility = Visibility.Collapsed;
        menuPanel.Visibility = menuPanel.IsVisible ? Visibility.Collapsed : Visibility.Visible;
        if (menuPanel.IsVisible) { BuildMenu(); overlay.Activate(); }
        Wake();
    }

    /// <summary>Zenderlijst met het huidige programma eronder.</summary>
    private void ToggleChannels()
    {
        // Only available with live channel data; a second call hides the list.
        if (Live == null) return;
        menuPanel.Visibility = Visibility.Collapsed;
        if (chanPanel.IsVisible) { chanPanel.Visibility = Visibility.Collapsed; Activate(); return; }
        chans.Items.Clear();
        Channel cur = Live.Current();
        foreach (Channel ch in Live.List)
        {
            Prog? p = Live.Epg.Now(ch);
            var row = new ListBoxItem
            {
                Tag = ch,
                Content = new StackPanel
                {
                    Children =
                    {
                        new TextBlock
                        {
                            Text = (ch.Num > 0 ? ch.Num.ToString() + "   " : "") + Icons.Label(ch.Name).Label,
                            FontSize = 15, TextTrimming = TextTrimming.CharacterEllipsis
                        },
                        new TextBlock { Text = p == null ? "" : $"{p.Start:HH:mm}  {p.Title}",
                            FontSize = 13, Opacity = 0.7, TextTrimming = TextTrimming.CharacterEllipsis }
                    }
                }
            };
            chans.Items.Add(row);
            // The current channel is preselected so the list opens on it.
            if (ch == cur) chans.SelectedItem = row;
        }
        chanPanel.Visibility = Visibility.Visible;
        overlay.Activate();
        // Eerst de lay-out bijwerken, anders bestaan de rijen nog niet om
        // naartoe te scrollen en de focus op te zetten.
        chans.UpdateLayout();
        // The selected row is scrolled into view and focused so arrow keys start from it.
        if (chans.SelectedItem != null) chans.ScrollIntoView(chans.SelectedItem);
        (chans.ItemContainerGenerator.ContainerFromItem(chans.SelectedItem) as ListBoxItem)?.Focus();
        Wake();
    }

    private void TuneSelected()
    {
        // Tunes only a selected row carrying a Channel tag; Live.Select may return null, and then
        // nothing loads.
        if (Live == null || chans.SelectedItem is not ListBoxItem { Tag: Channel ch }) return;
        chanPanel.Visibility = Visibility.Collapsed;
        Activate();
        if (Live.Select(ch) is { } it) Load(it);
    }

    /// <summary>
    /// Fullscreen is a borderless maximized window; leaving it restores the normal border and
    /// state.
    /// </summary>
    private void ToggleFullscreen()
    {
        fullscreen = !fullscreen;
        WindowStyle = fullscreen ? WindowStyle.None : WindowStyle.SingleBorderWindow;
        WindowState = fullscreen ? WindowState.Maximized : WindowState.Normal;
        Place();
    }

    /// <summary>
    /// Position in ms is read before Close disposes mpv; HandedBack is set first, then the window
    /// closes, and only then is the tv asked to continue.
    /// </summary>
    private async Task HandBack()
    {
        if (mpv == null) return;
        // The position is in milliseconds, from the device while casting. Before playback starts,
        // the stored start is passed on.
        long pos = started ? (long)((cast?.Position ?? mpv.GetNum("time-pos")) * 1000) : item.StartMs;
        HandedBack = true;
        Close();
        if (!await tv.PlayOnTv(item.Type, item.Sid, item.Ep, pos))
            MessageBox.Show("De tv is niet bereikbaar. Staat ALLETIA aan op de tv, op hetzelfde netwerk?",
                "ALLETIA");
    }

    /// <summary>
    /// Zap may return null at the end of the list, and then nothing changes.
    /// </summary>
    private void ZapBy(int dir)
    {
        if (Zap?.Invoke(dir) is { } it) Load(it);
    }

    /// <summary>
    /// Any key counts as activity; combo boxes keep their own keys, and open panels keep their
    /// navigation keys.
    /// </summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        Wake();
        // De combinatievakken verwerken hun eigen toetsen.
        if (e.OriginalSource is ComboBox or ComboBoxItem) return;
        if (chanPanel.IsVisible && e.Key is Key.Return or Key.PageUp or Key.PageDown or Key.Up or Key.Down) return;   // door zenders bladeren
        if (menuPanel.IsVisible && e.Key is Key.Return or Key.Space or Key.Up or Key.Down) return;   // in het menu kiezen
        bool live = item.Live;
        switch (e.Key)
        {
            case Key.Escape:
                if (chanPanel.IsVisible || menuPanel.IsVisible || castPanel.IsVisible)
                { chanPanel.Visibility = menuPanel.Visibility = castPanel.Visibility = Visibility.Collapsed; Activate(); }   // één stap terug
                else if (fullscreen) ToggleFullscreen();
                else Close();
                break;
            case Key.Space: TogglePause(); break;
            case Key.M: mpv?.Command("cycle", "mute"); break;
            case Key.Tab: case Key.Apps: ToggleMenu(); break;
            case Key.Return:
                // Without live data Return is left unhandled.
                if (Live == null) return;
                ToggleChannels(); break;
            case Key.F: case Key.F11: ToggleFullscreen(); break;
            case Key.P: TogglePip(); break;
            // Handled so the key goes no further, with no action.
            case Key.I: break;
            case Key.Left: SeekBy(-10); break;
            case Key.Right: SeekBy(10); break;
            // Up and Down zap channels on live items and change volume by 5 otherwise.
            case Key.Up:
                if (live) ZapBy(-1);
                else mpv?.Command("add", "volume", "5");
                break;
            case Key.Down:
                if (live) ZapBy(1);
                else mpv?.Command("add", "volume", "-5");
                break;
            // On demand, PageUp jumps 60 seconds forward and PageDown 60 back.
            case Key.PageUp:
                if (live) ZapBy(-1);
                else SeekBy(60);
                break;
            case Key.PageDown:
                if (live) ZapBy(1);
                else SeekBy(-60);
                break;
            case Key.Add: case Key.OemPlus: mpv?.Command("add", "volume", "5"); break;
            case Key.Subtract: case Key.OemMinus: mpv?.Command("add", "volume", "-5"); break;
            // Other keys stay unhandled for normal processing.
            default:
                return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Sequential two-int layout matching the Win32 POINT that GetCursorPos fills.
    /// </summary>
    private struct POINT
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// Sequential layout matching the Win32 RECT, in screen pixels from GetWindowRect.
    /// </summary>
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
