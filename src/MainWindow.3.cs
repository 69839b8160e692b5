/*
 * Builds the window's page content from health and internet check results, and starts the program.
 * Health summaries, score cards and per-check cards are stacked into the shared `body` panel
 * through the `Label`, `Card` and `Action` helpers. Colours are bound by resource key, so
 * `ApplyPalette` can restyle existing elements later. `Run` allows one cancellable background
 * operation at a time, reporting through `feedback`, `cancel` and `workBar`. `Main` sets the
 * Danish culture and allows a single running instance, which a second launch can wake through a
 * named event.
 */
using System.Net;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Windows.Threading;

namespace EvvoRio.Tryghed;

internal sealed partial class MainWindow : Window
{
    private void InternetResults()
    {
        // Nothing is rendered until a test has stored a timestamp; `internetChecks` is assumed set
        // whenever `internetTested` is.
        if (internetTested is null) return;
        Text($"Senest testet {internetTested.Value:g}", 14);
        foreach (var check in internetChecks!) ShowCheck(check);
        // The help button appears only when at least one check is not Good, including checks whose
        // level is Unknown.
        if (internetChecks.Any(check => check.Level != Severity.Good)) Action("Få hjælp af Fennotra", () => Navigate(9));
    }

    private void HealthSummary(bool withDetails)
    {
        if (snapshot is null)
        {
            Card("Klar til dit første tjek", "Appen gennemgår blandt andet plads og beskyttelse.", "Accent");
            return;
        }
        var summary = HealthRules.Overview(snapshot.Checks);
        // If the overall level is Unknown but some checks answered, the card is tinted Cyan
        // instead of Muted; e.g. 5 checks with 2 unknown gives Cyan, while 5 of 5 unknown falls
        // through to `Tone(Unknown)`, which is "Muted".
        var tone = summary.Level == Severity.Unknown && summary.UnknownCount < snapshot.Checks.Count ? "Cyan" : Tone(summary.Level);
        var score = ScoreCard(snapshot, summary.Title, $"{summary.Detail} Senest tjekket {snapshot.Captured:g}.", tone);
        var chips = new WrapPanel { Margin = new Thickness(0, 2, 0, 7) };
        var levels = new[]
        {
            (Severity.Good, "i orden"),
            (Severity.Warning, "se nærmere"),
            (Severity.Critical, "kræver handling"),
            (Severity.Unknown, "uden svar")
        };
        // Chips follow the fixed order of `levels`, and a level with zero matching checks gets no
        // chip.
        foreach (var (level, label) in levels)
        {
            var count = snapshot.Checks.Count(check => check.Level == level);
            if (count == 0) continue;
            var chip = Label($"{count} {label}", 14, true);
            chip.SetResourceReference(Control.ForegroundProperty, Tone(level));
            var border = new Border
            {
                Child = chip,
                CornerRadius = new CornerRadius(10),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(9, 0, 9, 0),
                Margin = new Thickness(0, 0, 7, 5)
            };
            // Border and text colours are bound by resource key rather than copied, so a later
            // palette change recolours existing chips.
            border.SetResourceReference(Control.BorderBrushProperty, Tone(level));
            chips.Children.Add(border);
        }
        // When no chips are made, the empty panel is left out so it adds no blank margin to the
        // card.
        if (chips.Children.Count > 0) score.Children.Add(chips);

        // The compact form stops after a single button to the details page.
        if (!withDetails)
        {
            Action("Se, hvad vi fandt", () => Navigate(1), score);
            return;
        }
        // Unknown checks are left out here and grouped into the single "could not check" card
        // below.
        foreach (var check in snapshot.Checks.Where(check => check.Level != Severity.Unknown)) ShowCheck(check);
        if (summary.UnknownCount > 0)
        {
            var unknown = Card("Det kunne appen ikke tjekke", string.Join(", ", snapshot.Checks.Where(check => check.Level == Severity.Unknown).Select(check => check.Name)), "Muted");
            var unknownChecks = snapshot.Checks.Where(check => check.Level == Severity.Unknown).Select(check => check.Name).ToHashSet();
            // Shortcut buttons depend on exact check names, so renaming a check removes its button
            // without any error.
            if (unknownChecks.Contains("Windows Update"))
                Action("Åbn Windows Update", () => Open("ms-settings:windowsupdate"), unknown);
            if (unknownChecks.Contains("Fysisk diskhelbred"))
                Action("Åbn Windows' lagerindstillinger", () => Open("ms-settings:storagesense"), unknown);
            if (unknownChecks.Contains("Antivirus") || unknownChecks.Contains("Windows Firewall"))
                Action("Åbn Windows Sikkerhed", () => Open("windowsdefender:"), unknown);
        }
        if (snapshot.Checks.Any(check => check.Name == "Genstart" && check.Level == Severity.Warning))
            Card("Genstart, når det passer dig", "Gem dit arbejde først. Brug derefter Genstart i Windows' Start-menu.", "Warning");
        // Storage checks are matched by an ordinal name prefix because there can be one per drive.
        if (snapshot.Checks.Any(check => check.Name.StartsWith("Lager på", StringComparison.Ordinal) && check.Level is Severity.Warning or Severity.Critical))
            Action("Se, hvordan du kan frigøre plads", () => Navigate(3));
    }

