using System.Windows;
using System.Windows.Media;

namespace Alletia;

/// <summary>
/// One guide row, drawn in a single pass: the channel column followed by the programme cells.
/// </summary>
sealed class GuideRow : FrameworkElement
{
    /// <summary>
    /// Horizontal scale in pixels per minute of guide time; the ruler uses the same value, so both
    /// stay aligned. At 8, a 30-minute programme is 240 pixels wide.
    /// </summary>
    public const double Px = 8;
    public const double H = 62;

    /// <summary>Width of the channel column. Shared by all rows and dragged from the timeline ruler above it.</summary>
    public static double Head = 250;
    /// <summary>
    /// Guide time that sits at the left edge of the programme area when Offset is zero. Every
    /// cell's x position is measured from it.
    /// </summary>
    public static DateTime From;
    public static DateTime To;
    /// <summary>Pixels already scrolled off the left edge, so cells crossing it still show their text
    /// instead of hiding it under the sticky channel column.</summary>
    public static double Offset;
    /// <summary>Keys of the channels that are marked.</summary>
    public static readonly HashSet<string> Marked = [];
    public static Epg? Epg;
    /// <summary>Whether the channel column shows each channel's number.</summary>
    public static bool Numbers = true;
    /// <summary>Whether the channel column shows station logos.</summary>
    public static bool ShowLogos = true;
    /// <summary>Repaint request shared by all rows, raised for instance when a logo has loaded.</summary>
    public static Action? Changed;

    /// <summary>Selection is one per grid, not per row — otherwise scrolling the selected row off screen
    /// would leave its programme lit once a row is recycled into view again.</summary>
    public static (Channel Ch, Prog Pr) Selected;
    /// <summary>
    /// Called on a left click with the programme under the pointer, which may be null. The flag is
    /// true on a double click.
    /// </summary>
    public static Action<Channel, Prog, bool>? Pick;
    public static Func<Channel, Prog, bool>? HasReminder;
    /// <summary>
    /// Called on a right click with the programme under the pointer (which may be null) and this
    /// row, so a menu can be placed against it.
    /// </summary>
    public static Action<Channel, Prog?, FrameworkElement>? Context;
    public static Action<Channel, FrameworkElement>? Rename;

    /// <summary>Station logos by URL; null for ones that could not be loaded.</summary>
    static readonly Dictionary<string, System.Windows.Media.Imaging.BitmapImage?> Logos = [];

    static readonly Typeface Bold = new(new System.Windows.Media.FontFamily("Segoe UI"),
        FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal);
    static readonly Typeface Normal = new("Segoe UI");

    /// <summary>
    /// Brushes come from the application resources on each use, so swapping a resource changes the
    /// next repaint. A missing key makes the cast fail.
    /// </summary>
    static Brush R(string k) => (Brush)Application.Current.Resources[k];

    public GuideRow()
    {
        Height = H;
        // One delegate instance is kept so that Unloaded removes the same handler that Loaded
        // added. A fresh method-group conversion would not match when removing it.
        Action redraw = InvalidateVisual;
        // Rows only subscribe while they are loaded, so the shared static event does not keep
        // unloaded rows alive or repaint them.
        Loaded += (_, _) => Changed += redraw;
        Unloaded += (_, _) => Changed -= redraw;
        // Recycled rows get a new channel without a layout change, so they must repaint themselves
        // here.
        DataContextChanged += (_, _) => InvalidateVisual();
    }

    /// <summary>
    /// Text is always a single line, trimmed with an ellipsis. The width is clamped to at least 1
    /// because a zero or negative MaxTextWidth would throw when the column is too narrow.
    /// </summary>
    FormattedText T(string s, double size, Brush b, Typeface f, double max) => new(s,
        System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, f, size, b,
        VisualTreeHelper.GetDpi(this).PixelsPerDip) { MaxTextWidth = Math.Max(1, max), MaxLineCount = 1, Trimming = TextTrimming.CharacterEllipsis };

