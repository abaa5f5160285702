using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Forms = System.Windows.Forms;

namespace Alletia;

/// <summary>The main window's settings and feedback pages, and its start, tick and closing handlers.</summary>
internal sealed partial class MainWindow : Window
{
    /// <summary>Instellingen: left list, right panel.</summary>
    private void ShowSettings(string open = "Algemeen")
    {
        // Both are cleared before this page is built, so values left by the previous page are not
        // carried over into this one.
        back = null;
        Redraw = null;
        Active("Instellingen");
        // The lambda closes over open, so replaying this visit rebuilds settings on the section
        // this call was asked for, not the one picked later in the list.
        Visit("settings", () => ShowSettings(open));
        var sections = new ListBox { FontSize = 16 };
        // The eleven names double as section keys: each item's Tag is passed to Section, and open
        // must equal one of them, or First at the end throws InvalidOperationException.
        foreach (var section in new[]
        {
            "Algemeen", "Afspeellijst", "Zenders en mappen", "EPG", "Uiterlijk", "Afspelen", "VOD",
            "Ouderlijk toezicht", "Overige", "Koppeling met tv", "Over",
        })
            sections.Items.Add(new ListBoxItem { Content = section, Tag = section });
        var right = new Border();
        // Each selection builds a new Section panel from scratch, so a panel always reads the
        // current store values. The handler is attached before the initial selection below, so
        // that selection fills the right side too.
        sections.SelectionChanged += (_, _) =>
        {
            if (sections.SelectedItem is ListBoxItem { Tag: string section })
                right.Child = new ScrollViewer { Content = Section(section), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        };
        var header = Text("Instellingen", 30, null, 0);
        header.Margin = new Thickness(0, 0, 0, 18);
        var layout = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        layout.Children.Add(header);
        layout.Children.Add(Columns(sections, right, "settings", 250));
        Page(layout);
        // Setting the selection in code raises SelectionChanged, and that is what fills the right
        // column when the page first shows.
        sections.SelectedItem = sections.Items.Cast<ListBoxItem>().First(i => (string)i.Tag == open);
    }

    /// <summary>Feedback versturen.</summary>
    private void ShowFeedback()
    {
        back = null;
        Redraw = null;
        Active("Feedback");
        Visit("feedback", ShowFeedback);
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The feedback page reuses the settings section builder with a key that is not in the
        // settings list, so this form appears only here.
        scroll.Content = Stack(new UIElement[] { Text("Feedback versturen", 30, null, 0), Gap(18), Section("Feedback versturen") });
        Page(scroll);
    }

    /// <summary>Start with Windows.</summary>
    private static bool AutoStart
    {
        get
        {
            // OpenSubKey returns null when the Run key does not exist, and the null-conditional
            // turns that into false. Only the presence of the value is checked, not which path it
            // holds.
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue("ALLETIA") != null;
        }
        set
        {
            // CreateSubKey opens the key if it exists and creates it otherwise, with write access,
            // so both branches below can change it.
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey)!;
            // The path is quoted so a folder with spaces stays one token when Windows runs the
            // entry. With false, DeleteValue does nothing when the value is already absent instead
            // of throwing.
            if (value) key.SetValue("ALLETIA", $"\"{Environment.ProcessPath}\"");
            else key.DeleteValue("ALLETIA", false);
        }
    }

    private static readonly string[] Sorts = { "Standaard", "Recent toegevoegd", "A tot Z", "Z tot A", "Beoordeling" };

