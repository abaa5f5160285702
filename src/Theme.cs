/*
 * Builds the palettes for backgrounds, accents and selection colours, and writes the chosen ones
 * into the application's resources as frozen brushes. Each palette puts its own entries first,
 * followed by entries derived from the Material table. Apply looks up each setting by name and
 * falls back to the first entry when no name matches.
 */
using System.Windows;
using System.Windows.Media;

namespace Alletia;

/// <summary>Thema's. De drie eigen standaarden staan vooraan, daarna volgen de Material-kleuren.
/// Achtergronden ontstaan door vaste donkere tinten een klein stukje naar de gekozen kleur te mengen.</summary>
internal static class Theme
{
    /// <summary>
    /// For Rood "F44336" at 0.13, the first red channel becomes 16 + (244-16)*0.13 = 45.64, which
    /// rounds to 46, giving "2E".
    /// </summary>
    static string[] Tinted(string b) => new[]      // per rol een vaste donkere basis, 13-18% naar de kleur gemengd
    {
        Mix("101214", b, 0.13), Mix("20242A", b, 0.18), Mix("181B1F", b, 0.15), Mix("282D33", b, 0.18), Mix("2C3036", b, 0.15)
    };

    /// <summary>
    /// Interpolates each of the three two-digit hex channels on its own, so both inputs must be six
    /// hex digits without '#'.
    /// </summary>
    static string Mix(string a, string b, double t) => string.Concat(Enumerable.Range(0, 3).Select(i =>
    {
        int x = Convert.ToInt32(a.Substring(i * 2, 2), 16), y = Convert.ToInt32(b.Substring(i * 2, 2), 16);
        return ((int)Math.Round(x + (y - x) * t)).ToString("X2");
    }));

    static readonly (string, string, string)[] Material =   // kleur, norm-500, 200-achtig
    {
        ("Rood", "F44336", "EF9A9A"), ("Roze", "E91E63", "F48FB1"), ("Paars", "9C27B0", "CE93D8"),
        ("Indigo", "3F51B5", "9FA8DA"), ("Blauw", "2196F3", "90CAF9"), ("Cyaan", "00BCD4", "80DEEA"),
        ("Teal", "009688", "80CBC4"), ("Groen", "4CAF50", "A5D6A7"), ("Lime", "CDDC39", "E6EE9C"),
        ("Geel", "FFEB3B", "FFF59D"), ("Amber", "FFC107", "FFE082"), ("Oranje", "FF9800", "FFCC80"),
        ("Bruin", "795548", "BCAAA4"), ("Grijs", "9E9E9E", "EEEEEE"), ("Blauw grijs", "607D8B", "B0BEC5"),
    };

    /// <summary>
    /// Each Cols array holds five shades in the same order as the resource keys in Apply.
    /// </summary>
    public static readonly (string Name, string[] Cols)[] Backgrounds = new[]
    {
        ("ALLETIA grafiet", new[] { "121417", "23272C", "1B1E22", "2A2F35", "2E3238" })
    }.Concat(Material.Select(m => (m.Item1, Tinted(m.Item2))))
     .Concat(new[] { ("Donker grijs", Tinted("424242")), ("Zwart", new[] { "000000", "181818", "0E0E0E", "222222", "262626" }) }).ToArray();

    public static readonly (string Name, string Hex)[] Accents = new[] { ("ALLETIA live-rood", "FF5A47") }.Concat(Material.Select(m => (m.Item1, m.Item2))).ToArray();
    public static readonly (string Name, string Hex)[] Selections = new[] { ("ALLETIA krijt", "ECEAE4"), ("Wit", "FFFFFF") }.Concat(Material.Select(m => (m.Item1, m.Item3))).ToArray();

    static SolidColorBrush B(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#" + hex));
        brush.Freeze();
        return brush;
    }

    public static void Apply(Store s)
    {
        var r = Application.Current.Resources;
        // With no match, FirstOrDefault returns a default tuple whose Cols is null, so ?? falls
        // back to the first entry.
        var bg = Backgrounds.FirstOrDefault(x => x.Name == s.Background).Cols ?? Backgrounds[0].Cols;
        string[] keys = { "Grafiet", "Leisteen", "Cell", "CellNow", "Line" };
        for (int i = 0; i < keys.Length; i++) r[keys[i]] = B(bg[i]);
        r["Live"] = B(Accents.FirstOrDefault(x => x.Name == s.Accent).Hex ?? Accents[0].Hex);
        r["Select"] = B(Selections.FirstOrDefault(x => x.Name == s.Selection).Hex ?? Selections[0].Hex);
    }
}
