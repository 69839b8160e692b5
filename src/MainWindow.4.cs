/*
 * Builds several pages and modal dialogs of the main window: starting a security scan, recording
 * and exporting service visits, a tools page, revealing a saved password, encrypted backup and
 * restore of credentials, shortcut icons, and marking up a screenshot. Most handlers change shared
 * window fields such as scanCancellation, visitBefore, problemImage, problemMarks or feedback, and
 * then call Render to rebuild the current page from those fields. Render is often guarded by the
 * page number, so background work that finishes after the user has moved on does not redraw a
 * different page.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace EvvoRio.Tryghed;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// scanCancellation acts as both the busy flag and the identity of the running scan. A second
    /// call while a scan runs returns at once, and progress labels are accepted only while the
    /// field still holds this call's source. If the scan is cancelled, defenderResult keeps its
    /// previous value. The finally block clears the field before the using declaration disposes the
    /// source at method exit.
    /// </summary>
    private async void StartDefender(bool full)
    {
        if (scanCancellation is not null)
        {
            return;
        }
        using var cancellation = new CancellationTokenSource();
        scanCancellation = cancellation;
        scanActivity = "Beder Microsoft Defender om at starte …";
        Render();
        // Progress<T> posts each label to the context captured here, the UI thread, so the
        // callback can touch fields and call Render directly. The page is redrawn only while the
        // user is on page 12.
        var progress = new Progress<string>(label =>
        {
            if (scanCancellation == cancellation)
            {
                scanActivity = label;
                if (page == 12)
                {
                    Render();
                }
            }
        });
        try
        {
            defenderResult = await DefenderScan.Run(full, progress, cancellation.Token);
            // Only a result with level Good is recorded as a confirmed scan.
            if (defenderResult.Level == Severity.Good)
            {
                RecordConfirmedScan(full, defenderResult);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception) when (Recoverable(exception))
        {
            // Recoverable failures replace the result with an Unknown-level entry, so the page
            // shows a message rather than a stale result.
            defenderResult = new("Microsoft Defender", Severity.Unknown, "Windows kunne ikke starte scanningen. Prøv i Windows Sikkerhed.");
        }
        finally
        {
            scanActivity = null;
            scanCancellation = null;
            // The window may have closed or the user may have left the scan page during the await,
            // so the redraw is skipped in those cases.
            if (IsLoaded && page == 12)
            {
                Render();
            }
        }
    }

    /// <summary>
    /// In advanced mode, a visit is recorded in two steps driven by visitBefore. While it is null,
    /// a card offers to take or adopt a health check as the "before" measurement. Once it is set, a
    /// card collects the work text and next steps, and saving runs a fresh check as the "after"
    /// measurement. The visit list below is shown in every mode.
    /// </summary>
    private void ServicePage()
    {
        Text("Min servicehistorik", 34, true);
        Action("+ Nyt servicebesøg", AddServiceVisit, null, true);
        ServiceJournal journal = new(data.Root);
        if (advanced)
        {
            if (visitBefore is null)
            {
                var start = Card(
                    "Registrér et EvvoRio-besøg",
                    snapshot is null ? "Kør et sundhedstjek før arbejdet, så der er en måling at sammenligne med." : $"Brug sundhedstjekket fra {snapshot.Captured:g} som førmåling.");
                if (snapshot is null)
                {
                    Action("Kør førmåling", Refresh, start, true);
                }
                else
                {
                    // This adopts the existing snapshot rather than running a new check; the
                    // re-render then switches to the finish card.
                    Action("Brug målingen som førmåling", () =>
                    {
                        visitBefore = snapshot;
                        Render();
                    }, start, true);
                }
            }
            else
            {
                var finish = Card("Afslut EvvoRio-besøg", $"Førmåling: {visitBefore.Captured:g}. Et nyt sundhedstjek viser efterresultatet.");
                // The fields write back into visitWork and visitNext on every keystroke, so typed
                // text survives the full rebuild that each Render does.
                var work = ServiceField(finish, "Udført arbejde", visitWork, value => visitWork = value);
                ServiceField(finish, "Aftalte næste skridt", visitNext, value => visitNext = value);
                Action("Gentjek og gem servicebesøg", () =>
                {
                    // The check reads the box, while the saved text comes from visitWork. The two
                    // stay equal because of the TextChanged callback in ServiceField.
                    if (string.IsNullOrWhiteSpace(work.Text))
                    {
                        feedback.Text = "Beskriv det udførte arbejde.";
                        return;
                    }
                    // The values are captured before Refresh, so the completion callback stores
                    // exactly what was on screen when the button was pressed. visitNext may be
                    // null, which is why it falls back to an empty string.
                    var before = visitBefore;
                    var text = visitWork.Trim();
                    var next = (visitNext ?? "").Trim();
                    if (before is not null)
                    {
                        // The visit is appended only when Refresh hands back an "after" snapshot.
                        // The form state is cleared only then, so a check that does not call back
                        // leaves the form filled for another try.
                        Refresh(after =>
                        {
                            journal.Append(new(DateTimeOffset.Now, text, next, before, after, null, null));
                            visitBefore = null;
                            visitWork = visitNext = "";
                        });
                    }
                }, finish, true);
            }
        }
        var visits = journal.Load();
        if (visits.Count == 0)
        {
            Card("Ingen servicebesøg registreret", "Her kan du senere finde det arbejde, EvvoRio har udført.");
        }
        else
        {
            Action("Gem servicerapport som PDF", () => ExportServiceReport(visits), null, false);
        }
        // Visits are reversed for display, newest first. The export dialog uses the same order.
        foreach (var visit in visits.Reverse())
        {
            var card = Card("Serviceret af EvvoRio", $"{visit.Finished:g} · {visit.Work}", "Accent");
            if (visit.Before is not null || visit.After is not null)
            {
                card.Children.Add(Label($"Før: {ScoreLabel(visit.Before)}   →   Efter: {ScoreLabel(visit.After)}", 17, true));
            }
            if (!string.IsNullOrWhiteSpace(visit.Technician))
            {
                card.Children.Add(Label("Tekniker: " + visit.Technician, 15, false));
            }
            if (!string.IsNullOrWhiteSpace(visit.Issue))
            {
                card.Children.Add(Label("Opgave: " + visit.Issue, 15, false));
            }
            // The "solved" names come from ServiceJournal.Resolved. "Open" findings are the
            // Warning or Critical checks of the after snapshot, and there are none when After is
            // null.
            var solved = ServiceJournal.Resolved(visit).ToArray();
            if (solved.Length > 0)
            {
                card.Children.Add(Label("Løst: " + string.Join(", ", solved), 15, false));
            }
            var open = (visit.After?.Checks ?? []).Where(check => check.Level is Severity.Warning or Severity.Critical).Select(check => check.Name).ToArray();
            if (open.Length > 0)
            {
                card.Children.Add(Label("Åbne fund: " + string.Join(", ", open), 15, false));
            }
            if (!string.IsNullOrWhiteSpace(visit.Next))
            {
                card.Children.Add(Label(visit.Next, 15, false));
            }
        }
        Action("Få hjælp af Mikkel", () => Navigate(9), null, false);
    }

    private void ExportServiceReport(IReadOnlyList<ServiceVisit> visits)
    {
        // Newest first, as ServicePage lists them; the first is selected before the dialog shows,
        // so the preview is filled and Export always has a visit.
        ReportExport export = new()
        {
            owner = this,
            visits = visits.Reverse().ToArray(),
            picker = new() { Margin = new(0, 4, 0, 10) },
            preview = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MinHeight = 260, Padding = new(10), VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };
        // Picker entries are added in the same order as export.visits, so the picker's
        // SelectedIndex indexes that array directly.
        foreach (var visit in export.visits)
        {
            export.picker.Items.Add($"{visit.Finished:d} · {visit.Work}");
        }
        StackPanel panel = new() { Margin = new(22) };
        panel.Children.Add(Label("Gem servicerapport som PDF", 24, true));
        panel.Children.Add(export.picker);
        panel.Children.Add(export.preview);
        // The dialog's height is capped at the screen work area. The ScrollViewer keeps the
        // buttons reachable when the preview makes the content taller.
        export.dialog = new() { Title = "Servicerapport", Owner = this, Width = 600, MaxHeight = SystemParameters.WorkArea.Height, SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
        export.dialog.SetResourceReference(BackgroundProperty, "Canvas");
        export.dialog.SetResourceReference(ForegroundProperty, "Ink");
        // The handler is attached before SelectedIndex is set to 0, so that assignment raises
        // SelectionChanged and fills the preview before ShowDialog blocks.
        export.picker.SelectionChanged += export.OnVisitSelected;
        Action("Gem som PDF", export.Export, panel, true);
        Action("Luk", export.dialog.Close, panel, false);
        export.picker.SelectedIndex = 0;
        export.dialog.ShowDialog();
    }

    /// <summary>
    /// A missing snapshot and a null score both give the fallback text. For example, a score of 87
    /// renders as "87 %".
    /// </summary>
    private static string ScoreLabel(Snapshot? snapshot) => (snapshot is null ? null : HealthRules.Score(snapshot.Checks)) is { } score ? $"{score} %" : "Intet sikkert resultat";

    /// <summary>
    /// Adds a labelled multi-line box, limited to 3000 characters, whose every edit is pushed
    /// through change. The box is returned so the caller can also read its Text. The automation
    /// name repeats the label for screen readers.
    /// </summary>
    private static TextBox ServiceField(Panel panel, string name, string initial, Action<string> change)
    {
        panel.Children.Add(Label(name, 15, true));
        TextBox box = new() { Text = initial, MaxLength = 3000, MinHeight = 48, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, Padding = new(8) };
        box.SetResourceReference(BackgroundProperty, "Canvas");
        box.SetResourceReference(ForegroundProperty, "Ink");
        System.Windows.Automation.AutomationProperties.SetName(box, name);
        box.TextChanged += (_, _) => change(box.Text);
        panel.Children.Add(box);
        return box;
    }

    private void PracticalTools()
    {
        Text("Mine værktøjer", 34, true);
        Link("Min printer driller", "Åbn printere i Windows. Vælg din printer for at se køen eller udskrive en testside.", "ms-settings:printers");
        ActionCard("Jeg kan ikke høre noget", "Vælg højttalere i Windows, og brug testlyden under lydindstillingerne.", () => Open("ms-settings:sound"));
        ActionCard("Kamera og mikrofon", "Åbn Kamera for at se billedet. Windows’ lydindstillinger kan bruges til at teste mikrofonen.", () => Open("microsoft.windows.camera:"));
        Link("Gør teksten større", "Tilpas tekststørrelsen i Windows.", "ms-settings:easeofaccess-display");
        ActionCard("Find mine hentede filer", "Gennemgå dine seneste hentede filer i Stifinder.", BrowseDownloads);
        ActionCard("Hvad fylder på min pc?", "Vælg en mappe, og se dens største filer.", () =>
        {
            Microsoft.Win32.OpenFolderDialog picker = new() { Title = "Vælg mappen, du vil undersøge" };
            if (picker.ShowDialog(this) == true)
            {
                var folder = picker.FolderName;
                // LargeFiles is synchronous, and its result is wrapped in a completed task to fit
                // Run's delegate. The folder is copied to a local so the lambda does not depend on
                // the dialog object.
                Run("Leder efter store filer …", token => Task.FromResult(FileTools.LargeFiles(folder, token)), result =>
                {
                    feedback.Text = "Gennemgangen er færdig.";
                    Show("Store filer i mappen", result, null);
                }, false, false);
            }
        });
        Link("Kontrollér min sikkerhedskopi", "Åbn Windows Backup. Kontrollér datoen, og prøv at finde en fil, du forventer at have gemt.", "ms-settings:backup");
        Card("Er beskeden mistænkelig?", "Tjek afsenderen. Åbn selv den officielle hjemmeside ved betalingskrav. Del aldrig en adgangskode eller en MitID-kode med en, der ringer.");
        Action("Få hjælp af Mikkel", () => Navigate(9), null, false);
    }

    private Image? BuildPortrait()
    {
        // If the resource is absent, GetResourceStream returns null and the header simply has no
        // portrait.
        var resource = Application.GetResourceStream(new("pack://application:,,,/EvvoRio.Tryghed.App;component/Assets/Mikkel.png"));
        if (resource is null)
        {
            return null;
        }
        using (resource.Stream)
        {
            BitmapImage image = new();
            image.BeginInit();
            // OnLoad makes EndInit read the whole stream, so the stream can be disposed when the
            // using block ends. Freeze makes the bitmap immutable. Decoding at 440 pixels wide
            // bounds memory while leaving detail for the 180-wide display.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.DecodePixelWidth = 440;
            image.StreamSource = resource.Stream;
            image.EndInit();
            image.Freeze();
            return new()
            {
                Source = image,
                Width = 180,
                Height = 168,
                Stretch = Stretch.Uniform,
                VerticalAlignment = System.Windows.VerticalAlignment.Bottom,
                Margin = new(14, 0, -22, -12),
                Visibility = scroll.ActualWidth >= 680 ? Visibility.Visible : Visibility.Collapsed,
            };
        }
    }

    /// <summary>
    /// Shows a site's password in a read-only box. The dialog closes on the button, after 15
    /// seconds, or as soon as it stops being the active window, so the password does not stay on
    /// screen unattended.
    /// </summary>
    private void RevealCredential(Credential item)
    {
        StackPanel panel = new() { Margin = new(20) };
        panel.Children.Add(Label(item.Site, 20, true));
        panel.Children.Add(new TextBox { Text = item.Password, IsReadOnly = true, Margin = new(0, 8, 0, 8) });
        Window dialog = new() { Owner = this, Title = "Adgangskode", Content = panel, Width = 440, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        Action("Skjul adgangskode", dialog.Close, panel, false);
        // The timer starts on Loaded and stops on Closed, so a tick never arrives after the dialog
        // is gone.
        DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(15) };
        timer.Tick += (_, _) => dialog.Close();
        dialog.Loaded += (_, _) => timer.Start();
        var closing = false;
        // Deactivated is raised while the dialog is closing too. The flag stops the deferred check
        // from calling Close a second time during that close.
        dialog.Closing += (_, _) => closing = true;
        // The check is queued on the dispatcher rather than run inline, so it sees the activation
        // state after the switch settles. If focus returns in the meantime, IsActive is true and
        // the dialog stays open.
        dialog.Deactivated += (_, _) => dialog.Dispatcher.BeginInvoke(() =>
        {
            if (!closing && dialog.IsVisible && !dialog.IsActive)
            {
                dialog.Close();
            }
        });
        dialog.Closed += (_, _) => timer.Stop();
        dialog.ShowDialog();
    }

    /// <summary>
    /// Asks for the backup password and returns it, or returns null if the dialog is dismissed. For
    /// restore, one non-empty field is enough. For a new backup, a second field appears and both
    /// must match and be at least 12 characters.
    /// </summary>
    private string? AskBackupPassword(bool restore)
    {
        StackPanel panel = new() { Margin = new(20) };
        PasswordBox first = new() { MinHeight = 36, MaxLength = 200, Margin = new(0, 4, 0, 8) };
        PasswordBox confirm = new() { MinHeight = 36, MaxLength = 200, Margin = new(0, 4, 0, 8) };
        panel.Children.Add(Label("Gendannelsespassword", 16, true));
        System.Windows.Automation.AutomationProperties.SetName(first, "Gendannelsespassword");
        panel.Children.Add(first);
        if (!restore)
        {
            panel.Children.Add(Label("Gentag gendannelsespassword · mindst 12 tegn", 15, true));
            System.Windows.Automation.AutomationProperties.SetName(confirm, "Gentag gendannelsespassword");
            panel.Children.Add(confirm);
        }
        TextBlock error = Label("", 15, false);
        error.SetResourceReference(ForegroundProperty, "Critical");
        panel.Children.Add(error);
        Window dialog = new() { Owner = this, Title = restore ? "Gendan backup" : "Beskyt sikkerhedskopien", Content = panel, Width = 470, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        Action("Fortsæt", () =>
        {
            // && binds tighter than ||, so an empty password always fails. The length and match
            // rules apply only when not restoring. For example, "abc" typed twice fails a new
            // backup but passes a restore.
            if (first.Password.Length == 0 || !restore && (first.Password.Length < 12 || first.Password != confirm.Password))
            {
                error.Text = restore ? "Skriv passwordet til sikkerhedskopien." : "Brug mindst 12 tegn, og skriv det samme i begge felter.";
                return;
            }
            // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
            dialog.DialogResult = true;
        }, panel, true);
        dialog.Loaded += (_, _) => first.Focus();
        try
        {
            // The return value is read from the box before the finally block clears both boxes, so
            // the caller still receives the password.
            return dialog.ShowDialog() == true ? first.Password : null;
        }
        finally
        {
            first.Clear();
            confirm.Clear();
        }
    }

    /// <summary>
    /// Picks the file first, then asks for the password; cancelling either ends the method without
    /// changes. Export and import run on the thread pool. Any recoverable, cryptographic or format
    /// failure ends in one shared message, without saying which step failed.
    /// </summary>
    private async void VaultBackup(Vault vault, IReadOnlyList<Credential> items, bool restore)
    {
        Microsoft.Win32.FileDialog picker = restore ? new Microsoft.Win32.OpenFileDialog() : new Microsoft.Win32.SaveFileDialog { FileName = "evvorio-adgangskoder.evvoriovault" };
        picker.Filter = "Krypteret EvvoRio-backup (*.evvoriovault)|*.evvoriovault";
        if (picker.ShowDialog(this) != true)
        {
            return;
        }
        var password = AskBackupPassword(restore);
        if (password is null)
        {
            return;
        }
        try
        {
            if (!restore)
            {
                var data = await Task.Run(() => PortableVault.Export(items, password));
                var destination = picker.FileName;
                // A random 32-hex-digit suffix gives a fresh temporary name. The target is
                // replaced only by a move after the full write succeeds, so a failed write never
                // leaves a half-written backup under the chosen name.
                var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    await File.WriteAllBytesAsync(temporary, data);
                    File.Move(temporary, picker.FileName, true);
                }
                finally
                {
                    // After a successful move the temporary file no longer exists. File.Delete
                    // does not throw for a missing file, so this only removes leftovers from a
                    // failed write.
                    File.Delete(temporary);
                }
                feedback.Text = "Krypteret sikkerhedskopi er gemt. Opbevar passwordet separat.";
                return;
            }
            var restored = await Task.Run(() =>
            {
                using var input = File.OpenRead(picker.FileName);
                // Files over 4,194,304 bytes (4 MiB) are rejected as invalid data before any
                // buffer is allocated, which also keeps the int cast below in range.
                if (input.Length > 4_194_304)
                {
                    throw new InvalidDataException();
                }
                var encrypted = new byte[(int)input.Length];
                input.ReadExactly(encrypted);
                return PortableVault.Import(encrypted, password);
            });
            if (Confirm($"Flet {restored.Count} login fra sikkerhedskopien? Login, der allerede findes med samme id, bevares."))
            {
                var current = vault.Load();
                var incoming = restored;
                // Current logins come first, and DistinctBy keeps the first item per Id. A
                // restored login whose Id already exists is therefore dropped, as the confirmation
                // text says.
                Credential[] merged = [.. current.Concat(incoming).DistinctBy(item => item.Id)];
                SaveVault(vault, merged);
            }
        }
        catch (Exception exception) when (Recoverable(exception) || exception is System.Security.Cryptography.CryptographicException or InvalidDataException)
        {
            feedback.Text = "Sikkerhedskopien kunne ikke behandles. Kontrollér filen og gendannelsespasswordet.";
        }
    }

    private string HomeLinksFile => Path.Combine(data.Root, "min-startside-v1.json");
    /// <summary>
    /// Each shortcut's icon is stored under its Guid in 32-hex-digit form, so renaming a shortcut
    /// or changing its URL does not move the file.
    /// </summary>
    private string IconFile(Guid id) => Path.Combine(data.Root, "sideikoner", id.ToString("N") + ".png");

    private FrameworkElement ShortcutIcon(HomeLink link, double size = 28)
    {
        // Small icons get an 8-unit right gap to separate them from the text beside them; sizes
        // above 30 get none.
        var wrapper = new Border { Width = size, Height = size, CornerRadius = new(8), Margin = new(0, 0, size > 30 ? 0 : 8, 0) };
        wrapper.SetResourceReference(BackgroundProperty, "CardSurface");
        try
        {
            if (File.Exists(IconFile(link.Id)))
            {
                using var stream = File.OpenRead(IconFile(link.Id));
                // A missing, unreadable or undecodable icon file falls through to the letter
                // fallback below.
                wrapper.Child = new Image { Source = DecodeImage(stream, 40), Width = size - 5, Height = size - 5 };
                return wrapper;
            }
        }
        catch (Exception exception) when (Recoverable(exception) || exception is FileFormatException)
        {
        }
        // An empty name shows an arrow. Otherwise the first text element is used, so a combining
        // sequence or surrogate pair is kept whole; for example, "æble" gives "Æ".
        var initial = Label(link.Name.Length == 0 ? "↗" : StringInfoFirst(link.Name), 16, true);
        initial.Margin = new(0);
        initial.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        initial.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        initial.SetResourceReference(ForegroundProperty, "Ink");
        wrapper.Child = initial;
        return wrapper;
    }

    private static string StringInfoFirst(string name) => System.Globalization.StringInfo.GetNextTextElement(name).ToUpperInvariant();

    /// <summary>
    /// Fetches a site's icon and stores it as a 64-pixel PNG for the shortcut. The (Id, Url) pair
    /// in loadingSiteIcons blocks a second fetch for the same shortcut while one is in flight, and
    /// the finally block always releases it.
    /// </summary>
    private async Task UpdateSiteIcon(HomeLink link, Uri url)
    {
        if (!loadingSiteIcons.Add((link.Id, link.Url)))
        {
            return;
        }
        feedback.Text = "Leder efter hjemmesidens ikon …";
        try
        {
            var data = await SiteIcons.Fetch(url, CancellationToken.None);
            // The saved shortcuts are re-read after the await. If the window has closed, or the
            // shortcut was deleted or its URL changed meanwhile, the fetched icon is discarded.
            if (!IsLoaded || !(ReadAlertData<HomeLink[]>(HomeLinksFile) ?? []).Any(item => item.Id == link.Id && item.Url == link.Url))
            {
                return;
            }
            if (data is null)
            {
                feedback.Text = "Genvejen er gemt. Hjemmesidens ikon kunne ikke hentes.";
                return;
            }
            using var stream = new MemoryStream(data);
            var decoded = DecodeImage(stream, 64);
            var destination = IconFile(link.Id);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            using (var output = File.Create(destination))
            {
                WritePng(decoded, output);
            }
            feedback.Text = "Hjemmesidens ikon er gemt.";
            // Only pages that list shortcuts are redrawn: page 15, and the home page outside
            // advanced mode.
            if (page == 15 || !advanced && page == 0)
            {
                Render();
            }
        }
        catch (Exception exception) when (Recoverable(exception) || exception is FileFormatException)
        {
            feedback.Text = "Genvejen kan bruges. Ikonet kunne ikke gemmes.";
        }
        finally
        {
            loadingSiteIcons.Remove((link.Id, link.Url));
        }
    }

    /// <summary>
    /// Step 1 is always shown. Steps 2 and 3 appear only once problemImage is set. Marks are kept
    /// as fractions of the picture's size, so the same list can be drawn at any scale.
    /// </summary>
    private void ProblemPage()
    {
        Text("Vis Mikkel, hvad der skete", 34, true);
        var choose = Card("1. Vælg et skærmbillede", "Tag et klip i Windows, og indsæt det her. Du kan også vælge et billede, du allerede har gemt.");
        var chooseButtons = new WrapPanel();
        choose.Children.Add(chooseButtons);
        Action("Åbn Klippeværktøj", () => Open("ms-screenclip:"), chooseButtons, false);
        Action("Indsæt skærmklip", UsePaste, chooseButtons, false);
        Action("Vælg billede", UseOpenedImage, chooseButtons, false);

        if (problemImage is null)
        {
            return;
        }

        Section("2. Markér problemet");
        Text("Træk en rød ramme rundt om fejlen. Se hele billedet igennem før deling.", 15, false);
        // The picture is fitted into 900 by 450 without enlarging. For example, 1920×1080 gives
        // scale min(0.469, 0.417) = 0.417, so it is drawn at 800×450.
        var scale = Math.Min(1.0, Math.Min(900.0 / problemImage.PixelWidth, 450.0 / problemImage.PixelHeight));
        var width = Math.Max(1, problemImage.PixelWidth * scale);
        var height = Math.Max(1, problemImage.PixelHeight * scale);
        // The transparent background makes the whole canvas take mouse input. The image and the
        // rectangles are not hit-testable, so they never swallow a drag.
        var picture = new Canvas { Width = width, Height = height, ClipToBounds = true, Background = Brushes.Transparent };
        picture.Children.Add(new Image { Source = problemImage, Width = width, Height = height, Stretch = Stretch.Fill, IsHitTestVisible = false });
        foreach (var mark in problemMarks)
        {
            PlaceMark(picture, mark, width, height);
        }
        Point? origin = null;
        System.Windows.Shapes.Rectangle? draft = null;
        picture.MouseLeftButtonDown += (sender, mouse) =>
        {
            origin = mouse.GetPosition(picture);
            // Capturing the mouse keeps move and release events coming even when the pointer
            // leaves the canvas mid-drag.
            picture.CaptureMouse();
            mouse.Handled = true;
        };
        picture.MouseMove += (sender, mouse) =>
        {
            if (origin is not { } start || mouse.LeftButton != System.Windows.Input.MouseButtonState.Pressed)
            {
                return;
            }
            var current = mouse.GetPosition(picture);
            // The corners are sorted and clamped to the canvas, so dragging in any direction, or
            // past an edge, gives a rectangle inside the picture.
            var x = Math.Max(0, Math.Min(start.X, current.X));
            var y = Math.Max(0, Math.Min(start.Y, current.Y));
            var right = Math.Min(width, Math.Max(start.X, current.X));
            var bottom = Math.Min(height, Math.Max(start.Y, current.Y));
            // The draft rectangle is created on the first move and then reused, so a plain click
            // never adds a shape.
            var outline = draft ?? (draft = new System.Windows.Shapes.Rectangle { Stroke = Brushes.Red, StrokeThickness = 3, IsHitTestVisible = false });
            if (!picture.Children.Contains(outline))
            {
                picture.Children.Add(outline);
            }
            Canvas.SetLeft(outline, x);
            Canvas.SetTop(outline, y);
            outline.Width = right - x;
            outline.Height = bottom - y;
            mouse.Handled = true;
        };
        picture.MouseLeftButtonUp += (sender, mouse) =>
        {
            if (origin is not { } start || draft is null)
            {
                // A click that did not move drew no draft, but it still ends the press.
                origin = null;
                picture.ReleaseMouseCapture();
                return;
            }
            var current = mouse.GetPosition(picture);
            var x = Math.Max(0, Math.Min(start.X, current.X));
            var y = Math.Max(0, Math.Min(start.Y, current.Y));
            var right = Math.Min(width, Math.Max(start.X, current.X));
            var bottom = Math.Min(height, Math.Max(start.Y, current.Y));
            // origin is cleared before the capture is released. The LostMouseCapture event that
            // the release raises then sees no active drag and does not redraw a second time.
            origin = null;
            if (draft?.Parent is Canvas currentPicture)
            {
                currentPicture.Children.Remove(draft);
            }
            draft = null;
            picture.ReleaseMouseCapture();
            // Rectangles narrower or shorter than 12 units are discarded, and at most 6 marks are
            // kept. For example, a 200×8 drag adds nothing.
            if (right - x < 12 || bottom - y < 12 || problemMarks.Count >= 6)
            {
                return;
            }
            // The rectangle is stored as fractions of the canvas size, and PlaceMark scales it
            // back on each redraw.
            problemMarks.Add(new(x / width, y / height, (right - x) / width, (bottom - y) / height));
            Render();
            mouse.Handled = true;
        };
        // If capture is lost for another reason mid-drag, such as the window losing focus, the
        // unfinished draft is dropped instead of being left on screen.
        picture.LostMouseCapture += (sender, _) =>
        {
            if (origin is null)
            {
                return;
            }
            origin = null;
            if (draft?.Parent is Canvas currentPicture)
            {
                currentPicture.Children.Remove(draft);
            }
            draft = null;
            Render();
        };
        // DownOnly lets the Viewbox shrink the picture in a narrow window but never enlarge it
        // past its fitted size.
        body.Children.Add(new Viewbox
        {
            Child = picture,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new(0, 5, 0, 12),
        });

        var share = Card("3. Gem og del", "Gem først billedet. Hvis du vil sende det, åbner appen en mailkladde, hvor du selv vedhæfter filen.");
        var shareButtons = new WrapPanel();
        share.Children.Add(shareButtons);
        Action("Fortryd sidste markering", () =>
        {
            if (problemMarks.Count > 0)
            {
                problemMarks.RemoveAt(problemMarks.Count - 1);
                Render();
            }
        }, shareButtons, false);
        Action("Fjern billedet fra appen", () =>
        {
            problemImage = null;
            problemMarks.Clear();
            Render();
        }, shareButtons, false);
        Action("Gem billede", () => SaveProblemImage(false), shareButtons, true);
        Action("Gem og åbn mail til Mikkel", () => SaveProblemImage(true), shareButtons, false);

        void UsePaste()
        {
            try
            {
                // Clipboard access can fail while another program holds the clipboard. When the
                // clipboard has no image, null is passed on and UseProblemImage reports it.
                UseProblemImage(Clipboard.ContainsImage() ? Clipboard.GetImage() : null);
            }
            catch (ExternalException)
            {
                feedback.Text = "Skærmbilledet kunne ikke indsættes. Prøv igen.";
            }
        }

        void UseOpenedImage()
        {
            var picker = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "Billeder (*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp)|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.webp",
            };
            if (picker.ShowDialog(this) != true)
            {
                return;
            }
            try
            {
                // Files over 19,000,000 bytes are rejected before decoding.
                if (new FileInfo(picker.FileName).Length > 19_000_000)
                {
                    throw new IOException();
                }
                double scale2 = 1.0;
                // Each pass decodes at 1920 pixels wide times scale2, keeping the aspect ratio,
                // and shrinks by 0.8 until the pixel count is at most 12,000,000. For a 3000×30000
                // image: 1920×19200 fails, 1536×15360 fails, 1228×12280 fails, and 983×9830 (about
                // 9.7 million) is accepted.
                while (true)
                {
                    BitmapImage source = new();
                    source.BeginInit();
                    source.CacheOption = BitmapCacheOption.OnLoad;
                    source.UriSource = new(picker.FileName);
                    source.DecodePixelWidth = Math.Max(1, (int)(source.UriSource == null ? 0 : 1920 * scale2));
                    source.EndInit();
                    source.Freeze();
                    if ((long)source.PixelWidth * source.PixelHeight <= 12_000_000)
                    {
                        UseProblemImage(source);
                        break;
                    }
                    scale2 *= .8;
                }
            }
            catch (Exception exception) when (Recoverable(exception) || exception is NotSupportedException or ArgumentException)
            {
                feedback.Text = "Billedet kunne ikke bruges. Vælg PNG, JPG, BMP, GIF eller WebP under 19 MB.";
            }
        }
    }

    /// <summary>
    /// Pasted images bypass the decode loop, so the 12-million-pixel cap is checked again here.
    /// Accepting a new image clears the marks, because they describe the previous picture.
    /// </summary>
    private void UseProblemImage(BitmapSource? image)
    {
        if (image is null || (long)image.PixelWidth * image.PixelHeight > 12_000_000)
        {
            feedback.Text = "Appen kunne ikke bruge billedet. Prøv et mindre skærmklip.";
            return;
        }
        problemImage = image;
        problemMarks.Clear();
        feedback.Text = "Skærmbilledet er klar.";
        Render();
    }

    /// <summary>
    /// Unlike ServiceField, the box has no change callback, so the caller reads it directly and its
    /// text does not survive a re-render.
    /// </summary>
    private static TextBox PersonalField(Panel panel, string title, int length)
    {
        panel.Children.Add(Label(title, 15, true));
        var box = new TextBox { MaxLength = length, MinHeight = 36, Margin = new(0, 0, 0, 8), Padding = new(8) };
        System.Windows.Automation.AutomationProperties.SetName(box, title);
        panel.Children.Add(box);
        return box;
    }

    private static System.Windows.Shapes.Rectangle PlaceMark(Canvas canvas, Rect mark, double width, double height)
    {
        var rectangle = new System.Windows.Shapes.Rectangle { Stroke = Brushes.Red, StrokeThickness = 3, IsHitTestVisible = false };
        SizeMark(rectangle, mark, width, height);
        canvas.Children.Add(rectangle);
        return rectangle;
    }

    /// <summary>
    /// Converts a fractional mark to canvas units. For example, (0.25, 0.1, 0.5, 0.2) on an 800×450
    /// canvas gives left 200, top 45 and a size of 400×90.
    /// </summary>
    private static void SizeMark(System.Windows.Shapes.Rectangle rectangle, Rect mark, double width, double height)
    {
        Canvas.SetLeft(rectangle, mark.X * width);
        Canvas.SetTop(rectangle, mark.Y * height);
        rectangle.Width = mark.Width * width;
        rectangle.Height = mark.Height * height;
    }
}