    private StackPanel ScoreCard(Snapshot current, string title, string detail, string color)
    {
        // A null score means too few answers; that case uses the fallback card built from the
        // caller's title and colour.
        if (HealthRules.Score(current.Checks) is { } score)
        {
            // Thresholds are inclusive: 80 gives "God" with tone Good, 75 is still Good, 60 gives
            // Warning, and 40 gives Critical.
            var (face, rating, tone) = score switch
            {
                >= 75 => ("☺", "God", "Good"),
                >= 50 => ("☻", "Middel", "Warning"),
                _ => ("☹", "Kontakt EvvoRio", "Critical")
            };
            var result = Card($"{face}  {rating}", detail, tone);
            // The ring is inserted at index 0 so it sits above the card's title.
            result.Children.Insert(0, ScoreRing(score, tone));
            // The meter starts at 0 and is animated up to the score only once it is loaded into
            // the visual tree.
            var meter = new ProgressBar { Value = 0, Maximum = 100, Height = 10, Margin = new Thickness(0, 7, 0, 8) };
            meter.SetResourceReference(Control.ForegroundProperty, tone);
            AutomationProperties.SetName(meter, $"Sundhedsscore {score} procent");
            result.Children.Add(meter);
            meter.Loaded += (_, _) => AnimateValue(meter, score);
            // The contact button is added for every score under 75, i.e. for both the Warning and
            // Critical bands.
            if (score < 75) Action("Kontakt Fennotra hos EvvoRio", ContactEvvoRio, result, true);
            return result;
        }
        var fallback = Card(title, detail + " Der er for få svar til at vise en sundhedsscore.", color);
        if (current.Checks.Any(check => check.Level is Severity.Warning or Severity.Critical))
            Action("Kontakt Fennotra hos EvvoRio", ContactEvvoRio, fallback, true);
        return fallback;
    }

    private void ContactEvvoRio() => OpenContactDraft("EvvoRio Tryghed - Jeg har brug for hjælp");

    private void OpenContactDraft(string subject, string? content = null) => Execute(() =>
    {
        string recipient = data.Contact.Email;
        // The stored address is used only if it parses and the parsed address equals the raw
        // string exactly; otherwise a fixed fallback address is used.
        string safeRecipient = MailAddress.TryCreate(recipient, out var parsed) && parsed.Address == recipient ? recipient : "kontakt@helpdesk.example";
        // The body parameter is left out entirely when there is no content, so the draft has only
        // a subject.
        string body = content is null ? "" : "&body=" + Uri.EscapeDataString(content);
        // `EscapeDataString` turns "@" into "%40", so it is put back to keep the address readable
        // in the mailto link.
        Start($"mailto:{Uri.EscapeDataString(safeRecipient).Replace("%40", "@")}?" +
              $"subject={Uri.EscapeDataString(subject)}{body}");
    });

    private void PreviewContactReport()
    {
        if (snapshot is null) return;
        // One line per check in the form "Name: Label" follows a header with the capture time and
        // score label.
        string report = $"EvvoRio Tryghed · {snapshot.Captured:g}\nSundhed: {ScoreLabel(snapshot)}\n\n" + string.Join("\n", snapshot.Checks.Select(check => $"{check.Name}: {check.Label}"));
        // The draft opens only after the user has seen and confirmed the full report text.
        if (Confirm("Vil du åbne en mailkladde med følgende resumé?\n\n" + report)) OpenContactDraft("EvvoRio Tryghed - Sundhedsrapport", report);
    }