    protected override void OnRender(DrawingContext dc)
    {
        if (DataContext is not Channel ch) return;
        var w = ActualWidth;
        // Leaves a 2-pixel gap below each row.
        const double cell = H - 2;

        var selected = Selected.Ch == ch;
        var marked = Marked.Contains(ch.Key);
        // The column stops 2 pixels before Head, which leaves room for the divider drawn by the
        // ruler.
        dc.DrawRectangle(R(selected || marked ? "CellNow" : "Cell"), null, new Rect(0, 0, Head - 2, cell));
        if (marked)
            dc.DrawRoundedRectangle(null, new Pen(R("Select"), 2), new Rect(1, 1, Head - 4, cell - 2), 4, 4);

        var at = 10.0;
        if (Numbers)
        {
            dc.DrawText(T(ch.Num > 0 ? ch.Num.ToString() : "", 13, R("Steen"), Normal, 40),
                new Point(at, cell / 2 - 9));
            // The name starts after a 40-pixel number slot. With logos on, it moves a further 64
            // pixels even while the logo is still loading, so names stay aligned.
            at = 52;
        }
        if (ShowLogos && Logo(ch.Logo) is { } img)
            dc.DrawImage(img, Fit(img, new Rect(at, 10, 56, cell - 20)));
        if (ShowLogos) at += 64;

        // A leading channel tag keeps its own outline and width, so it never competes with the name
        // that follows it or spills over it.
        var (tag, rest) = Icons.Label(ch.Name);
        if (tag != "")
        {
            var tagText = T(tag, 11, R("Krijt"), Bold, 60);
            dc.DrawRoundedRectangle(null, new Pen(R("Steen"), 1), new Rect(at + 0.5, cell / 2 - 9.5, tagText.Width + 10, 18), 4, 4);
            dc.DrawText(tagText, new Point(at + 5, cell / 2 - 8));
            at += tagText.Width + 18;
        }
        dc.DrawText(T(rest, 14, R("Krijt"), Bold, Head - at - 8), new Point(at, cell / 2 - 10));

        // Everything after this point is clipped to the right of the channel column. Cells that
        // start before the visible area are cut off at the column's edge.
        dc.PushClip(new RectangleGeometry(new Rect(Head, 0, Math.Max(0, w - Head), H)));
        var now = DateTime.Now;
        // Converts the scroll offset into time. For example, an Offset of 480 pixels at 8 pixels
        // per minute moves the left edge to 60 minutes after From.
        var left = From.AddMinutes(Offset / Px);
        var right = left.AddMinutes((w - Head) / Px);
        var progs = Epg?.For(ch) ?? [];

        if (progs.Count == 0)
            Cell(dc, Head, w - Head, "Geen programma-informatie", "", R("Cell"), R("Steen"), false);

        foreach (var p in progs)
        {
            // Programmes entirely outside the visible time span are skipped. A programme that only
            // touches an edge is also skipped, because the comparisons are strict.
            if (p.Stop <= left || p.Start >= right) continue;
            double x = Head + (p.Start - From).TotalMinutes * Px - Offset;
            double x2 = Head + (p.Stop - From).TotalMinutes * Px - Offset;
            var onAir = p.Start <= now && p.Stop > now;
            // Stopped programmes still in the archive get a mark so people see at a glance which ones they can still watch.
            var archived = p.Stop <= now && ch.ArchiveDays > 0 && p.Start >= now.AddDays(-ch.ArchiveDays);
            var sel = selected && Selected.Pr == p;
            var fill = sel ? R("Leisteen") : onAir ? R("CellNow") : R("Cell");
            // Past programmes that cannot be watched any more are greyed. Archived ones keep the
            // normal text colour.
            var text = p.Stop <= now && !archived ? R("Steen") : R("Krijt");
            Cell(dc, x, x2 - x, p.Title,
                $"{p.Start:HH:mm}–{p.Stop:HH:mm}{(archived ? "  ●" : "")}{(HasReminder?.Invoke(ch, p) == true ? "  🔔" : "")}",
                fill, text, sel);
        }

        // Marks the current time.
        double nowX = Head + (now - From).TotalMinutes * Px - Offset;
        // The line is drawn only when now falls to the right of the channel column, so it is
        // hidden while the current time is scrolled off to the left.
        if (nowX > Head)
            dc.DrawRectangle(R("Live"), null, new Rect(nowX - 1, 0, 2, H));

        dc.Pop();
    }

