/*
 * Builds the window's page content and runs its longer actions: the health check, temp-file
 * cleanup, internet test, report export, tool launchers and the password page. Long work goes
 * through Run with a Progress<WorkStep>, whose reports reach ReportWork to update the feedback
 * text and animate workBar. Each completion callback stores its result in a window field
 * (snapshot, cleanupResult, internetChecks) and then calls Render or Navigate, so the redrawn page
 * reads that field. Page methods only append controls to body in display order through helpers
 * such as Card, ActionCard and AddSurface, and RenderSimple picks the page from the page field.
 * Settings URIs, shell folders and system programs are opened through Start with shell execution.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;

namespace EvvoRio.Tryghed;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Overload with no completion callback, so it fits the plain Action that the "Tjek igen"
    /// button takes.
    /// </summary>
    private void Refresh() => Refresh(null);

    /// <summary>
    /// completed receives the finished snapshot after it is stored in snapshot but before it is
    /// saved and the page is drawn.
    /// </summary>
    private void Refresh(Action<Snapshot>? completed)
    {
        // A Progress<T> made here posts each report to the context it was created on, so
        // ReportWork can touch controls even when health.Read reports from another thread.
        IProgress<WorkStep> progress = new Progress<WorkStep>(ReportWork);
        Run("Starter sundhedstjek …", async token =>
        {
            var result = health.Read(token, progress);
            // The base read's results under these two names are dropped and replaced below by the
            // ExtraChecks versions, so each name appears once in the list.
            var checks = result.Checks.Where(check => check.Name is not ("Windows Update" or "Fysisk diskhelbred")).ToList();
            // The steps go on from where health.Read stops, at 64, 84 and then 100, so the bar
            // only moves forward.
            progress.Report(new WorkStep(64, "Læser Windows' lokale opdateringsdata …"));
            checks.Add(await ExtraChecks.Updates(token));
            progress.Report(new WorkStep(84, "Tjekker de fysiske drevs helbred …"));
            checks.Add(await ExtraChecks.Disks(token));
            progress.Report(new WorkStep(100, "Sundhedstjek gennemført"));
            // The with-expression copies the record and replaces only Checks and Captured.
            // Captured is the time the check finished, not when it started.
            return result with { Checks = checks, Captured = DateTimeOffset.Now };
        }, result =>
        {
            snapshot = result;
            completed?.Invoke(result);
            // Each finished check is saved, which is what builds the history that Reports lists;
            // it is saved before the page is drawn, so Reports lists it at once.
            data.Save(result);
            // A first check started from the simple home page (page 0) moves to the results page
            // 1. In any other case the current page is redrawn in place.
            if (!advanced && page == 0) Navigate(1);
            else Render();
            feedback.Text = "Sundhedstjekket er færdigt.";
            NotifyHealth(result);
            CheckReminders();
        });
    }

    /// <summary>
    /// Adds the cleanup card and, once a cleanup has finished in this session, a card with its
    /// result.
    /// </summary>
    private void TempAction()
    {
        Action("Ryd gamle tempfiler", () =>
        {
            // This is tested at click time, so the cleanup cannot start while another Run
            // operation is recorded in running.
            if (running is not null) { feedback.Text = "Vent på den igangværende handling."; return; }
            // cleanupApproved is a window field, so the user is asked only until they first answer
            // Yes. Answering No leaves it false, and the next press asks again.
            if (!cleanupApproved)
            {
                cleanupApproved = Confirm(
                    "Fjern gamle filer i din egen TEMP-mappe? Kun ulåste filer, som "
                    + "ikke er ændret i syv dage, kan fjernes. Senere tryk i denne session "
                    + "starter oprydningen med det samme.");
                if (!cleanupApproved) return;
            }

            Progress<WorkStep> progress = new(ReportWork);
            // TempCleanup.Run is called directly and its result is wrapped in Task.FromResult to
            // fit the task-returning delegate that Run takes.
            Run("Finder gamle tempfiler …", token => Task.FromResult(TempCleanup.Run(token, progress)),
                result =>
                {
                    cleanupResult = result;
                    feedback.Text = result.Name;
                    Render();
                });
        }, null, true);
        // Runs while the page is being built, not when the button is clicked.
        if (cleanupResult is not null) ShowCheck(cleanupResult);
    }

    private void ReportWork(WorkStep step)
    {
        // Reports that arrive while no operation is recorded in running are dropped, so they
        // cannot overwrite text that was set after the operation.
        if (running is null) return;
        // For example, the step (64, "Læser …") shows "64 % · Læser …".
        feedback.Text = $"{step.Percent:0} % · {step.Label}";
        AnimateValue(workBar, step.Percent);
    }

    private static void AnimateValue(ProgressBar bar, double target)
    {
        // Read before the animation is cleared, so from is the value currently on screen, even
        // partway through an earlier animation.
        double from = bar.Value;
        bar.BeginAnimation(RangeBase.ValueProperty, null);
        // The base value is set to the target first. The animation uses FillBehavior.Stop, so
        // after 280 ms it ends and the bar rests on this value.
        bar.Value = target;
        // When motion is off, or the value does not change, the bar jumps straight to the target.
        if (MotionEnabled && from != target)
            bar.BeginAnimation(RangeBase.ValueProperty, new DoubleAnimation(from, target,
                TimeSpan.FromMilliseconds(280)) { FillBehavior = FillBehavior.Stop,
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }

    private void Reports()
    {
        var history = data.Load();
        // The report button is only offered once a health check has produced a snapshot.
        if (snapshot is null) Text("Kør en sundhedskontrol for at oprette en rapport.");
        else Action("Gennemse og gem sundhedsrapport", Report, null, false);

        if (history.Count == 0) Text("Der er endnu ingen gemte målinger.");
        // Shows the last 30 entries of the loaded history, last one first.
        foreach (var item in history.Reverse().Take(30))
            Card($"{item.Time:g} · {HealthRules.Summary(item.Status)}",
                item.SystemFree is { } free ? DriveStatus.Size(free) + " ledig på Windows-drevet."
                                          : "Lagerplads på Windows-drevet er ukendt.");
    }

    private void Report()
    {
        // The pattern both skips a missing snapshot and binds it to a local variable.
        if (snapshot is not { } current) return;
        // Plain text: a header, the capture time in full date format, the Windows line, the
        // summary, then each check's name and detail, with blocks split by blank lines.
        string report = "EVVORIO TRYGHED · SUNDHEDSRAPPORT\n" +
            $"{current.Captured:f}\n\n{current.Windows}\n{HealthRules.Summary(current.Status)}\n\n" +
            string.Join("\n\n", current.Checks.Select(check => check.Name + "\n" + check.Detail)) +
            "\n\nEvvoRio by Mikkel · kontakt@helpdesk.example";
        // Passing the save callback gives the dialog its "Gem rapport …" button. The file picker
        // opens from inside that still-open dialog.
        Show("Gennemse sundhedsrapport", report, () =>
        {
            SaveFileDialog picker = new() { Filter = "Tekstrapport (*.txt)|*.txt", FileName = "EvvoRio-sundhedsrapport.txt" };
            // ShowDialog returns bool?, and only an explicit true writes the file.
            if (picker.ShowDialog(this) == true)
                Execute(() => { File.WriteAllText(picker.FileName, report); feedback.Text = "Rapporten er gemt. Du kan vedhæfte den manuelt i en e-mail."; });
        });
    }

    /// <summary>
    /// Settings pages open through Link as ms-settings URIs. Programs open through Tool, which
    /// resolves them inside the Windows system directory.
    /// </summary>
    private void Tools()
    {
        Link("Windows Update", "Se efter opdateringer.", "ms-settings:windowsupdate");
        // Device Manager is opened by passing mmc.exe the full path of devmgmt.msc as its
        // argument.
        Tool("Enhedshåndtering", "Se computerens enheder.", "mmc.exe",
            Path.Combine(Environment.SystemDirectory, "devmgmt.msc"));
        Link("Printere og scannere", "Administrér printere.", "ms-settings:printers");
        Link("Lyd og mikrofon", "Vælg højttaler eller mikrofon.", "ms-settings:sound");
        Link("Skærmindstillinger", "Justér skærm og skalering.", "ms-settings:display");
        Link("Installerede apps", "Se og administrér installerede programmer.", "ms-settings:appsfeatures");
        Tool("Systemgendannelse", "Åbn Windows' egen guide til gendannelse.", "rstrui.exe");
        Link("Windows Backup", "Gennemgå sikkerhedskopiering.", "ms-settings:backup");
        Tool("Hukommelsesdiagnosticering",
             "Windows spørger, hvornår computeren må genstarte. Gem dit arbejde først.", "MdSched.exe");
        Link("Lager og drev", "Gennemgå lagerindstillingerne. Drevets helbred kan være tilgængeligt under drevets egenskaber.", "ms-settings:storagesense");
    }

    private void Support(bool compact) => CompactSupport();

    private static string? Https(string value) =>
        Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeHttps &&
        uri.UserInfo.Length == 0 && uri.Host.Length > 0 ? uri.AbsoluteUri : null;

    private void BrowseDownloads() => Execute(() => Start("shell:Downloads"));

    private void Link(string title, string detail, string uri) =>
        ActionCard(title, detail, () => Open(uri));

    /// <summary>
    /// file is joined to Environment.SystemDirectory, so these cards start programs from that
    /// directory only. Arguments are passed separately, not as one command string.
    /// </summary>
    private void Tool(string title, string detail, string file, params string[] args) =>
        ActionCard(title, detail, () => Execute(() =>
            Start(Path.Combine(Environment.SystemDirectory, file), args)));

    private void Open(string uri)
    {
        Execute(() => Start(uri));
    }

    /// <summary>
    /// Shell execution lets target be an executable, an ms-settings URI or a shell: folder.
    /// Process.Start may return null when no new process is started, and the ?. handles that.
    /// Dispose releases the handle without waiting for the process.
    /// </summary>
    private static void Start(string target, params string[] arguments)
    {
        ProcessStartInfo start = new(target) { UseShellExecute = true };
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        Process.Start(start)?.Dispose();
    }

    /// <summary>
    /// No is the default button, so pressing Enter declines. Only an explicit Yes returns true.
    /// </summary>
    private bool Confirm(string detail) =>
        MessageBox.Show(this, detail, "Bekræft handling", MessageBoxButton.YesNo, MessageBoxImage.Question,
                        MessageBoxResult.No)
        == MessageBoxResult.Yes;

    private void Show(string title, string content, Action? save = null)
    {
        DockPanel panel = new() { Margin = new Thickness(18) };
        WrapPanel buttons = new();
        // The button row is docked to the bottom and added before the text box, so the text box,
        // as the last child, fills the remaining space.
        DockPanel.SetDock(buttons, Dock.Bottom);
        panel.Children.Add(buttons);
        Window window = new() { Owner = this, Title = title, Content = panel, Width = 600,
                                Height = 520, FontSize = FontSize,
                                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                ShowInTaskbar = false };
        // Resource references let the dialog follow later changes to the theme brushes.
        window.SetResourceReference(Control.BackgroundProperty, "Canvas");
        window.SetResourceReference(Control.ForegroundProperty, "Ink");
        if (save is not null) Action("Gem rapport …", save, buttons, false);
        Action("Luk", window.Close, buttons, false);
        TextBox box = new() { Text = content, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
                              VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                              Padding = new Thickness(10) };
        box.SetResourceReference(Control.ForegroundProperty, "Ink");
        box.SetResourceReference(Control.BackgroundProperty, "CardSurface");
        AutomationProperties.SetName(box, title);
        panel.Children.Add(box);
        window.ShowDialog();
    }

    /// <summary>
    /// Returns the inner StackPanel, which AddSurface wraps in a Border and appends to body.
    /// Callers can add more children to it, or reach the Border through Parent.
    /// </summary>
    private StackPanel Card(string title, string content, string heading = "Ink")
    {
        StackPanel panel = new();
        TextBlock first = Label(title, 19, true);
        first.SetResourceReference(Control.ForegroundProperty, heading);
        panel.Children.Add(first);
        TextBlock second = Label(content, 16);
        second.SetResourceReference(Control.ForegroundProperty, "Muted");
        panel.Children.Add(second);
        AddSurface(panel, "CardSurface", new Thickness(16, 7, 16, 7));
        return panel;
    }

    /// <summary>
    /// When no icon is given, the current page index picks the glyph. Simple mode gets slightly
    /// shorter tiles than advanced mode.
    /// </summary>
    private void ActionCard(string title, string detail, Action handler, int? icon = null, string tone = "Accent")
    {
        Button card = Tile(title, detail, icon ?? page, tone, handler);
        card.MinHeight = advanced ? 68 : 62;
        card.Margin = new Thickness(0, 0, 0, 8);
        body.Children.Add(card);
    }

    /// <summary>
    /// Layout: the glyph box is docked left and the arrow right, and the text stack, added last,
    /// fills the middle.
    /// </summary>
    private static Button Tile(string title, string detail, int index, string tone, Action handler)
    {
        DockPanel layout = new();
        Border container = new() { Child = Glyph(index, tone, 17), Width = 34, Height = 34,
                                   CornerRadius = new CornerRadius(8),
                                   BorderThickness = new Thickness(1),
                                   Margin = new Thickness(0, 0, 11, 0),
                                   VerticalAlignment = VerticalAlignment.Center };
        container.SetResourceReference(Control.BorderBrushProperty, tone);
        DockPanel.SetDock(container, Dock.Left);
        layout.Children.Add(container);
        TextBlock arrow = new() { Text = "›", FontSize = 23, Margin = new Thickness(8, 0, 0, 0),
                                  VerticalAlignment = VerticalAlignment.Center };
        arrow.SetResourceReference(Control.ForegroundProperty, "Accent");
        DockPanel.SetDock(arrow, Dock.Right);
        layout.Children.Add(arrow);
        StackPanel text = new();
        TextBlock heading = Label(title, 16, true);
        heading.Margin = new Thickness(0, 0, 0, 3);
        TextBlock desc = Label(detail, 14);
        desc.FontWeight = FontWeights.Normal;
        desc.Margin = new Thickness(0);
        desc.SetResourceReference(Control.ForegroundProperty, "Muted");
        text.Children.Add(heading);
        text.Children.Add(desc);
        layout.Children.Add(text);
        Button wrapper = CreateButton(title, handler, false);
        wrapper.Content = layout;
        wrapper.HorizontalAlignment = HorizontalAlignment.Stretch;
        wrapper.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        wrapper.SetResourceReference(Control.BackgroundProperty, "CardSurface");
        // The detail text is also set as automation help text, so it is exposed beside the
        // button's name.
        AutomationProperties.SetHelpText(wrapper, detail);
        return wrapper;
    }

    private void AddSurface(Panel panel, string brush, Thickness padding)
    {
        Border surface = new() { Child = panel, Padding = padding, Margin = new Thickness(0, 0, 0, 9),
                                 CornerRadius = new CornerRadius(16), BorderThickness = new Thickness(1) };
        surface.SetResourceReference(Control.BorderBrushProperty, "Line");
        surface.SetResourceReference(Control.BackgroundProperty, brush);
        body.Children.Add(surface);
    }

    /// <summary>
    /// Pages 1, 3, 4, 9 and 11 are results, free space, internet, support and passwords. Any other
    /// page value falls back to the home dashboard.
    /// </summary>
    private void RenderSimple()
    {
        switch (page)
        {
            case 1:
                Text("Sådan har din computer det", 34, true);
                HealthSummary(true);
                Action("Tjek igen", Refresh, null, true);
                break;
            case 3:
                Text("Frigør plads", 34, true);
                Text("Windows viser, hvad der fylder. Du vælger selv, om noget skal fjernes.");
                // The system drive is the drive whose Name matches the root of the system
                // directory, such as "C:\", compared without regard to case. The meter is only
                // drawn when that drive is found and its Total is above zero.
                DriveStatus? system = snapshot?.Drives.FirstOrDefault(drive =>
                    string.Equals(drive.Name, Path.GetPathRoot(Environment.SystemDirectory),
                                  StringComparison.OrdinalIgnoreCase));
                if (system is not null && system.Total > 0) StorageMeter(system);
                TempAction();
                Link("Åbn lagerindstillinger", "Se ledig plads og forslag til oprydning.",
                           "ms-settings:storagesense");
                ActionCard("Se mine hentede filer", "Gennemgå filer i din Downloads-mappe.", BrowseDownloads, 3, "Violet");
                break;
            case 4:
                Text("Virker mit internet?", 34, true);
                Card("Tre hurtige kontroller", "Vi tjekker din lokale forbindelse, opslag af en webadresse og svar fra Google.", "Accent");
                Action("Test mit internet", TestInternet, null, true);
                InternetResults();
                Link("Åbn netværksindstillinger", "Se, hvilket netværk du er forbundet til.", "ms-settings:network-status");
                break;
            case 9:
                Support(false);
                Link("Åbn tekststørrelse", "Gør teksten større, hvis du har svært ved at læse den.",
                     "ms-settings:easeofaccess-display");
                break;
            case 11:
                PasswordPage();
                break;
            default:
                SimpleHome();
                break;
        }
    }

    private void PasswordPage()
    {
        Text("Adgangskoder", 34, true);
        Text("Dine loginoplysninger krypteres og gemmes på denne Windows-konto. Behold en sikker kopi, hvis du skal skifte computer eller nulstille Windows.");
        // The vault is loaded again on every render. items is the list as of this render, and each
        // save builds on it before SaveVault redraws the page.
        Vault vault = new(data.Root);
        IReadOnlyList<Credential> items;
        // On a read or decryption failure, only a warning card is shown and the rest of the page
        // is skipped.
        try { items = vault.Load(); }
        catch (Exception ex) when (Recoverable(ex) || ex is CryptographicException)
        { Card("Adgangskoderne kunne ikke åbnes", "Brug den samme Windows-konto, som gemte dem, eller kontakt EvvoRio.", "Warning"); return; }

        StackPanel saved = Card("Mine gemte login", $"{items.Count} gemte login på denne Windows-konto.");
        WrapPanel saveTools = new();
        saved.Children.Add(saveTools);
        StackPanel form = Card("Tilføj login", "Udfyld de tre felter, og vælg Gem.");
        // The form's surrounding Border stays hidden until "Tilføj login" or Redigér makes it
        // visible.
        Border surface = (Border)form.Parent;
        surface.Visibility = Visibility.Collapsed;
        Action("Tilføj login", () => surface.Visibility = Visibility.Visible, saveTools, true);
        Action("Gem krypteret backup", () => VaultBackup(vault, items, false), saveTools, false);
        Action("Gendan backup", () => VaultBackup(vault, items, true), saveTools, false);
        TextBox search = new() { MinHeight = 34, Padding = new Thickness(7) };
        AutomationProperties.SetName(search, "Søg efter sted eller brugernavn");
        saved.Children.Add(Label("Søg efter sted eller brugernavn", 15, true));
        saved.Children.Add(search);
        // Filled by the loop further down. The search handler reads it when the user types.
        List<(Border Row, Credential Item)> rows = [];
        search.TextChanged += (_, _) =>
        {
            // An empty search term matches everything, because Contains("") is true, so clearing
            // the box shows every row again.
            string term = search.Text.Trim();
            foreach (var row in rows)
                row.Row.Visibility = row.Item.Site.Contains(term, StringComparison.CurrentCultureIgnoreCase) ||
                    row.Item.User.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                        ? Visibility.Visible : Visibility.Collapsed;
        };
        TextBox site = new() { MaxLength = 160, MinHeight = 35 };
        TextBox user = new() { MaxLength = 300, MinHeight = 35 };
        TextBox password = new() { MaxLength = 1024, MinHeight = 35 };
        foreach (var (label, control) in new (string, Control)[] {
            ("Sted, f.eks. Facebook", site), ("Brugernavn", user), ("Adgangskode", password) })
        {
            form.Children.Add(Label(label, 15, true));
            control.Margin = new Thickness(0, 0, 0, 8);
            control.Padding = new Thickness(8);
            control.SetResourceReference(Control.BackgroundProperty, "Canvas");
            control.SetResourceReference(Control.ForegroundProperty, "Ink");
            AutomationProperties.SetName(control, label);
            form.Children.Add(control);
        }
        // Shared by the closures below. While it is null, saving adds a new login with a fresh
        // Guid.
        Credential? editing = null;
        Action("Gem adgangskode", () =>
        {
            if (string.IsNullOrWhiteSpace(site.Text) || string.IsNullOrWhiteSpace(user.Text) || password.Text.Length == 0)
            { feedback.Text = "Udfyld sted, brugernavn og adgangskode."; return; }
            // Removes the entry with the edited Id and appends the form's values under that same
            // Id. A new login is compared against Guid.Empty, so nothing is removed for it.
            IEnumerable<Credential> updated = items.Where(saved => saved.Id != (editing?.Id ?? Guid.Empty))
                .Append(new Credential(editing?.Id ?? Guid.NewGuid(), site.Text.Trim(), user.Text.Trim(), password.Text));
            // The password field is only cleared when the save succeeds, so a failed save keeps
            // what was typed.
            if (SaveVault(vault, updated.ToArray())) password.Clear();
        }, form, true);
        Action("Lav stærk adgangskode", () =>
        {
            // Fills in 24 characters, each picked by RandomNumberGenerator.GetString from the
            // listed alphabet.
            password.Text = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789!@#%-_", 24);
            feedback.Text = "En ny adgangskode er udfyldt i adgangskodefeltet.";
        }, form, false);
        if (items.Count == 0) Text("Tilføj dit første login for at finde det igen her.");
        foreach (Credential item in items.OrderBy(credential => credential.Site, StringComparer.CurrentCultureIgnoreCase))
        {
            // The item counts itself, so more than one exact (ordinal) match means another login
            // uses the same password.
            bool reused = items.Count(other => other.Password == item.Password) > 1;
            StackPanel row = Card(item.Site, reused ? item.User + " · Adgangskoden er genbrugt" : item.User);
            rows.Add(((Border)row.Parent, item));
            WrapPanel tools = new();
            row.Children.Add(tools);
            Action("Vis adgangskode", async () =>
            {
                // After the sign-in prompt has been awaited, page and IsLoaded are checked again,
                // because the user may have left the page or closed the window in the meantime.
                if (await ConfirmWindowsSignInAsync() && page == 11 && IsLoaded) RevealCredential(item);
            }, tools, false);
            Action("Redigér", async () =>
            {
                if (!await ConfirmWindowsSignInAsync() || page != 11 || !IsLoaded) return;
                editing = item;
                surface.Visibility = Visibility.Visible;
                site.Text = item.Site;
                user.Text = item.User;
                password.Text = item.Password;
                feedback.Text = "Redigerer " + item.Site + ". Vælg Gem adgangskode for at opdatere.";
                scroll.ScrollToTop();
                site.Focus();
            }, tools, false);
            Action("Slet", () =>
            {
                if (Confirm("Slet den gemte adgangskode til " + item.Site + "?"))
                    SaveVault(vault, items.Where(saved => saved.Id != item.Id).ToArray());
            }, tools, false);
        }
    }

    /// <summary>
    /// Returns whether the save succeeded. On success, Render rebuilds the page, which reloads the
    /// vault from disk.
    /// </summary>
    private bool SaveVault(Vault vault, IReadOnlyList<Credential> items)
    {
        try { vault.Save(items); feedback.Text = "Ændringen er gemt."; Render(); return true; }
        catch (Exception ex) when (Recoverable(ex) || ex is CryptographicException)
        { feedback.Text = "Ændringen kunne ikke gemmes. Dine tidligere oplysninger er bevaret, hvis filen stadig er tilgængelig."; return false; }
    }

    private void SimpleHome() => StudioDashboard();

    private void TestInternet()
    {
        var progress = new Progress<WorkStep>(ReportWork);
        Run("Starter internettesten …",
            token => InternetOverview.Run(token, progress),
            results =>
            {
                // The results and test time are kept in fields so that InternetResults can draw
                // them on this and later renders.
                internetChecks = results;
                internetTested = DateTimeOffset.Now;
                feedback.Text = "Internettesten er færdig.";
                Render();
            });
    }
}
