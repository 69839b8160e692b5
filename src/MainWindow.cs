/*
 * Builds the compact support and virus-scan pages, keeps alert state as JSON files under the local
 * data root, and manages preference toggles and home-page reminders. InitializeAlerts restores the
 * saved scan and the sent-reminder dates, then starts a timer once the window has loaded. Each
 * tick runs CheckReminders, which goes through SendReminder; SendReminder allows each key at most
 * once per calendar day and writes the dates back to disk. RecordConfirmedScan stores a finished
 * scan, and ShowScanResult reads it back in a dialog. Every preference change goes through
 * ChangePreferences, which saves first, then copies the theme, motion and text flags into static
 * fields and re-renders.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace EvvoRio.Tryghed;

sealed partial class MainWindow : Window
{
    /// <summary>
    /// Stays null until the first Loaded event creates the timer.
    /// </summary>
    DispatcherTimer? reminderTimer;
    /// <summary>
    /// Last scan confirmed by this app. It is null when the file is missing or unreadable, or when
    /// the stored record has no Result.
    /// </summary>
    SavedScan? savedScan;
    /// <summary>
    /// Maps each reminder key to the day it was last shown. It is seeded from ReminderFile and
    /// rewritten after every shown reminder.
    /// </summary>
    readonly Dictionary<string, DateOnly> sentReminders;
    Preferences preferences;
    static bool disableMotion;
    readonly WindowsHealth health;
    readonly LocalData data;
    readonly StackPanel body;
    readonly ListBox navigation;
    readonly TextBlock feedback;
    readonly Button cancel;
    readonly ScrollViewer scroll;
    CancellationTokenSource? running;
    Snapshot? snapshot;
    int page;
    bool advanced;
    readonly ColumnDefinition menuColumn;
    Check? internetResult;
    Check? cleanupResult;
    bool cleanupApproved;
    readonly ProgressBar workBar;
    readonly Button mode;
    readonly TranslateTransform pageMotion;
    static bool lightTheme;
    static bool largeText;
    Check? defenderResult;
    string? scanActivity;
    CancellationTokenSource? scanCancellation;
    Snapshot? visitBefore;
    string? visitWork;
    string? visitNext;
    Check[]? internetChecks;
    DateTimeOffset? internetTested;
    BitmapSource? problemImage;
    readonly List<Rect> problemMarks;
    const int ImageLimit = 12000000;
    readonly HashSet<(Guid, string)> loadingSiteIcons;
    bool verifyingWindowsSignIn;
    const int ChangePage = 17;
    ChangeJournal? changes;
    bool capturingChanges;

    /// <summary>
    /// Appends the support page to body: a hero with a visit request, a grid of contact tiles, then
    /// a remote-support card.
    /// </summary>
    void CompactSupport()
    {
        var contact = data.Contact;
        var hero = new StackPanel();
        var title = Label("Få hjælp af Fennotra", 26, true);
        title.SetResourceReference(ForegroundProperty, "HeroInk");
        var detail = Label("Fortæl kort, hvad der driller. Så finder vi ud af, hvordan jeg kan hjælpe.", 16, false);
        detail.SetResourceReference(ForegroundProperty, "HeroInk");
        hero.Children.Add(title); hero.Children.Add(detail);
        Action("Spørg om et besøg", () => OpenContactDraft("EvvoRio Tryghed - Forespørgsel om et besøg"), hero, true);
        AddSurface(hero, "Hero", new Thickness(20, 12, 20, 12));

        Section("Kontakt");
        var contactGrid = CompactGrid();
        // A blank contact email is replaced by a fixed address, so this tile always shows some
        // address.
        AddCompact(contactGrid, "Skriv til Fennotra", string.IsNullOrWhiteSpace(contact.Email) ? "kontakt@zenrabex.example" : contact.Email, 9, "Accent", ContactEvvoRio);
        AddCompact(contactGrid, "Bed om et opkald", "Skriv dit nummer, og hvornår det passer dig.", 9, "Cyan", () => OpenContactDraft("EvvoRio Tryghed - Bed om et opkald", "Mit telefonnummer:\nRing gerne:\n"));
        // The copy tile appears only when a phone number is configured. The clipboard call runs
        // through Execute.
        if (!string.IsNullOrWhiteSpace(contact.Phone))
            AddCompact(contactGrid, "Kopiér telefonnummer", contact.Phone, 9, "Accent", () => Execute(() => { System.Windows.Clipboard.SetText(contact.Phone); feedback.Text = "Telefonnummeret er kopieret."; }));
        // Opening hours are added as plain text, not as a tile.
        if (!string.IsNullOrWhiteSpace(contact.OpeningHours)) Text(contact.OpeningHours, 14, false);
        AddCompact(contactGrid, "Vis Fennotra, hvad der skete", "Markér fejlen på et skærmbillede.", 9, "Violet", () => Navigate(16));
        // The report tile is offered only after a health snapshot exists.
        if (snapshot is not null) AddCompact(contactGrid, "Gennemse sundhedsrapport", "Vælg selv, om den skal med i en mail til Fennotra.", 8, "Good", PreviewContactReport);

        Section("Fjernsupport og mere");
        var remote = Card("Fjernsupport efter aftale", "Du godkender selv adgangen og kan afslutte sessionen, når du vil.", "Cyan");
        // The remote-support link opens only when Https returns a value, and only after the user
        // confirms a prompt that names the link's host. Otherwise the button drafts a message
        // instead.
        if (Https(contact.RemoteSupport) is { } remoteLink)
            Action("Åbn aftalt fjernsupport", () => { if (Confirm("Åbn fjernsupport på " + new Uri(remoteLink).Host + "?")) Open(remoteLink); }, remote);
        else
            Action("Spørg Fennotra om fjernsupport", () => OpenContactDraft("EvvoRio Tryghed - Fjernsupport"), remote);
        if (Https(contact.Website) is { } link)
            Action("Besøg zenrabex.example", () => Open(link), remote);
    }

    void CompactDefender()
    {
        Text("Scan for virus", 32, true);
        // A non-null cancellation source is the only sign that a scan is running.
        bool scanning = scanCancellation is not null;
        // While scanning, the status reads "running" only when the activity text starts with the
        // Defender prefix; otherwise it still waits for Windows. When idle, the status follows the
        // last result's level. A null result or any other level, such as Critical, falls through
        // to the ready text.
        string status = scanning
            ? scanActivity?.StartsWith("Defender kører", StringComparison.Ordinal) == true ? "Scanning i gang" : "Afventer bekræftelse fra Windows"
            : defenderResult?.Level switch
            {
                Severity.Good => "Scanning bekræftet",
                Severity.Warning => "Scanningen skal gennemgås",
                Severity.Unknown => "Status kunne ikke bekræftes",
                _ => "Klar til et virustjek"
            };
        // The detail falls back from the live activity, to the last result's detail, to a default
        // prompt.
        var card = Card(status, scanActivity ?? defenderResult?.Detail ?? "Start en hurtig scanning med Microsoft Defender.",
            scanning ? "Cyan" : defenderResult is null ? "Accent" : Tone(defenderResult.Level));
        // The result button appears when idle if either the full saved record or only the
        // confirmed date exists.
        if (!scanning && (savedScan is not null || preferences.LastScan is not null)) Action("Se scanningsresultat", ShowScanResult, card, true);
        // The indeterminate bar is added only while scanning and only when motion is allowed.
        if (scanning && MotionEnabled)
        {
            var progress = new ProgressBar { Height = 7, IsIndeterminate = true, Margin = new Thickness(0, 6, 0, 7) };
            System.Windows.Automation.AutomationProperties.SetName(progress, "Microsoft Defender arbejder");
            card.Children.Add(progress);
        }
        Section("Vælg et tjek");
        var grid = CompactGrid();
        // The start tiles are hidden while a scan runs, so a second scan can't be started from
        // here. A full scan needs advanced mode and a confirmation.
        if (!scanning)
        {
            AddCompact(grid, "Hurtig scanning", "Tjek de steder, hvor trusler oftest findes.", 5, "Cyan", () => StartDefender(false));
            if (advanced) AddCompact(grid, "Fuld scanning", "Gennemgår flere filer og kan tage længere tid.", 5, "Violet", () => { if (Confirm("En fuld scanning kan tage lang tid. Vil du starte den?")) StartDefender(true); });
        }
        AddCompact(grid, "Windows Sikkerhed", "Se virusbeskyttelse, historik og eventuelle fund.", 5, "Accent", () => Open("windowsdefender:"));
        if (preferences.LastScan is { } last) Card("Sidst bekræftet af EvvoRio Tryghed", $"{last:g}", "Good");
        var help = Card("Er du bekymret for en fil eller besked?", "Vent med at åbne den. Fennotra kan hjælpe dig med næste skridt.", "Ink");
        Action("Få hjælp af Fennotra", () => Navigate(9), help);
    }

    UniformGrid CompactGrid()
    {
        // The grid uses two columns at 620 pixels or wider. The first count comes from the scroll
        // viewer, and later counts from the grid's own width. The right margin of -8 offsets the
        // 8-pixel right margin that AddCompact gives each tile.
        var grid = new UniformGrid { Columns = scroll.ActualWidth >= 620 ? 2 : 1, Margin = new Thickness(0, 0, -8, 0) };
        // The count is assigned only when it changes, so a resize that stays on the same side of
        // 620 leaves the layout untouched.
        grid.SizeChanged += (_, _) => { int columns = grid.ActualWidth >= 620 ? 2 : 1; if (grid.Columns != columns) grid.Columns = columns; };
        body.Children.Add(grid);
        return grid;
    }

    static void AddCompact(Panel panel, string title, string detail, int icon, string tone, Action action)
    {
        var tile = Tile(title, detail, icon, tone, action);
        tile.MinHeight = 62;
        // Right and bottom margins give the gaps between tiles in the grid.
        tile.Margin = new Thickness(0, 0, 8, 8);
        panel.Children.Add(tile);
    }

    string LastScanFile => Path.Combine(data.Root, "seneste-virusscanning-v1.json");
    string ReminderFile => Path.Combine(data.Root, "notifikationer-v1.json");

    void InitializeAlerts()
    {
        savedScan = ReadAlertData<SavedScan>(LastScanFile);
        // A record without a Result is dropped, because ShowScanResult reads savedScan.Result
        // without checking it.
        if (savedScan?.Result is null) savedScan = null;
        // Saved dates are merged into the existing dictionary; the same key is overwritten.
        if (ReadAlertData<Dictionary<string, DateOnly>>(ReminderFile) is { } saved)
            foreach (var (key, day) in saved) sentReminders[key] = day;
        Loaded += (_, _) =>
        {
            // Guards against a repeated Loaded event creating a second timer.
            if (reminderTimer is not null) return;
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
            reminderTimer = timer;
            // The first tick comes 8 seconds after loading, then the interval becomes 30 minutes.
            // For example, loaded at 10:00:00, reminders are checked at 10:00:08, then at
            // 10:30:08, and so on.
            timer.Tick += (_, _) => { timer.Interval = TimeSpan.FromMinutes(30); CheckReminders(); };
            timer.Start();
        };
        Closed += (_, _) => reminderTimer?.Stop();
    }

    /// <summary>
    /// Returns null for a missing or locked file, denied access or malformed JSON. A file holding
    /// the JSON literal null also gives null. Other exceptions propagate.
    /// </summary>
    static T? ReadAlertData<T>(string path) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path)); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    /// <summary>
    /// Writes to a uniquely named temporary file, then moves it over the target with overwrite, so
    /// the target is only ever replaced whole. Errors propagate to the callers, which catch
    /// recoverable ones. The finally removes a leftover temp file after a failure; after a
    /// successful move the path no longer exists, and File.Delete does not throw for a missing
    /// file.
    /// </summary>
    void WriteAlertData<T>(string path, T value)
    {
        Directory.CreateDirectory(data.Root);
        string temporary = Path.Combine(data.Root, $"data-{Guid.NewGuid():N}.tmp");
        try { File.WriteAllText(temporary, JsonSerializer.Serialize(value)); File.Move(temporary, path, true); }
        finally { File.Delete(temporary); }
    }

    void RecordConfirmedScan(bool full, Check result)
    {
        // Memory is updated before saving, so this session shows the scan even if writing fails.
        var record = new SavedScan(DateTimeOffset.Now, full, result);
        savedScan = record;
        preferences = preferences with { LastScan = record.Recorded };
        try { WriteAlertData(LastScanFile, record); preferences.Save(data.Root); }
        catch (Exception error) when (Recoverable(error)) { feedback.Text = "Scanningen er færdig, men resultatet kunne ikke gemmes til næste gang."; }
        // A desktop alert needs both the global notification switch and the scan-notification
        // switch.
        if (preferences.OsNotifications && preferences.ScanNotifications)
            DesktopAlerts.Show("Virusscanning er færdig", "Microsoft Defender har bekræftet afslutning. Se scanningsresultatet i EvvoRio Tryghed.", "scan");
    }

    void ShowScanResult()
    {
        var panel = new StackPanel { Margin = new Thickness(22) };
        // Three headings: full or quick when a record exists, otherwise a generic one. The second
        // branch below covers the case where only the date survives in preferences.
        panel.Children.Add(Label(savedScan is not null ? savedScan.Full ? "Fuld scanning" : "Hurtig scanning" : "Seneste scanning", 24, true));
        if (savedScan is not null) panel.Children.Add(Label(savedScan.Result.Detail, 16, false));
        else if (preferences.LastScan is { } confirmed) panel.Children.Add(Label($"Defender bekræftede en scanning {confirmed:g}. Detaljer fra den version er kun tilgængelige i Windows Sikkerhed.", 16, false));
        panel.Children.Add(Label("Åbn Windows Sikkerhed, vælg Virus- og trusselsbeskyttelse og derefter Beskyttelseshistorik for at se eventuelle fund.", 16, false));
        // The height is capped at the work area, so a long result scrolls instead of running off
        // screen.
        var window = new Window { Title = "Scanningsresultat", Owner = this, Width = 550, MaxHeight = SystemParameters.WorkArea.Height,
            SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
        window.SetResourceReference(BackgroundProperty, "Canvas"); window.SetResourceReference(ForegroundProperty, "Ink");
        Action("Åbn Windows Sikkerhed", () => Open("windowsdefender:"), panel, true);
        Action("Luk", window.Close, panel);
        // Modal: blocks until the dialog closes.
        window.ShowDialog();
    }

    void NotifyHealth(Snapshot current)
    {
        if (!preferences.OsNotifications || !preferences.HealthNotifications) return;
        // Any Warning or Critical check sends the single "health" reminder, which SendReminder
        // limits to once a day.
        if (current.Checks.Any(check => check.Level is Severity.Warning or Severity.Critical))
            SendReminder("health", "Din pc har et fund, der bør ses på", "Åbn EvvoRio Tryghed og se sundhedsresultatet.");
    }

    void CheckReminders()
    {
        if (!preferences.OsNotifications) return;
        // Each reminder is judged on its own, but an exception partway through skips the reminders
        // after it until the next tick.
        try
        {
            var now = DateTimeOffset.Now;
            // All returns true for an empty history, so a user with no saved checks also gets the
            // weekly reminder. A latest check 8 days old also triggers it.
            if (preferences.WeeklyCheck && data.Load().All(item => item.Time < now.AddDays(-7)))
                SendReminder("weekly", "Tid til et sundhedstjek", "Åbn EvvoRio Tryghed for at tjekke din pc.");
            // Fires when the backup was never acknowledged or was last acknowledged more than 30
            // days ago.
            if (preferences.BackupReminder && (preferences.LastBackupAcknowledged is not { } reviewed || reviewed < now.AddDays(-30)))
                SendReminder("backup", "Husk at gennemgå din backup", "Prøv at åbne en fil fra sikkerhedskopien.");
            if (preferences.ScanReminder && (preferences.LastScan is not { } scanned || scanned < now.AddDays(-30)))
                SendReminder("scanreminder", "Tid til en virusscanning", "Brug Scan for virus i EvvoRio Tryghed.");
            // Matches either restart check name. The home-page card further down matches only
            // "Genstart".
            if (preferences.RestartReminder && snapshot?.Checks.Any(check => check.Name is "Genstart" or "Oppetid siden genstart" && check.Level == Severity.Warning) == true)
                SendReminder("restart", "Din pc kan have brug for en genstart", "Gem dit arbejde, og vælg Genstart i Windows.");
        }
        catch (Exception error) when (Recoverable(error)) { }
    }

    void SendReminder(string key, string title, string detail)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // A key already shown today is skipped.
        if (sentReminders.TryGetValue(key, out var sent) && sent == today) return;
        // The day is recorded only when the alert was actually shown, so a refused alert is
        // retried on the next tick.
        if (!DesktopAlerts.Show(title, detail, key)) return;
        sentReminders[key] = today;
        // A failed write is ignored; the in-memory date still prevents repeats for this session.
        try { WriteAlertData(ReminderFile, sentReminders); }
        catch (Exception error) when (Recoverable(error)) { }
    }

    void LoadPreferences()
    {
        // The static flags are copied out so static members such as MotionEnabled can read them
        // without an instance. FontSize is 19 for large text, otherwise 16.
        preferences = Preferences.Load(data.Root);
        lightTheme = preferences.Light;
        disableMotion = preferences.DisableMotion;
        largeText = preferences.LargeText;
        FontSize = preferences.LargeText ? 19 : 16;
        ApplyPalette();
    }

    /// <summary>
    /// Motion needs all three: the app's setting off, Windows client-area animation on, and high
    /// contrast off.
    /// </summary>
    static bool MotionEnabled => !disableMotion && SystemParameters.ClientAreaAnimation && !SystemParameters.HighContrast;

    void ChangePreferences(Preferences next)
    {
        Execute(() =>
        {
            // Saving comes first. If it throws, the assignments below don't run and the in-memory
            // settings stay as before.
            next.Save(data.Root);
            preferences = next;
            lightTheme = next.Light;
            disableMotion = next.DisableMotion;
            largeText = next.LargeText;
            FontSize = next.LargeText ? 19 : 16;
            ApplyPalette();
            Render();
        });
    }

    void PreferenceControls()
    {
        var visual = Card("Visning og påmindelser", "Påmindelser vises på forsiden, når du åbner appen.");
        // Each update lambda reads the preferences field when clicked, not when the page was
        // built, so it always starts from the latest saved settings.
        Preference("Lyst tema", preferences.Light, value => preferences with { Light = value }, visual);
        Preference("Ekstra stor tekst", preferences.LargeText, value => preferences with { LargeText = value }, visual);
        Preference("Begræns bevægelse", preferences.DisableMotion, value => preferences with { DisableMotion = value }, visual);
        Preference("Ugentligt sundhedstjek", preferences.WeeklyCheck, value => preferences with { WeeklyCheck = value }, visual);
        Preference("Påmindelse om backup", preferences.BackupReminder, value => preferences with { BackupReminder = value }, visual);
        Preference("Påmindelse om virusscanning", preferences.ScanReminder, value => preferences with { ScanReminder = value }, visual);
        Preference("Påmindelse om kendt genstartsbehov", preferences.RestartReminder, value => preferences with { RestartReminder = value }, visual);
        var notifications = Card("Windows-notifikationer", "Notifikationer vises, mens EvvoRio Tryghed er åbent. Vælg dine påmindelser ovenfor.");
        Preference("Vis notifikationer i Windows", preferences.OsNotifications, value => preferences with { OsNotifications = value }, notifications);
        Preference("Bekræftede virusscanninger", preferences.ScanNotifications, value => preferences with { ScanNotifications = value }, notifications);
        Preference("Fund ved sundhedstjek", preferences.HealthNotifications, value => preferences with { HealthNotifications = value }, notifications);
        // Three outcomes: notifications are off, Windows accepted the alert, or Windows refused
        // it.
        Action("Send testnotifikation", () => feedback.Text = !preferences.OsNotifications
            ? "Slå Windows-notifikationer til i EvvoRio Tryghed først."
            : DesktopAlerts.Show("EvvoRio Tryghed", "Windows-notifikationer er klar.", "test")
                ? "Testnotifikation sendt til Windows."
                : "Windows tog ikke imod testnotifikationen. Kontrollér Windows’ notifikationsindstillinger.", notifications);
        Action("Åbn Windows’ opstartsindstillinger", () => Open("ms-settings:startupapps"), notifications);
        // This toggle is added to the first card, after its other toggles, even though it appears
        // last in the code.
        Preference("Skjul praktiske tips", preferences.HideTips, value => preferences with { HideTips = value }, visual);
    }

    void Preference(string label, bool value, Func<bool, Preferences> update, Panel target)
    {
        var toggle = new System.Windows.Controls.CheckBox { Content = label, IsChecked = value, MinHeight = 35 };
        toggle.SetResourceReference(ForegroundProperty, "Ink");
        // IsChecked is read after the click has flipped it, so update receives the new state.
        toggle.Click += (_, _) => ChangePreferences(update(toggle.IsChecked == true));
        target.Children.Add(toggle);
    }

    void HomeExtras()
    {
        var items = data.Load();
        // Keeps checks from the current month and year. The last item is taken as the latest,
        // which relies on the order Load returns.
        var month = items.Where(item => item.Time.Month == DateTimeOffset.Now.Month && item.Time.Year == DateTimeOffset.Now.Year).ToArray();
        if (month.Length > 0) Card("Denne måned", $"{month.Length} gemte sundhedstjek. Seneste: {month[^1].Time:g}.");
        var latest = items.LastOrDefault();
        // Shows a refresh action when there are no checks or the latest one is more than 7 days
        // old.
        if (preferences.WeeklyCheck && (latest is null || latest.Time < DateTimeOffset.Now.AddDays(-7)))
            Action("Tid til et nyt sundhedstjek", Refresh);
        // The explicit null test is needed because a lifted comparison with null is false, so
        // without it a never-acknowledged backup would show no card.
        if (preferences.BackupReminder && (preferences.LastBackupAcknowledged is null || preferences.LastBackupAcknowledged < DateTimeOffset.Now.AddDays(-30)))
        {
            var card = Card("Husk din sikkerhedskopi", "Gennemgå din backup, og prøv at åbne en fil derfra.");
            Action("Se backupguiden", () => Navigate(14), card);
            Action("Jeg har gennemgået min backup", () => ChangePreferences(preferences with { LastBackupAcknowledged = DateTimeOffset.Now }), card);
        }
        if (preferences.ScanReminder && (preferences.LastScan is null || preferences.LastScan < DateTimeOffset.Now.AddDays(-30)))
            Action("Se virusscanning", () => Navigate(12));
        if (preferences.RestartReminder && snapshot?.Checks.Any(check => check.Name == "Genstart" && check.Level == Severity.Warning) == true)
            Card("Genstart, når det passer dig", "Gem dit arbejde, og brug Genstart i Windows’ startmenu.", "Warning");
        if (!preferences.HideTips)
        {
            string[] tips = ["Brug Windows Update, når du har tid til en genstart.", "Prøv jævnligt at finde en fil i din sikkerhedskopi.", "Hvis nogen uventet ringer om din pc, så ring selv tilbage til din tekniker."];
            // The tip changes weekly: the index is (day of year / 7) mod 3. Day 20 gives 2, day 50
            // gives 7 mod 3, which is 1.
            var tip = Card("Praktisk tip", tips[(DateTime.Today.DayOfYear / 7) % tips.Length]);
            Action("Skjul tips", () => ChangePreferences(preferences with { HideTips = true }), tip);
        }
    }
}