    void Cell(DrawingContext dc, double x, double width, string title, string time, Brush fill, Brush text, bool sel)
    {
        var box = new Rect(x + 1, 0, Math.Max(0, width - 2), H - 2);
        dc.DrawRoundedRectangle(fill, sel ? new Pen(R("Select"), 2) : null, box, 4, 4);
        // Never draw inside the channel column, even when the cell straddles it.
        var tx = Math.Max(x + 10, Head + 10);
        var tw = x + width - tx - 8;
        // Cells with less than 12 pixels for text show only their box.
        if (tw < 12) return;
        dc.DrawText(T(title, 14, text, Bold, tw), new Point(tx, 9));
        dc.DrawText(T(time, 12, R("Steen"), Normal, tw), new Point(tx, 33));
    }

    /// <summary>Scales a station logo uniformly into its box, centred vertically.</summary>
    static Rect Fit(ImageSource i, Rect box)
    {
        // Uses the smaller of the two ratios, so the image keeps its aspect ratio and fits both
        // dimensions. The image is left-aligned.
        double f = Math.Min(box.Width / i.Width, box.Height / i.Height);
        return new Rect(box.X, box.Y + (box.Height - i.Height * f) / 2, i.Width * f, i.Height * f);
    }

    /// <summary>Each logo is loaded once per URL and shared by all rows; it shows once its download is done.</summary>
    System.Windows.Media.Imaging.BitmapImage? Logo(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        if (Logos.TryGetValue(url, out var cached))
            return cached is { IsDownloading: false } ? cached : null;
        try
        {
            cached = new System.Windows.Media.Imaging.BitmapImage();
            cached.BeginInit();
            cached.UriSource = uri;
            cached.DecodePixelHeight = 48;
            cached.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            cached.EndInit();
            // These handlers are attached after EndInit. A download that finishes during EndInit
            // therefore raises no repaint, but the following line still returns the loaded bitmap.
            cached.DownloadCompleted += (_, _) => Changed?.Invoke();
            // A dead logo is remembered so the grid does not re-request it on every repaint.
            cached.DownloadFailed += (_, _) => Logos[url] = null;
        }
        catch
        {
            // URIs that throw on load are cached as null, so they are not tried again.
            cached = null;
        }
        Logos[url] = cached;
        return cached is { IsDownloading: false } ? cached : null;
    }

    Prog? At(Channel c, double x)
    {
        // A click inside the channel column targets whatever is on air at the moment.
        if (x <= Head) return Epg?.Now(c);
        // This is the inverse of the cell layout in OnRender, so a click maps to the same
        // programme that is drawn under it.
        var t = From.AddMinutes((x - Head + Offset) / Px);
        return (Epg?.For(c) ?? []).FirstOrDefault(p => p.Start <= t && p.Stop > t);
    }

    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        if (DataContext is not Channel c) return;
        var x = e.GetPosition(this).X;
        // A double click on the channel column renames the channel instead of picking. If no
        // Rename handler is set, it falls through to Pick.
        if (e.ClickCount == 2 && x <= Head && Rename != null)
        {
            Rename(c, this);
            e.Handled = true;
            return;
        }
        Pick?.Invoke(c, At(c, x), e.ClickCount == 2);
        e.Handled = true;
    }

    protected override void OnMouseRightButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        if (DataContext is not Channel c) return;
        Context?.Invoke(c, At(c, e.GetPosition(this).X), this);
        e.Handled = true;
    }
}