    /// <summary>One instellingen section's panel.</summary>
    private UIElement Section(string s)
    {
        // Every section fills this one panel and returns it. Its width cap is raised to 900 only
        // for the channel-order section.
        var panel = new StackPanel { MaxWidth = 720, HorizontalAlignment = HorizontalAlignment.Left };

        UIElement Button(string text, Action a, bool primary)
        {
            var button = new Button { Content = text, Margin = new Thickness(0, 14, 10, 0), HorizontalAlignment = HorizontalAlignment.Left };
            // Only primary buttons take the Primary style from resources; the others keep the
            // default button style.
            if (primary) button.Style = (Style)FindResource("Primary");
            button.Click += (_, _) => a();
            return button;
        }

        // The set actions save themselves, so the helpers below only show and report the choice.
        CheckBox Check(string text, bool on, Action<bool> set)
        {
            var box = new CheckBox
            {
                IsChecked = on,
                Margin = new Thickness(0, 16, 0, 0),
                Content = new TextBlock { Text = text, FontSize = 16, Foreground = Brush("Krijt"), TextWrapping = TextWrapping.Wrap, MaxWidth = 640 },
            };
            // Click fires only on user interaction, not when IsChecked is set in the initializer,
            // so building the box never calls set. A null, indeterminate state counts as off.
            box.Click += (_, _) => set(box.IsChecked == true);
            return box;
        }

        // A fresh InfoRows is bound to this section's panel and window on every call, so rows land
        // in the panel in call order, between the other children.
        void Row(string label, string value) => new InfoRows { Panel = panel, Main = this }.Add(label, value);

        ComboBox Dropdown(string label, string[] names, string current, Action<string> set)
        {
            // The label and the combo go straight into the panel, so callers need the returned
            // combo only to adjust it, as the format width and the feedback kind below do.
            panel.Children.Add(Label(label));
            var combo = new ComboBox { Width = 260, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 4, 0, 0) };
            foreach (var name in names) combo.Items.Add(name);
            // Selected before the handler is attached, so building the list never saves.
            combo.SelectedItem = names.Contains(current) ? current : names[0];
            // A current value missing from names shows the first name, but nothing is saved until
            // the user picks. The handler gets the shown text, and callers map it back to their
            // stored form.
            combo.SelectionChanged += (_, _) => set((string)combo.SelectedItem);
            panel.Children.Add(combo);
            return combo;
        }

