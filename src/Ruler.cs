using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Alletia;

/// <summary>
/// Timeline strip above the channels: day and half-hour markers so people can see where they are, plus
/// the handle that widens the channel column at the edge where that column ends.
/// </summary>
sealed class Ruler : FrameworkElement
{
    /// <summary>Fired once when the drag ends, so the width is remembered without writing it out
    /// on every pixel of the drag.</summary>
    public static Action? Dragged;
    /// <summary>
    /// Set only by a press that lands near the column edge, and cleared on release. Mouse capture
    /// keeps the drag going outside the strip.
    /// </summary>
    bool dragging;

    public Ruler()
    {
        // Repaints together with the guide rows.
        Action redraw = InvalidateVisual;
        Loaded += (_, _) => GuideRow.Changed += redraw;
        Unloaded += (_, _) => GuideRow.Changed -= redraw;
        ToolTip = "Sleep de lijn bij de zendernamen om die kolom breder of smaller te maken";
    }

    /// <summary>
    /// The grab zone extends 8 pixels on either side of the column edge.
    /// </summary>
    bool OnEdge(System.Windows.Input.MouseEventArgs e) => Math.Abs(e.GetPosition(this).X - GuideRow.Head) < 8;

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        Cursor = dragging || OnEdge(e) ? System.Windows.Input.Cursors.SizeWE : null;
        if (!dragging) return;
        // The column width is limited to 150–520 pixels. All rows and the ruler repaint live as it
        // changes.
        GuideRow.Head = Math.Clamp(e.GetPosition(this).X, 150, 520);
        GuideRow.Changed?.Invoke();
    }

    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        if (!OnEdge(e)) return;
        dragging = true;
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        // A release without a prior edge press is ignored, so Dragged fires once per drag.
        if (!dragging) return;
        dragging = false;
        ReleaseMouseCapture();
        Dragged?.Invoke();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var res = Application.Current.Resources;
        var w = ActualWidth;
        double head = GuideRow.Head;
        const double px = GuideRow.Px;

        // A transparent fill so the whole strip receives mouse input.
        dc.DrawRectangle(Brushes.Transparent, null, new Rect(RenderSize));
        dc.DrawRectangle((Brush)res["Line"], null, new Rect(head - 2, 4, 2, ActualHeight - 8));

        dc.DrawText(new FormattedText(DateTime.Now.ToString("ddd d MMM"),
            System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), 13, (Brush)res["Steen"], VisualTreeHelper.GetDpi(this).PixelsPerDip),
            new Point(10, 6));

        dc.PushClip(new RectangleGeometry(new Rect(head, 0, Math.Max(0, w - head), ActualHeight)));

        var left = GuideRow.From.AddMinutes(GuideRow.Offset / px);
        // Rounds the left edge down to the half hour. For example, 14:47 becomes 14:30, so markers
        // fall on :00 and :30 even mid-scroll.
        var t = new DateTime(left.Year, left.Month, left.Day, left.Hour, left.Minute < 30 ? 0 : 30, 0);
        // The loop stops once a marker would lie past the right edge. The first marker may sit
        // left of the column, where the clip hides it.
        for (; head + (t - GuideRow.From).TotalMinutes * px - GuideRow.Offset < w; t = t.AddMinutes(30))
        {
            double x = head + (t - GuideRow.From).TotalMinutes * px - GuideRow.Offset;
            // Midnight markers show the date instead of 00:00, so day boundaries are visible.
            var label = t.TimeOfDay == TimeSpan.Zero ? t.ToString("ddd d MMM") : t.ToString("HH:mm");
            dc.DrawText(new FormattedText(label, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 13, (Brush)res["Krijt"], VisualTreeHelper.GetDpi(this).PixelsPerDip),
                new Point(x + 4, 6));
            dc.DrawRectangle((Brush)res["Line"], null, new Rect(x, 22, 1, 8));
        }

        // The playhead, so people who skip around in time can see where "now" is.
        double nowX = head + (DateTime.Now - GuideRow.From).TotalMinutes * px - GuideRow.Offset;
        if (nowX > head)
            dc.DrawRectangle((Brush)res["Live"], null, new Rect(nowX - 1, 18, 2, 12));

        dc.Pop();
    }
}