    private void StorageMeter(DriveStatus drive)
    {
        var check = drive.Inspect();
        var card = Card("Ledig plads på Windows-drevet", check.Detail, Tone(check.Level));
        // The meter shows space in use, not free space: 23 percent free gives a value of 77.
        var meter = new ProgressBar { Minimum = 0, Maximum = 100, Value = 100 - drive.PercentFree, Height = 9, Margin = new Thickness(0, 5, 0, 8) };
        meter.SetResourceReference(Control.ForegroundProperty, Tone(check.Level));
        AutomationProperties.SetName(meter, "Andel af pladsen i brug");
        card.Children.Add(meter);
    }

    private void ShowCheck(Check check)
    {
        // An uptime warning is shown with the Critical tone and a restart heading instead of the
        // usual Warning marker.
        if (check.Name == "Oppetid siden genstart" && check.Level == Severity.Warning)
        {
            Card("●  Tid til genstart · " + check.Name, check.Detail, "Critical");
            return;
        }
        // Any level other than Good, Warning or Critical, including Unknown, gets the "could not
        // be confirmed" marker.
        string mark = check.Level switch
        {
            Severity.Good => "●  I orden",
            Severity.Warning => "▲  Se nærmere",
            Severity.Critical => "◆  Kræver opmærksomhed",
            _ => "○  Kunne ikke bekræftes"
        };
        Card(mark + " · " + check.Name, check.Detail, Tone(check.Level));
    }

    private void Dashboard()
    {
        StudioDashboard();
    }

    private void PageHeader()
    {
        // `page` indexes `Pages`, so it must be within the array's bounds.
        var title = Label(Pages[page], 32, true);
        title.Margin = new Thickness(0, 6, 0, 14);
        body.Children.Add(title);
    }

    private void Section(string title)
    {
        var label = Label(title, 20, true);
        label.Margin = new Thickness(0, 9, 0, 9);
        body.Children.Add(label);
    }

