/*
 * Builds WPF visuals from SVG-style path strings and channel names. Icon parses path data into a
 * Path laid out in a 24-unit box, either stroked or filled, and Tint colours it. Label splits a
 * leading tag off a channel name with LabelRx. Badge and Tagged draw that tag as a small box
 * placed before the rest of the name, and With places an 18-unit icon before a line of text.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace Alletia;

/// <summary>
/// Vector icon path data, plus helpers for icons with text and for channel tags.
/// </summary>
static class Icons
{
    public const string Play = "M8,5v14l11,-7z";
    public const string Hervat = "M4,5h3v14h-3zM10,5v14l11,-7z";
    public const string Download = "M12,4v11M7,10l5,5l5,-5M5,20h14";
    public const string Record = "M12,6.5a5.5,5.5 0 1,1 0,11a5.5,5.5 0 1,1 0,-11z";
    public const string Star = "M12,3l2.8,5.7l6.2,0.9l-4.5,4.4l1.1,6.2l-5.6,-2.9l-5.6,2.9l1.1,-6.2l-4.5,-4.4l6.2,-0.9z";
    public const string Back = "M15,6l-6,6l6,6";
    public const string Next = "M9,6l6,6l-6,6";
    public const string Now = "M20,12a8,8 0 1,1 -16,0a8,8 0 1,1 16,0M12,7v5l3,2";
    public const string Tv = "M5,5h14a2,2 0 0 1 2,2v8a2,2 0 0 1 -2,2h-14a2,2 0 0 1 -2,-2v-8a2,2 0 0 1 2,-2zM8,20h8";
    public const string Speaker = "M7,3h10a2,2 0 0 1 2,2v14a2,2 0 0 1 -2,2h-10a2,2 0 0 1 -2,-2v-14a2,2 0 0 1 2,-2zM15,14a3,3 0 1,1 -6,0a3,3 0 1,1 6,0M12,7h0.01";
    public const string Display = "M4,4h16a1,1 0 0 1 1,1v11a1,1 0 0 1 -1,1h-16a1,1 0 0 1 -1,-1v-11a1,1 0 0 1 1,-1zM8,21h8M12,17v4";
    public const string Pc = "M4,5h16v11h-16zM2,19h20";
    public const string Pip = "M3,5h18v14h-18zM12,12h6v4h-6z";
    public const string Cast = "M21,3H3C1.9,3 1,3.9 1,5v3h2V5h18v14h-7v2h7c1.1,0 2,-0.9 2,-2V5C23,3.9 22.1,3 21,3zM1,18v3h3C4,19.34 2.66,18 1,18zM1,14v2c2.76,0 5,2.24 5,5h2C8,17.13 4.87,14 1,14zM1,10v2c4.97,0 9,4.03 9,9h2C12,14.92 7.07,10 1,10z";

    /// <summary>
    /// Path coordinates stay in a 24x24 box because Stretch is None, and size only sets
    /// LayoutTransform, so layout space shrinks too. For example, size 18 gives a 0.75 scale and an
    /// 18x18 slot. Filled icons get no stroke.
    /// </summary>
    public static Path Icon(string data, double size = 24, bool fill = false, string? brush = null) =>
        new Path
        {
            Data = Geometry.Parse(data),
            Width = 24,
            Height = 24,
            Stretch = Stretch.None,
            StrokeThickness = fill ? 0 : 2,
            VerticalAlignment = VerticalAlignment.Center,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            SnapsToDevicePixels = true,
            LayoutTransform = size == 24 ? null : new ScaleTransform(size / 24, size / 24),
        }.Tint(fill, brush);

    /// <summary>
    /// A filled icon is coloured through Fill and a stroked one through Stroke, leaving the other
    /// property unset.
    /// </summary>
    static Path Tint(this Path p, bool fill, string? brush)
    {
        var prop = fill ? Shape.FillProperty : Shape.StrokeProperty;
        // A named brush is a resource reference, so theme changes recolour the icon. Without one,
        // it follows the Foreground of the nearest ancestor Control, such as the button it sits
        // in.
        if (brush != null)
            p.SetResourceReference(prop, brush);
        else
            p.SetBinding(prop, new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Control), 1) });
        return p;
    }

    /// <summary>A leading channel tag: an upper-case code closed by a bracket or bar, or a two-letter code
    /// followed by a colon or dash.</summary>
    static readonly Regex LabelRx = new(@"^[^\p{L}\p{N}]*(?:(\p{Lu}{2,6})\s*[\]┃|]+|(\p{Lu}{2})\s*[:-]+\s)[\s┃|:\]-]*");

    /// <summary>
    /// The tag is returned only when text remains after the match, so the label is never empty. For
    /// example, "NL: NPO 1" takes the two-letter branch, matching "NL: " (length 4 of 9) and giving
    /// ("NL", "NPO 1"). "|UK| BBC One" drops the leading bar, matches "UK|" and the space, and
    /// gives ("UK", "BBC One"). A name that is all tag, or one with no match, returns ("", name);
    /// callers test for "" to skip the badge.
    /// </summary>
    public static (string Tag, string Label) Label(string name)
    {
        var m = LabelRx.Match(name);
        return m.Success && m.Length < name.Length
            ? (m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value, name[m.Length..])
            : ("", name);
    }

    /// <summary>One shared look for channel tags, wherever a name is drawn.</summary>
    public static Border Badge(string tag, bool solid = false)
    {
        var b = new Border { CornerRadius = new CornerRadius(4), Padding = new Thickness(5, 0, 5, 1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = tag, FontSize = 11, FontWeight = FontWeights.Bold } };
        // The solid badge has a fixed dark background at alpha 208 of 255 with white text, so it
        // needs no theme resource. The outlined one takes its border from "Steen" and inherits its
        // text colour.
        if (solid) b.Background = new SolidColorBrush(Color.FromArgb(208, 18, 20, 23));
        else
        {
            b.BorderThickness = new Thickness(1);
            b.SetResourceReference(Border.BorderBrushProperty, "Steen");
        }
        if (solid) ((TextBlock)b.Child).Foreground = Brushes.White;
        return b;
    }

    public static StackPanel Tagged(string name, double size)
    {
        var (tag, rest) = Label(name);
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        if (tag != "")
        {
            var badge = Badge(tag);
            // The right margin keeps 8 units between the badge and the name.
            badge.Margin = new Thickness(0, 0, 8, 0);
            panel.Children.Add(badge);
        }
        panel.Children.Add(new TextBlock { Text = rest, FontSize = size, TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    /// <summary>
    /// The 8-unit left margin on the text separates it from the icon.
    /// </summary>
    public static StackPanel With(string data, string text, bool fill = false, string? brush = null) =>
        new()
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            Children =
            {
                Icon(data, 18, fill, brush),
                new TextBlock { Text = text, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }
            }
        };

    /// <summary>Swaps the record emoji for a plain dot and drops the emoji variation selector, for fonts that lack them.</summary>
    public static string Dot(string s) => s.Replace("⏺", "●").Replace("\uFE0F", "");
}
