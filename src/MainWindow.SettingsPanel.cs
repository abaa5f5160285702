/*
 * Builds the whole settings page by clearing the shared panel and appending controls, section by
 * section, into that one stack. Local helpers make buttons, checkboxes, colour swatch rows and
 * combo boxes whose handlers write one field of store and save it at once. Colour choices, folder
 * choices and unpairing re-apply what changed and then call ShowSettings with a section name to
 * rebuild the page with fresh values. Other controls check for and install updates, send feedback,
 * refresh the guide and lists, and resend the playlist to the tv.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Alletia;

sealed partial class MainWindow : Window
{
    void ShowSettingsPanel(string open = "Algemeen")
    {
        // Clearing first makes every call a full rebuild, so repeated calls never stack duplicate
        // sections.
        panel.Children.Clear();
        // The local helpers below capture p, so they add to the same panel as the direct calls.
        var p = panel;

        // Builds a left-aligned button that runs the given action on each click; primary swaps in
        // the "Primary" style from resources.
        Button Btn(string text, Action a, bool primary = false)
        {
            var button = new Button
            {
                Content = text,
                Margin = new Thickness(0, 14, 10, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            };
            if (primary) button.Style = (Style)FindResource("Primary");
            button.Click += (_, _) => a();
            return button;
        }

        // Builds a wrapping checkbox; its initial state is set before the handler is attached, so
        // only user clicks write to the store.
        CheckBox Check(string text, bool on, Action<bool> set)
        {
            var box = new CheckBox
            {
                IsChecked = on,
                Margin = new Thickness(0, 16, 0, 0),
                Content = new TextBlock { Text = text, FontSize = 16, Foreground = Brush("Krijt"), TextWrapping = TextWrapping.Wrap, MaxWidth = 640 },
            };
            // IsChecked is a nullable bool, so comparing with true maps both null and false to
            // false before set runs; the store is saved after every click.
            box.Click += (_, _) => { set(box.IsChecked == true); store.Save(); };
            return box;
        }

        // Draws one round swatch button per (name, hex) pair, with the current choice ringed. The
        // store keeps the chosen name, not the hex value.
        void ShadePicker(string label, (string, string)[] items, string current, Action<string> set)
        {
            // An empty stored value means the default, shown as the first item; for backgrounds
            // that is "Zwart".
            if (current == "") current = items[0].Item1;
            p.Children.Add(Label(label));
            var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0), MaxWidth = 640, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            foreach (var (name, hex) in items)
            {
                var swatch = new Border
                {
                    Width = 28,
                    Height = 28,
                    CornerRadius = new CornerRadius(14),
                    BorderThickness = new Thickness(1),
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#" + hex)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)),
                };
                // The outer ring has its border thickness on every swatch but a brush only on the
                // selected one, so all swatches keep the same 38-pixel size.
                var ring = new Border
                {
                    Width = 38,
                    Height = 38,
                    CornerRadius = new CornerRadius(19),
                    BorderThickness = new Thickness(2.5),
                    Child = swatch,
                    Background = Brushes.Transparent,
                };
                // A resource reference rather than a fixed brush keeps the ring following "Krijt"
                // when the theme changes.
                if (name == current) ring.SetResourceReference(Border.BorderBrushProperty, "Krijt");
                var pick = new Button
                {
                    Style = (Style)FindResource("Plain"),
                    Content = ring,
                    ToolTip = name,
                    Margin = new Thickness(0, 0, 6, 6),
                    Cursor = Cursors.Hand,
                };
                // The swatch shows only colour, so the name is given to screen readers here and as
                // the tooltip.
                AutomationProperties.SetName(pick, name);
                // Saving and applying the theme before the rebuild makes the new page show the new
                // colours and the ring on the new choice.
                pick.Click += (_, _) =>
                {
                    set(name);
                    store.Save();
                    Theme.Apply(store);
                    ShowSettings("Uiterlijk");
                };
                row.Children.Add(pick);
            }
            p.Children.Add(row);
            // The caption under the row repeats the current name, which is the first item's name
            // when the stored value was empty.
            p.Children.Add(Text(current, 13, "Steen", 2, double.PositiveInfinity));
        }

        // Adds a label and a combo box of fixed strings; set receives the chosen string, not its
        // index.
        ComboBox Choice(string label, string[] names, string current, Action<string> set)
        {
            p.Children.Add(Label(label));
            var combo = new ComboBox { Width = 260, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
            foreach (var name in names) combo.Items.Add(name);
            // A current value that is not in the list shows the first entry instead, e.g. a stored
            // 3 for the minute lists shows "0".
            combo.SelectedItem = names.Contains(current) ? current : names[0];
            // The handler is attached after the initial selection, so building the page never
            // writes or saves; only a user change does.
            combo.SelectionChanged += (_, _) => { set((string)combo.SelectedItem); store.Save(); };
            p.Children.Add(combo);
            return combo;
        }

        Header("Algemeen");
        panel.Children.Add(Check("ALLETIA bij de start van de tv openen", store.LastOnStart, v => store.LastOnStart = v));
        panel.Children.Add(Check("Venster bij sluiten naar het systeemvak brengen", store.CloseToTray, v => store.CloseToTray = v));
        panel.Children.Add(Check("Zoeklijstje gaat voor op favorieten", store.SearchFavFirst, v => store.SearchFavFirst = v));
        var langs = new TextBox { Text = store.Langs, Width = 280, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        var saveLangs = new Button { Content = "Opslaan", Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        // Languages are saved only when the button is pressed, trimmed of outer spaces; typing
        // alone changes nothing.
        saveLangs.Click += (_, _) => { store.Langs = langs.Text.Trim(); store.Save(); };
        panel.Children.Add(Label("Voorkeurstalen"));
        panel.Children.Add(langs);
        panel.Children.Add(Text("Korte codes, gescheiden met komma's: nl, en, de, fr …", 12));
        panel.Children.Add(saveLangs);
        var state = new TextBlock
        {
            FontSize = 15,
            Foreground = Brush("Mist"),
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 640,
            Margin = new Thickness(0, 14, 0, 0),
        };
        // Shows a busy text, waits for the update check, then reports by reading the update field
        // afterwards.
        async void checkUpdate()
        {
            state.Text = "Controleren…";
            await OfferUpdate();
            // A non-null update is read with the "version" key for the message.
            state.Text = update == null ? "Je hebt de nieuwste versie." : $"Versie {update["version"]} staat klaar: kies Bijwerken in het menu.";
        }
        panel.Children.Add(Btn("Controleren op updates", checkUpdate));
        panel.Children.Add(state);
        // The install button exists only if an update was already known when the page was built; a
        // check from the button above points to the menu instead.
        if (update != null)
        {
            var how = new TextBlock { FontSize = 14, Foreground = Brush("Mist"), TextWrapping = TextWrapping.Wrap, MaxWidth = 640, Margin = new Thickness(0, 8, 0, 0) };
            async void install()
            {
                how.Text = "Installatiepakket downloaden…";
                try
                {
                    // Quit runs only after the installer call returns normally; any exception
                    // keeps the app open and shows its message under the button.
                    await Update.InstallMsi();
                    Quit();
                }
                catch (Exception e)
                {
                    how.Text = "Dat lukte niet: " + e.Message;
                }
            }
            panel.Children.Add(Btn("Nu bijwerken", install, primary: true));
            panel.Children.Add(how);
        }

        panel.Children.Add(Label("Feedback"));
        // Pairs of code and visible label; labels go into the combo in this order, so combo index
        // i matches kinds[i].
        var kinds = new[] { ("bug", "Fout melden"), ("idea", "Idee"), ("other", "Iets anders") };
        var kind = new ComboBox { Width = 260, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
        foreach (var (_, name) in kinds) kind.Items.Add(name);
        kind.SelectedIndex = 0;
        var msg = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 110, Width = 480, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 8, 0, 0) };
        var contact = new TextBox { Width = 280, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
        var said = new TextBlock { FontSize = 14, Foreground = Brush("Mist"), TextWrapping = TextWrapping.Wrap, MaxWidth = 640, Margin = new Thickness(0, 8, 0, 0) };
        var send = new Button
        {
            Content = "Versturen",
            Margin = new Thickness(0, 14, 10, 0),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Style = (Style)FindResource("Primary"),
        };
        // All feedback controls are handed over together so the sender can read the inputs and
        // report in said.
        send.Click += (_, _) => SendFeedback(kinds, kind, msg, contact, said, send);
        panel.Children.Add(kind);
        panel.Children.Add(msg);
        panel.Children.Add(Label("Contact (niet verplicht)"));
        panel.Children.Add(contact);
        panel.Children.Add(send);
        panel.Children.Add(said);

        Header("Uiterlijk");
        // Pairs of visible name and six-digit hex colour; ShadePicker prefixes "#" before
        // converting.
        var backgrounds = new[] { ("Zwart", "0b0c0c"), ("Zwartgroen", "14373a"), ("Bronsbruin", "2f312a"),
            ("Donkerbruin", "30342f"), ("Grafietgrijs", "3a3c40"), ("Donkergrijs", "41464d") };
        // Both the window colour and the text colour pickers use this same list.
        var accents = new[] { ("Staalblauw", "7e89b8"), ("Koningsblauw", "3f6ad8"),
            ("Azuurblauw", "65b0f0"), ("Geel", "ffd400"), ("Zonnebloem", "c2ae49"),
            ("Chroomgroen", "88b14f"), ("Smaragd", "2fc0a1"), ("Turquoise", "19c9cb"),
            ("Kanariegeel", "f6e05e"), ("Donkergroen", "356537"), ("Oudgroen", "5f7a4f"),
            ("Spijkerbroek", "5b7ab9"), ("Jeansblauw", "3d6cd0"), ("Oudmarine", "4f6f83"),
            ("Tropenblauw", "1d6feb"), ("Chartreusegroen", "bff43a"), ("Militairgroen", "555935"),
            ("Hemelsblauw", "5fb3ea"), ("Oudrood", "d36363"), ("Signaalrood", "e63b3b"),
            ("Signaaloranje", "ec671b"), ("IJsblauw", "9fd5e8"), ("IJsgrijs", "a9b0b5"),
            ("Hemelblauw", "7fc4dd"), ("Babyblauw", "a8d6e8"), ("Babyroze", "f0b3bb"),
            ("Fuchsiaroze", "e1479b"), ("Ivoor", "f7f1e1"), ("Oud ivoor", "e8e0c8"),
            ("Bruidswit", "f7f1e1"), ("Beige", "d7cbb4"), ("Donkerbeige", "b4a58c"),
            ("Signaalwit", "f6f6f6"), ("Oudzilver", "b8b9b4"), ("Olijfgroen", "5a5b2d"),
            ("Hofgroen", "2e4d33"), ("Vredegrijs", "7a808a"), ("Okergeel", "d7a226"),
            ("Veilingsoranje", "d87a1e"), ("Parelwit", "f0ece5"), ("Leigrijs", "8b9190"),
            ("Crèmewit", "f3eddd"), ("Donkergrijs", "41464d"), ("Karminrood", "b3262f"),
            ("Achaat grijs", "686f72"), ("Gentiaanblauw", "3454c3"), ("Agaatgrijs", "9aa0a2"),
            ("Aluminium grijs", "9bA0a5"), ("Grijs beige", "9b9388"), ("Verkeersgeel", "ebb808"),
            ("Signaalgrijs", "a5a9a8"), ("Perzikrood", "ee6f61"), ("Oudcitroengeel", "c3a043"),
            ("Donkeroranje", "b8701c"), ("Betonkleurig", "887f72"), ("Levergrijs", "6d6a62"),
            ("Grafietgrijs", "3a3c40"), ("Platanegrijs", "6a727b"), ("Robijnrood", "9f244a"),
            ("Granietgrijs", "5b5d62"), ("Zwavelgeel", "c09f18"), ("Citroengeel", "cf9014"),
            ("Karmijnrood", "ad3343"), ("Olijfbruin", "754f3a"), ("Chocoladebruin", "4b321f"),
            ("Kleigrijs", "787f72"), ("Grijsgroen", "5a4b3e"), ("Kastanjebruin", "47372f"),
            ("Robijnrood", "ab2c31"), ("Anjerrood", "954033"), ("Donkerrood", "4c1f0f"),
            ("Robijnrood", "a92d43"), ("Violet", "7150a8"), ("Blauwviolet", "4951a0"),
            ("Telegrijs", "a2aaaa"), ("Telegrijs", "8f9699"), ("Telegrijs", "757d80"),
            ("Zeegrijs", "a5abac"), ("Donkerbruin", "30342f"), ("Mosgroen", "54823f"),
            ("Varengroen", "175846"), ("Groenbeige", "384930"), ("Bronsbruin", "2f312a"),
            ("Zwartgroen", "14373a"), ("Zwart", "0b0c0c")};
        ShadePicker("Achtergrond", backgrounds, store.Background, v => store.Background = v);
        ShadePicker("Vensterkleur", accents, store.Accent, v => store.Accent = v);
        ShadePicker("Tekstkleur", accents, store.Selection, v => store.Selection = v);
        panel.Children.Add(Btn("Standaardkleuren", () =>
        {
            // Empty strings send all three pickers back to their first item and let the theme fall
            // back to its defaults.
            store.Background = store.Accent = store.Selection = "";
            store.Save();
            Theme.Apply(store);
            ShowSettings("Uiterlijk");
        }));

        Header("Afspelen");
        // Buffer is stored as an index: 1 shows "Gemiddeld", and picking "Groot" stores 2. An
        // index outside 0–2 gives null, then "", which the combo shows as "Klein".
        Choice("Pre-buffer", ["Klein", "Gemiddeld", "Groot"], new[] { "Klein", "Gemiddeld", "Groot" }.ElementAtOrDefault(store.Buffer) ?? "", v => store.Buffer = Array.IndexOf(new[] { "Klein", "Gemiddeld", "Groot" }, v));
        panel.Children.Add(Check("Hardware-afspelen", store.HwDec, v => store.HwDec = v));
        panel.Children.Add(Check("Tijdelijk doorlaten", store.Passthrough, v => store.Passthrough = v));
        panel.Children.Add(Check("Ondertiteling tonen", store.SubsOn, v => store.SubsOn = v));

        Header("VOD");
        // The button text shows the folder at build time; after a choice the VOD section is
        // rebuilt so the label shows the new path.
        var filmDir = Btn("Map voor films: " + DownloadDir, () =>
        {
            var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Map voor downloads en opnames", InitialDirectory = DownloadDir };
            // The store changes only when the dialog returns true; cancelling leaves it as it was.
            if (dlg.ShowDialog(this) == true) { store.DownloadDir = dlg.FolderName; store.Save(); ShowSettings("VOD"); }
        });
        panel.Children.Add(filmDir);
        panel.Children.Add(Check("Ondertitels bij videodownloads uitpakken", store.DlSubs, v => store.DlSubs = v));
        var recDir = Btn("Map voor opnames: " + RecordDir, () =>
        {
            var dlg = new Microsoft.Win32.OpenFolderDialog { Title = "Map voor opnames", InitialDirectory = RecordDir };
            if (dlg.ShowDialog(this) == true) { store.RecordDir = dlg.FolderName; store.Save(); ShowSettings("VOD"); }
        });
        panel.Children.Add(recDir);
        panel.Children.Add(Check("Series automatisch door de wachtrij laten gaan", store.AutoNext, v => store.AutoNext = v));

        Header("Opnames");
        Sub("De opname begint een paar minuten voor de afspraak, om het begin niet te missen.");
        // Stored codes map to labels and back by prefix: "ts" shows "TS (als MKV niet kan)",
        // picking it stores "ts", and any other stored value shows and stores "mkv".
        Choice("Formaat", ["MKV", "TS (als MKV niet kan)", "MP4"],
            store.RecFormat == "mp4" ? "MP4" : store.RecFormat == "ts" ? "TS (als MKV niet kan)" : "MKV",
            v => store.RecFormat = v.StartsWith("MP4") ? "mp4" : v.StartsWith("TS") ? "ts" : "mkv");
        panel.Children.Add(Check("Ook mobiel formaat opnemen", store.RecSmall, v => store.RecSmall = v));
        // The minute lists hold only digit strings, so int.Parse always gets a number from these
        // combos.
        Choice("Extra vóór het begin (minuten)", ["0", "2", "5", "10"], store.RecPre.ToString(), v => store.RecPre = int.Parse(v));
        Choice("Extra na het einde (minuten)", ["0", "2", "5", "10"], store.RecPost.ToString(), v => store.RecPost = int.Parse(v));
        Choice("Herinnering vóór start (minuten)", ["0", "1", "2", "5", "10", "15"], store.RemBefore.ToString(), v => store.RemBefore = int.Parse(v));
        panel.Children.Add(Text("Toont een melding, ook midden in een film, zodat je op tijd kunt wisselen. Werkt alleen als het venster open staat.", 13));

        Header("Gidslijst");
        panel.Children.Add(Check("Zendernummers tonen", store.GuideNumbers, v => store.GuideNumbers = v));
        panel.Children.Add(Check("Zenderlogo's tonen", store.GuideLogos, v => store.GuideLogos = v));
        var schedule = Btn("Gidslijst nu bijwerken", () =>
        {
            // The stored guide is dropped before LoadGuide so the reload does not reuse it.
            Epg.Forget();
            LoadGuide();
            Status("EPG bijwerken…");
        });
        panel.Children.Add(schedule);

        Header("Koppeling met tv");
        // The store is saved and the page marked ready only if fetching succeeds; any exception
        // gives the same unreachable-tv message.
        var sending = Btn("Afspeellijst opnieuw versturen", async () =>
        {
            try
            {
                await FetchWithPin();
                store.Save();
                Status("Afspeellijst vernieuwd");
                Ready();
            }
            catch (Exception)
            {
                Status("De tv is niet bereikbaar. Staat ALLETIA in beeld op de tv?");
            }
        });
        panel.Children.Add(sending);
        panel.Children.Add(Btn("Lijsten opnieuw ophalen", () =>
        {
            // Clearing the cache makes the next load fetch the lists again.
            Xtream.ForgetCache();
            Status("Lijsten worden opnieuw opgehaald");
            Ready();
        }));
        var unpair = Btn("Ontkoppelen", async () =>
        {
            // Anything but Yes returns before unpairing, so nothing is changed or saved.
            if (MessageBox.Show("Deze pc ontkoppelen van de tv? Je afspeellijst blijft bewaard.", "ALLETIA", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            await tv.Unpair();
            store.Save();
            Status("Ontkoppeld");
            // Rebuilding the page refreshes the settings shown after unpairing.
            ShowSettings("Koppeling met tv");
        });
        panel.Children.Add(unpair);
    }

    /// <summary>A heading in the settings panel.</summary>
    void Header(string s) => panel.Children.Add(Text(s, 22, null, 30));

    /// <summary>A small explanation in the settings panel.</summary>
    void Sub(string s) => panel.Children.Add(Text(s, 13, "Steen", 4, 640));
}