    private void AnimatePage()
    {
        // Passing null removes any running animation, so the page appears at once at full opacity
        // with no offset.
        if (!MotionEnabled)
        {
            body.BeginAnimation(OpacityProperty, null);
            pageMotion.BeginAnimation(TranslateTransform.YProperty, null);
            return;
        }
        var quick = TimeSpan.FromMilliseconds(190);
        // `FillBehavior.Stop` hands the properties back to their unanimated values when the
        // animation ends, and `SnapshotAndReplace` restarts smoothly from the current value if the
        // page changes mid-animation.
        body.BeginAnimation(OpacityProperty, new DoubleAnimation(0.90, 1, quick) { FillBehavior = FillBehavior.Stop }, HandoffBehavior.SnapshotAndReplace);
        pageMotion.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(7, 0, quick) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }, FillBehavior = FillBehavior.Stop }, HandoffBehavior.SnapshotAndReplace);
    }

    /// <summary>
    /// Maps a severity to a palette resource key; Unknown and any other value map to "Muted".
    /// </summary>
    private static string Tone(Severity value) => value switch { Severity.Good => "Good", Severity.Warning => "Warning", Severity.Critical => "Critical", _ => "Muted" };

    private void Text(string value, double size = 16, bool bold = false) => body.Children.Add(Label(value, size, bold));

    /// <summary>
    /// With `largeText` on, every size is scaled by 1.16, so a 20-point section heading becomes
    /// 23.2.
    /// </summary>
    private static TextBlock Label(string value, double size, bool bold = false) => new()
    {
        Text = value,
        FontSize = largeText ? size * 1.16 : size,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 4, 0, 7)
    };

    /// <summary>
    /// Buttons go into `body` unless a card or other panel is given.
    /// </summary>
    private void Action(string label, Action handler, Panel? parent = null, bool primary = false) =>
        (parent ?? body).Children.Add(CreateButton(label, handler, primary));

    private static Button CreateButton(string label, Action? handler, bool primary = false)
    {
        var result = new MotionButton
        {
            Content = new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap },
            MinHeight = 44,
            Padding = new Thickness(15, 8, 15, 8),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 2, 8, 9)
        };
        // The style and colours are resource references, so they follow palette changes after the
        // button is created.
        result.SetResourceReference(FrameworkElement.StyleProperty, "EvvoRioButton");
        if (primary)
        {
            result.SetResourceReference(Control.BackgroundProperty, "Primary");
            result.SetResourceReference(Control.ForegroundProperty, "PrimaryInk");
        }
        AutomationProperties.SetName(result, label);
        // A null handler leaves a button that does nothing when clicked.
        if (handler is not null) result.Click += (_, _) => handler();
        return result;
    }

    /// <summary>
    /// Only exceptions accepted by `Recoverable` become a message with the HRESULT as eight hex
    /// digits; any other exception propagates.
    /// </summary>
    private void Execute(Action action)
    {
        try { action(); }
        catch (Exception error) when (Recoverable(error)) { feedback.Text = $"Handlingen kunne ikke udføres. Teknisk kode: 0x{error.HResult:X8}"; }
    }

    private void Run(string label, Func<CancellationToken, Task<string>> operation) =>
        Run(label, operation, result => { feedback.Text = "Handlingen er afsluttet."; Show("Resultat", result); });

    /// <summary>
    /// Runs `operation` on the thread pool; code after the await, including `done`, runs back on
    /// the UI thread that called it.
    /// </summary>
    private async void Run<T>(string label, Func<CancellationToken, Task<T>> operation, Action<T> done, bool determinate = false, bool showPartial = false)
    {
        // A second request while one is running is refused with a message, not queued.
        if (running is not null) { feedback.Text = "Der er allerede en handling i gang."; return; }
        using var source = new CancellationTokenSource();
        running = source;
        feedback.Text = label;
        cancel.Visibility = Visibility.Visible;
        AnimateValue(workBar, 0);
        // The bar spins only for non-determinate work with motion on; with motion off such work
        // hides the bar entirely.
        workBar.IsIndeterminate = !determinate && MotionEnabled;
        workBar.Visibility = !determinate && !MotionEnabled ? Visibility.Collapsed : Visibility.Visible;
        try
        {
            // Passing the token to `Task.Run` as well means a cancel before the work starts skips
            // it altogether.
            var result = await Task.Run(() => operation(source.Token), source.Token);
            // With `showPartial`, a result returned after cancellation is still handed to `done`;
            // otherwise it is dropped as cancelled.
            if (!showPartial) source.Token.ThrowIfCancellationRequested();
            done(result);
        }
        catch (OperationCanceledException) { feedback.Text = "Handlingen er annulleret."; }
        catch (Exception error) when (Recoverable(error))
        {
            feedback.Text = $"Handlingen kunne ikke færdiggøres. Teknisk kode: 0x{error.HResult:X8}";
        }
        finally
        {
            // Clearing `running` in `finally` re-enables new operations whether the work
            // succeeded, was cancelled or failed.
            running = null;
            workBar.IsIndeterminate = false;
            workBar.Visibility = Visibility.Collapsed;
            cancel.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// This list decides which failures `Execute` and `Run` show as a message instead of letting
    /// them propagate.
    /// </summary>
    private static bool Recoverable(Exception error) => error is IOException or UnauthorizedAccessException or Win32Exception
        or FormatException or InvalidOperationException or NotSupportedException or JsonException or ExternalException;

    /// <summary>
    /// A new bitmap is loaded from the assembly's embedded resources on each call.
    /// </summary>
    private static ImageSource BrandLogo() => new BitmapImage(new Uri("pack://application:,,,/EvvoRio.Tryghed.App;component/Assets/EvvoRio.png"));

    private static void ApplyPalette()
    {
        // Each entry holds a resource key, its dark and light colours, and the system brush used
        // in high-contrast mode.
        foreach (var (key, dark, light, contrast) in new[]
        {
            ("Canvas", "#0B1320", "#F1F5FA", SystemColors.WindowBrush),
            ("HeaderSurface", "#121F30", "#FFFFFF", SystemColors.WindowBrush),
            ("PortraitHalo", "#75D8F0", "#75D8F0", SystemColors.WindowBrush),
            ("HeroButton", "#1A3860", "#1A3860", SystemColors.HighlightBrush),
            ("CardSurface", "#152235", "#FFFFFF", SystemColors.WindowBrush),
            ("Line", "#2D425A", "#BDCDDF", SystemColors.WindowTextBrush),
            ("ScrollThumb", "#657E96", "#617B94", SystemColors.ControlTextBrush),
            ("Ink", "#F5F8FC", "#17283B", SystemColors.WindowTextBrush),
            ("Muted", "#BCCBDD", "#425971", SystemColors.WindowTextBrush),
            ("ButtonSurface", "#20334D", "#FFFFFF", SystemColors.ControlBrush),
            ("Primary", "#75C9F2", "#195B93", SystemColors.HighlightBrush),
            ("PrimaryInk", "#101F31", "#FFFFFF", SystemColors.HighlightTextBrush),
            ("Accent", "#75BFFF", "#2167A3", SystemColors.HighlightBrush),
            ("FocusInk", "#F5F8FC", "#18344F", SystemColors.WindowTextBrush),
            ("Hero", "#246BA8", "#246BA8", SystemColors.HighlightBrush),
            ("HeroInk", "#FFFFFF", "#FFFFFF", SystemColors.HighlightTextBrush),
            ("Sidebar", "#101C2E", "#172638", SystemColors.WindowBrush),
            ("SidebarHover", "#253647", "#253647", SystemColors.ControlBrush),
            ("SidebarSelected", "#235883", "#235883", SystemColors.HighlightBrush),
            ("SidebarInk", "#E9F2FC", "#E9F2FC", SystemColors.WindowTextBrush),
            ("SidebarSelectedInk", "#FFFFFF", "#FFFFFF", SystemColors.HighlightTextBrush),
            ("BrandBlue", "#61B2F4", "#61B2F4", SystemColors.WindowTextBrush),
            ("Cyan", "#6EDBE8", "#0B6673", SystemColors.WindowTextBrush),
            ("Violet", "#C0A8FF", "#6444A1", SystemColors.WindowTextBrush),
            ("Good", "#80D6B1", "#166044", SystemColors.WindowTextBrush),
            ("Warning", "#FFD484", "#754B00", SystemColors.WindowTextBrush),
            ("Critical", "#FFA8A8", "#9A2525", SystemColors.WindowTextBrush)
        })
        {
            // In high-contrast mode the theme choice is ignored and system brushes are used for
            // every key.
            var brush = SystemParameters.HighContrast
                ? contrast
                : new SolidColorBrush((Color)ColorConverter.ConvertFromString(lightTheme ? light : dark));
            // Replacing the resource updates every element bound to this key through
            // `SetResourceReference`.
            Application.Current.Resources[key] = brush;
        }
        // Outside high contrast, the solid "Hero" colour set above is replaced by a frozen
        // gradient.
        if (!SystemParameters.HighContrast)
        {
            var heroBrush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(1, 0.7)
            };
            heroBrush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#142749"), 0));
            heroBrush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#224E7F"), 0.64));
            heroBrush.GradientStops.Add(new GradientStop((Color)ColorConverter.ConvertFromString("#1A7B91"), 1));
            heroBrush.Freeze();
            Application.Current.Resources["Hero"] = heroBrush;
        }
    }

    [STAThread]
    public static void Main()
    {
        // The Danish culture controls the `:g` date formats and number formatting shown throughout
        // the UI.
        Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.GetCultureInfo("da-DK");
        Thread.CurrentThread.CurrentUICulture = System.Globalization.CultureInfo.GetCultureInfo("da-DK");
        bool firstInstance;
        // The mutex is requested as initially owned and kept alive by `using` until `Main`
        // returns, so it marks the running instance for the whole session.
        using var singleInstance = new Mutex(true, @"Local\EvvoRio.Tryghed.0.1", out firstInstance);
        bool notificationRequested = Environment.GetCommandLineArgs().Contains("--notification", StringComparer.Ordinal);
        using var notificationRequest = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\EvvoRio.Tryghed.Notification");
        if (!firstInstance)
        {
            // A second launch with `--notification` only signals the event so the first instance
            // can bring its window forward, then exits.
            if (notificationRequested) { notificationRequest.Set(); return; }
            MessageBox.Show("EvvoRio Tryghed er allerede åbent.", "EvvoRio Tryghed");
            return;
        }
        // Registration happens only in the first instance, before any window is created.
        DesktopAlerts.RegisterProcess();
        var app = new Application();
        app.Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("pack://application:,,,/EvvoRio.Tryghed.App;component/BrandStyles.xaml")
        });
        // The palette must be applied after the style dictionary is merged and before the window
        // is built, so the keys exist when elements look them up.
        ApplyPalette();
        SystemParameters.StaticPropertyChanged += (_, args) =>
        {
            // Palette changes are marshalled onto the application's dispatcher thread, where the
            // resources live.
            if (args.PropertyName == "HighContrast") app.Dispatcher.Invoke(ApplyPalette);
        };
        var window = new MainWindow(new WindowsHealth(), new LocalData());
        // The wait repeats for every signal, and the callback runs on a pool thread, so window
        // work is posted to the window's dispatcher.
        var registration = ThreadPool.RegisterWaitForSingleObject(notificationRequest, (_, _) => window.Dispatcher.BeginInvoke(() =>
        {
            // Signals that arrive before the window has loaded are ignored.
            if (!window.IsLoaded) return;
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.Activate();
        }), null, Timeout.Infinite, false);
        // The wait registration is removed after the message loop ends, even if `Run` throws.
        try { app.Run(window); }
        finally { registration.Unregister(null); }
    }

    private void DefenderPage()
    {
        CompactDefender();
    }
}