        void Swatches(string label, (string, string)[] items, string current, Action<string> set)
        {
            // An empty stored value means the default, the first item of the list.
            if (current == "") current = items[0].Item1;
            panel.Children.Add(Label(label));
            var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0), MaxWidth = 640, HorizontalAlignment = HorizontalAlignment.Left };
            // Each item is a name and a hex colour without the leading hash, which is added below
            // before ColorConverter parses it.
            foreach (var (name, hex) in items)
            {
                var swatch = new Border
                {
                    Width = 28, Height = 28, CornerRadius = new CornerRadius(14), BorderThickness = new Thickness(1),
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#" + hex)),
                    BorderBrush = new SolidColorBrush(Color.FromArgb(80, 255, 255, 255)),
                };
                // Every ring reserves a 2.5 border so the row does not shift when the choice
                // moves. With no border brush set, a ring stays invisible, and the transparent
                // background keeps the whole ring area clickable.
                var ring = new Border { Width = 38, Height = 38, CornerRadius = new CornerRadius(19), BorderThickness = new Thickness(2.5), Child = swatch, Background = Brushes.Transparent };
                // A resource reference, not a fixed brush, so the ring follows the Krijt brush
                // when the theme replaces it.
                if (name == current) ring.SetResourceReference(Border.BorderBrushProperty, "Krijt");
                var pick = new Button { Style = (Style)FindResource("Plain"), Content = ring, ToolTip = name, Margin = new Thickness(0, 0, 6, 6), Cursor = Cursors.Hand };
                AutomationProperties.SetName(pick, name);
                // Clicking only calls set. The callers save, reapply the theme and rebuild the
                // page, and that rebuild is how the ring moves to the new choice.
                pick.Click += (_, _) => set(name);
                row.Children.Add(pick);
            }
            panel.Children.Add(row);
            // Shows the chosen name under the row, after an empty stored value has been replaced
            // by the first item's name.
            panel.Children.Add(Text(current, 13, "Steen", 2, double.PositiveInfinity));
        }
        // This section is built by OrderSection and returned before the switch, so it gets the
        // wider cap and nothing else.
        if (s == "Zenders en mappen")
        {
            panel.MaxWidth = 900;
            panel.Children.Add(OrderSection());
            return panel;
        }
        switch (s)
        {
            case "Algemeen":
                // Refresh is async void, so the click returns at once and the status line reports
                // the outcome later.
                panel.Children.Add(Button("Catalogus en zenders vernieuwen", Refresh, false));
                panel.Children.Add(Text("ALLETIA bewaart de zenderlijst en de catalogus op deze pc, zodat alles meteen open is; elke 6 uur worden ze op de achtergrond bijgewerkt.", 14, "Steen", 8, 640));
                panel.Children.Add(Check("Start ALLETIA bij het opstarten van Windows", AutoStart, v => AutoStart = v));
                // These checkboxes save the store on each click; AutoStart instead writes the
                // registry and not the store.
                panel.Children.Add(Check("Laatste kanaal afspelen bij app start", store.LastOnStart, v => { store.LastOnStart = v; store.Save(); }));
                panel.Children.Add(Check("Sluiten (×) houdt ALLETIA actief in het systeemvak (voor downloads, opnames en herinneringen); afsluiten via het pictogram daar", store.CloseToTray, v => { store.CloseToTray = v; store.Save(); }));
                panel.Children.Add(Text("Er is maar één stream tegelijk: speelt de tv al, dan neemt de pc het over.", 14, "Steen", 10, double.PositiveInfinity));
                break;
            case "Afspeellijst":
                foreach (var list in store.Playlists)
                {
                    Row("Naam", list.Name);
                    // When the URL parses as absolute, only its host is shown, so path, port and
                    // query stay off screen. Any other text is shown as stored.
                    Row(list.Xtream ? "Xtream Codes-server" : "M3U", Uri.TryCreate(list.Url, UriKind.Absolute, out var uri) ? uri.Host : list.Url);
                    if (list.Xtream) Row("Gebruiker", list.User);
                }
                panel.Children.Add(Text("De afspeellijst komt van de tv. Wijzigen doe je op de tv, daarna hier Vernieuwen.", 14, "Steen", 16, double.PositiveInfinity));
                panel.Children.Add(Button("Vernieuwen van de tv", Refresh, false));
                break;
            case "Afspelen":
                // The stored buffer index is clamped to 0..2 before the lookup, so 5 shows Groot
                // and -1 shows Klein. Saving stores the picked name's position, which is 0, 1 or
                // 2.
                Dropdown("Buffergrootte", ["Klein", "Gemiddeld", "Groot"], new[] { "Klein", "Gemiddeld", "Groot" }[Math.Clamp(store.Buffer, 0, 2)],
                    v => { store.Buffer = Array.IndexOf(new[] { "Klein", "Gemiddeld", "Groot" }, v); store.Save(); });
                panel.Children.Add(Check("Hardwaredecodering (zuiniger; zet uit bij beeldfouten)", store.HwDec, v => { store.HwDec = v; store.Save(); }));
                panel.Children.Add(Check("Audio doorvoer (Dolby/DTS ongewijzigd naar je receiver of soundbar via HDMI/S/PDIF)", store.Passthrough, v => { store.Passthrough = v; store.Save(); }));
                panel.Children.Add(Check("Ondertiteling standaard aan", store.SubsOn, v => { store.SubsOn = v; store.Save(); }));
                panel.Children.Add(Label("Voorkeurstalen audio en ondertiteling (taalcodes, op volgorde)"));
                var langs = new TextBox { Text = store.Langs, Width = 360, HorizontalAlignment = HorizontalAlignment.Left };
                // Saves only when focus leaves the box, not on every keystroke; the player reads the
                // languages when it starts, so the new order takes effect on the next
                // stream.
                langs.LostFocus += (_, _) => { store.Langs = langs.Text.Trim(); store.Save(); };
                panel.Children.Add(langs);
                panel.Children.Add(Text("Toetsen: spatie pauze · ←/→ 10 s · PgUp/PgDn 1 min (live: zender) · ↑/↓ volume (live: zender) · +/- volume · M dempen · F volledig scherm · Esc terug", 14, "Steen", 18, double.PositiveInfinity));
                break;
            case "EPG":
                // The status is read once when the section is built, so it does not change to
                // Geladen while the section stays open.
                Row("Status", epg.Ready ? "Geladen" : "Wordt geladen…");
                panel.Children.Add(Text("De programmagids komt van je provider (of de EPG-bron van de afspeellijst op de tv) en wordt bij elke start bijgewerkt.", 14, "Steen", 10, double.PositiveInfinity));
                // The cache is dropped first so LoadGuide fetches anew. Its task is not awaited,
                // so the click returns before loading ends.
                panel.Children.Add(Button("EPG bijwerken", () => { Epg.Forget(); _ = LoadGuide(); }, false));
                break;
            case "VOD":
                Row("Downloads op deze pc", DownloadDir);
                // Cancelling the dialog changes nothing. On OK the path is saved and the section
                // is rebuilt, so the row above shows the new folder.
                panel.Children.Add(Button("Andere map kiezen", () => { var f = new Forms.FolderBrowserDialog { SelectedPath = DownloadDir }; if (f.ShowDialog() == Forms.DialogResult.OK) { store.DownloadDir = f.SelectedPath; store.Save(); ShowSettings("VOD"); } }, false));
                panel.Children.Add(Check("Ondertitels in mijn talen standaard aanvinken (Afspelen › Voorkeurstalen)", store.DlSubs, v => { store.DlSubs = v; store.Save(); }));
                Row("Opnames op deze pc", RecordDir);
                // The same flow for recordings, with its own stored folder.
                panel.Children.Add(Button("Andere map voor opnames", () => { var f = new Forms.FolderBrowserDialog { SelectedPath = RecordDir }; if (f.ShowDialog() == Forms.DialogResult.OK) { store.RecordDir = f.SelectedPath; store.Save(); ShowSettings("VOD"); } }, false));
                panel.Children.Add(Text("Bij elke download of opname kun je ook een andere map kiezen; ALLETIA onthoudt die per bestand.", 14, "Steen", 10, 640));
                panel.Children.Add(Check("Volgende aflevering automatisch afspelen", store.AutoNext, v => { store.AutoNext = v; store.Save(); }));
                break;
            case "Ouderlijk toezicht":
                // When parental control is on and Blocked holds three entries, this reads "Aan · 3
                // geblokkeerd".
                Row("Status", store.ParentalOn ? $"Aan · {store.Blocked.Count} geblokkeerd" : "Uit");
                panel.Children.Add(Text("Ouderlijk toezicht stel je in op de tv; de pc neemt de pincode en de geblokkeerde zenders en groepen over bij het starten.", 14, "Steen", 16, double.PositiveInfinity));
                break;
            case "Uiterlijk":
                panel.Children.Add(Label("TV gids"));
                panel.Children.Add(Check("Toon kanaal nummers", store.GuideNumbers, v => { store.GuideNumbers = v; store.Save(); }));
                panel.Children.Add(Check("Toon logo's", store.GuideLogos, v => { store.GuideLogos = v; store.Save(); }));
                panel.Children.Add(Text("Kleur thema, zoals op de tv.", 15, "Steen", 24, double.PositiveInfinity));
                // Background swatches use the second colour of each theme entry, Cols[1], as their
                // dot.
                Swatches("Achtergrond kleur", Theme.Backgrounds.Select(x => (x.Name, x.Cols[1])).ToArray(), store.Background,
                    v => { store.Background = v; store.Save(); Theme.Apply(store); RefreshPage(); });
                Swatches("Accent kleur", Theme.Accents, store.Accent, v => { store.Accent = v; store.Save(); Theme.Apply(store); RefreshPage(); });
                Swatches("Selectie kleur", Theme.Selections, store.Selection, v => { store.Selection = v; store.Save(); Theme.Apply(store); RefreshPage(); });
                // Resets to the first entry of each list, the same choice Swatches shows for an
                // empty stored value.
                panel.Children.Add(Button("Standaard ALLETIA kleuren", () =>
                {
                    (store.Background, store.Accent, store.Selection) = (Theme.Backgrounds[0].Name, Theme.Accents[0].Name, Theme.Selections[0].Name);
                    store.Save();
                    Theme.Apply(store); RefreshPage();
                }, false));
                break;
            case "Overige":
                panel.Children.Add(Label("Zoeken"));
                panel.Children.Add(Check("Toon favoriete kanalen eerst", store.SearchFavFirst, v => { store.SearchFavFirst = v; store.Save(); }));

                // One list of minute values feeds all three minute dropdowns below.
                var before = new[] { 0, 1, 2, 5, 10, 15, 30 };
                panel.Children.Add(Label("Opname"));
                var formats = new[] { "MKV (aanbevolen: originele kwaliteit, kleiner, met ondertitels)", "MP4 (originele kwaliteit, zonder tv-ondertitels)", "TS (zoals uitgezonden)" };
                // Any stored format other than mp4 or ts, including empty, shows the MKV label.
                // Saving maps the label's position back to a code, so the TS label at position 2
                // stores ts. The combo is widened to 440 after Dropdown returns it.
                Dropdown("Opnemen als", formats, store.RecFormat switch { "mp4" => formats[1], "ts" => formats[2], _ => formats[0] }, v =>
                {
                    store.RecFormat = new[] { "mkv", "mp4", "ts" }[Array.IndexOf(formats, v)];
                    store.Save();
                }).Width = 440;
                panel.Children.Add(Check("Daarna kleiner maken met H.265 (ongeveer de helft; kost tijd en een klein beetje kwaliteit)", store.RecSmall, v => { store.RecSmall = v; store.Save(); }));
                // Values come only from the list above, so int.Parse always gets a number. A
                // stored minute not in the list, say 3, is shown as 0 but stays stored until the
                // user picks.
                Dropdown("Start met opnemen vóór het programma, min", before.Select(m => m.ToString()).ToArray(), store.RecPre.ToString(), v => { store.RecPre = int.Parse(v); store.Save(); });
                Dropdown("Stop met opnemen na het programma, min", before.Select(m => m.ToString()).ToArray(), store.RecPost.ToString(), v => { store.RecPost = int.Parse(v); store.Save(); });

                panel.Children.Add(Label("Herinneringen"));
                Dropdown("Herinnering vóór de start, min", before.Select(m => m.ToString()).ToArray(), store.RemBefore.ToString(), v => { store.RemBefore = int.Parse(v); store.Save(); });
                break;
            case "Koppeling met tv":
                // An empty Key counts as not paired.
                Row("Tv", store.Key == "" ? "Niet gekoppeld" : store.Tv);
                // There are three states: off when there is no sync account, up to date when
                // nothing is pending, or else the pending count, as in "2 wijzigingen wachten".
                Row("Synchronisatie", store.SyncAccount == "" ? "Uit" : store.Pending.Count == 0 ? "Bijgewerkt" : $"{store.Pending.Count} wijzigingen wachten");
                panel.Children.Add(Text("Favorieten, zendergeschiedenis, Mijn lijst en kijkposities lopen gelijk met de tv.", 14, "Steen", 16, double.PositiveInfinity));
                // After unpairing, the store is saved, job checks run once and the section is
                // rebuilt to show the new state.
                panel.Children.Add(store.Key == "" ? Button("Koppelen met tv", ShowPair, true) : Button("Ontkoppelen", async () => { await tv.Unpair(); store.Save(); JobsTick(); ShowSettings("Koppeling met tv"); }, false));
                break;
            case "Over":
                Row("Versie", Update.Current.ToString(3));
                var state = Text("", 15, "Steen", 8);
                panel.Children.Add(Button("Controleren op updates", async () =>
                {
                    state.Text = "Controleren…";
                    // A null result means there is no newer version. Otherwise OfferUpdate is
                    // asked first, and only when it returns false is the update applied here, with
                    // the text showing whether Apply succeeded.
                    var u = await Update.CheckAsync();
                    if (u == null) state.Text = "Je hebt de nieuwste versie.";
                    else if (await OfferUpdate()) state.Text = "Klaar om te installeren.";
                    else state.Text = await Update.Apply(true) ? "Bezig met de update; ALLETIA start opnieuw op." : "De update kon niet worden geïnstalleerd.";
                }, false));
                panel.Children.Add(state);
                // The install offer appears only when Update reports that this copy is not
                // installed.
                if (!Update.Installed)
                {
                    panel.Children.Add(Text("Deze ALLETIA is een los bestand. Installeer hem als app: met snelkoppelingen in Start en op het bureaublad, en in Windows bij Apps (ook verwijderen). Je koppeling en instellingen blijven.", 14, "Steen", 16, 640));
                    var how = Text("", 14, "Steen", 8);
                    panel.Children.Add(Button("Installeren op deze pc", async () =>
                    {
                        how.Text = "Installeren…";
                        // The whole panel is disabled during the install, so a second click cannot
                        // start another. Install runs on a pool thread so the window keeps
                        // responding.
                        panel.IsEnabled = false;
                        var installed = await Task.Run(() => Update.Install());
                        panel.IsEnabled = true;
                        how.Text = installed ? "Klaar. ALLETIA start opnieuw op." : "Dat is niet gelukt; ALLETIA kopieert zichzelf dan met je eigen instellingen.";
                    }, true));
                    panel.Children.Add(how);
                }
                // Shows the data folder, named ALLETIA, under the roaming application data path.
                Row("Gegevens", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ALLETIA"));
                break;
            case "Feedback versturen":
                panel.Children.Add(Text("Wat kan er beter aan ALLETIA? Je bericht gaat naar de maker van ALLETIA.", 15, "Steen", 0, double.PositiveInfinity));
                // Each kind pairs the code sent with the label shown; the dropdown lists only the
                // labels.
                var kinds = new[] { ("bug", "Bugmelding"), ("suggestie", "Suggestie"), ("algemeen", "Algemeen") };
                // The set action does nothing, because the selection is read only when sending.
                var kind = Dropdown("Soort", kinds.Select(k => k.Item2).ToArray(), "Bugmelding", _ => { });
                panel.Children.Add(Label("Bericht"));
                var msg = new TextBox
                {
                    AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 170, MaxLength = 4000, FontSize = 15,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 4, 0, 0),
                };
                panel.Children.Add(msg);
                panel.Children.Add(Label("Contact (optioneel, als je antwoord wilt)"));
                var contact = new TextBox { MaxLength = 200, FontSize = 15, Margin = new Thickness(0, 4, 0, 0) };
                panel.Children.Add(contact);
                var said = Text("", 15, "Steen", 10, double.PositiveInfinity);
                // Declared first so the click lambda can capture the variable. It is assigned
                // before any click can happen, which is why it is used with the null-forgiving
                // operator.
                UIElement? send = null;
                send = Button("Versturen", () => SendFeedback(kinds, kind, msg, contact, said, send!), true);
                panel.Children.Add(send);
                panel.Children.Add(said);
                break;
        }
        return panel;
    }

    /// <summary>Shows the colour section again, so the ring moves and the new brushes are read.</summary>
    void RefreshPage() => ShowSettings("Uiterlijk");

    /// <summary>
    /// Fetches the playlist from the tv again when paired, drops the provider's cached lists and
    /// starts over, so both come in fresh.
    /// </summary>
    async void Refresh()
    {
        // This default status stays when the tv step succeeds or when there is no pairing.
        var said = "Lijsten worden opnieuw opgehaald";
        try
        {
            // Only a paired pc, with a non-empty Key, fetches from the tv, and the store is saved
            // only if that fetch returns without throwing.
            if (store.Key != "") { await FetchWithPin(); store.Save(); }
        }
        // Any failure counts as the tv being unreachable; the provider's lists are fetched again
        // all the same, with the playlist already kept.
        catch (Exception) { said = "De tv is niet bereikbaar. Staat ALLETIA in beeld op de tv?"; }
        // Runs after the try whether or not the tv was reached.
        Xtream.ForgetCache();
        Ready();
        Status(said);
    }

    async void SendFeedback((string, string)[] kinds, ComboBox kind, TextBox msg, TextBox contact, TextBlock said, UIElement send)
    {
        // Text shorter than five characters after trimming, such as "ok  ", is refused before
        // anything is sent.
        if (msg.Text.Trim().Length < 5)
        {
            said.Text = "Schrijf iets meer.";
            return;
        }
        // Disabled while sending, so one click sends one message.
        send.IsEnabled = false;
        said.Text = "Versturen…";
        // The selected label is mapped back to its code, so Bugmelding sends bug. The pairing key
        // goes along and is empty when not paired.
        var result = await Feedback.Send(kinds.First(k => k.Item2 == (string)kind.SelectedItem).Item1, msg.Text.Trim(), contact.Text.Trim(), store.Key);
        // Any 2xx counts as sent; the text is kept on failure so it can be sent again.
        said.Text = result / 100 == 2 ? "Bedankt! Je bericht is verstuurd." : result == 429 ? "Te veel berichten, probeer het later opnieuw." : "Versturen lukt niet. Controleer de internetverbinding.";
        if (result / 100 == 2) msg.Text = "";
        send.IsEnabled = true;
    }

    /// <summary>
    /// InfiniteTimeSpan turns off HttpClient's own timeout, so a request ends only when it
    /// completes, fails or is cancelled.
    /// </summary>
    private static readonly HttpClient JobHttp = new() { Timeout = Timeout.InfiniteTimeSpan };

    private async void Tick(object? _, EventArgs __)
    {
        // Flushes when there are unsent changes, and otherwise on every twelfth tick. The counter
        // is incremented first, so a clean state first flushes on tick 12. Short-circuiting skips
        // Flush on other ticks, and Redraw runs only when Flush returns true.
        if ((sync.Dirty || ++syncTicks % 12 == 0) && await sync.Flush()) Redraw?.Invoke();
    }

    private void WindowClosing(object? _, System.ComponentModel.CancelEventArgs e)
    {
        // When ToTray returns true, the window stays for the tray and none of the shutdown below
        // runs.
        if (ToTray(e)) return;
        tray?.Dispose();
        // pausing is set before the token is cancelled, so it is already true when the
        // cancellation is observed.
        if (running != null) { pausing = true; jobCts?.Cancel(); }
        // The timer is stopped before the final flush so Tick does not fire during it.
        syncTimer.Stop();
        // The flush runs on a pool thread and is waited on for at most 3000 ms. If it is not done
        // by then, closing goes on without it.
        if (sync.Dirty) Task.Run(() => sync.Flush()).Wait(3000);
        // Called without awaiting its result.
        Update.Apply(false);
    }

    /// <summary>
    /// The update offer is awaited in the Loaded handler, so it comes once the window has loaded.
    /// </summary>
    private async void WindowLoaded(object? _, EventArgs __) => await OfferUpdate();

    /// <summary>
    /// Each job tick checks reminders first, then the jobs.
    /// </summary>
    private void JobTick(object? _, EventArgs __) { Reminders(); JobsTick(); }

    private void Mouse(object? _, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The mouse back button, XButton1, moves -1, and forward, XButton2, moves +1. Handled
        // stops the event from routing further.
        if (e.ChangedButton is System.Windows.Input.MouseButton.XButton1 or System.Windows.Input.MouseButton.XButton2)
        {
            Move(e.ChangedButton == System.Windows.Input.MouseButton.XButton1 ? -1 : 1);
            e.Handled = true;
        }
    }
    private void PreView(object? _, System.Windows.Input.KeyEventArgs e)
    {
        // Acts only when Alt is the sole modifier. With Alt down, WPF reports Key as System and
        // puts the real key in SystemKey, which is why SystemKey is tested.
        if (System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Alt &&
            e.SystemKey is System.Windows.Input.Key.Left or System.Windows.Input.Key.Right)
        {
            Move(e.SystemKey == System.Windows.Input.Key.Left ? -1 : 1);
            e.Handled = true;
        }
    }

    /// <summary>
    /// As with any async void handler, an exception from Begin is rethrown on the dispatcher.
    /// </summary>
    private async void Start(object sender, RoutedEventArgs e) => await Begin();

    /// <summary>
    /// Four store members go into one anonymous object, so the JSON property names are the member
    /// names TvGroups, RenamedCh, TvOrders and HiddenCh.
    /// </summary>
    private string OrderJson() => JsonSerializer.Serialize(new { store.TvGroups, store.RenamedCh, store.TvOrders, store.HiddenCh });

    /// <summary>The visible rows of a list as ascending indices into its source; the view is filtered, so source indices are not view positions.</summary>
    internal static List<int> SelectedRows(ListBox lb) => lb.SelectedItems.Cast<object>()
        .Select(x => lb.ItemsSource is System.Collections.IList source ? source.IndexOf(x) : lb.Items.IndexOf(x))
        .Where(i => i >= 0).OrderBy(i => i).ToList();
}
