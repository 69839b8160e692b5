/*
 * Builds several pages and dialogs of the main window: saving a screenshot with red marks, a
 * dialog for recording a service visit, a fixed grid of 50 website shortcut slots that can be
 * added, edited and removed, and the dashboard with its adaptive layout, contact strip and tool
 * tiles. Shortcuts live in HomeLinksFile through ReadAlertData and WriteAlertData, each with an
 * icon file keyed by its id. Editing and removing re-read that file just before writing rather
 * than trusting what the page showed. Each successful change calls Render() so the current page is
 * rebuilt from the stored data.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Security.Principal;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace EvvoRio.Tryghed;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Does nothing when there is no problem image or the save dialog is cancelled; otherwise draws
    /// the image at its own pixel size, overlays every entry in problemMarks as a red rectangle and
    /// saves the result as PNG, then opens a prefilled contact draft only when send is true.
    /// </summary>
    private void SaveProblemImage(bool send)
    {
        Execute(() =>
        {
            if (problemImage is null) return;
            var save = new Microsoft.Win32.SaveFileDialog { FileName = "Skærmbillede til EvvoRio.png", Filter = "PNG-billede (*.png)|*.png" };
            if (save.ShowDialog(this) != true) return;
            var visual = new DrawingVisual();
            var width = problemImage.PixelWidth; var height = problemImage.PixelHeight;
            using (var context = visual.RenderOpen())
            {
                context.DrawImage(problemImage, new Rect(0, 0, width, height));
                // Pen width grows with the image but never drops below 3: a 1400 px wide image
                // gives 1400 / 280 = 5, while a 560 px one gives max(3, 2) = 3.
                var pen = new Pen(Brushes.Red, Math.Max(3, width / 280.0));
                // Marks are stored as fractions of the image, so a mark with X 0.25 and Width 0.5
                // on a 1200 px image becomes a rectangle from x 300 that is 600 px wide.
                foreach (var mark in problemMarks) context.DrawRectangle(null, pen, new Rect(mark.X * width, mark.Y * height, mark.Width * width, mark.Height * height));
            }
            // Rendering at 96 DPI keeps one device-independent unit equal to one pixel, so the
            // bitmap is exactly width × height and the drawn rectangles land where computed.
            var rendered = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32); rendered.Render(visual);
            // The GUID suffix makes the temporary name unique next to the chosen file, so a PNG
            // that fails halfway never replaces an existing file of that name.
            var temporaryPath = save.FileName + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = File.Create(temporaryPath)) WritePng(rendered, stream);
                // The move overwrites any existing target. The finally block then removes the
                // temporary file when writing or moving failed; after a successful move that file
                // no longer exists, and File.Delete does not throw for a missing path.
                File.Move(temporaryPath, save.FileName, true);
            }
            finally { File.Delete(temporaryPath); }
            // Reached only when writing and moving both succeeded, because an exception leaves the
            // lambda before this line.
            feedback.Text = "Billedet er gemt.";
            if (send) OpenContactDraft("EvvoRio Tryghed - Se, hvad der skete", "Hej Anders\n\nJeg har gemt et skærmbillede af problemet. Jeg vedhæfter billedet til denne mail.\n\nDet skete da jeg:\n");
        });
    }

    /// <summary>
    /// With OnLoad the whole stream is read inside EndInit, so the caller may close the stream
    /// afterwards. Setting only DecodePixelWidth decodes at maxWidth pixels wide with the height
    /// scaled in proportion. Freezing makes the bitmap read-only and usable from other threads.
    /// </summary>
    private static BitmapImage DecodeImage(Stream file, int maxWidth)
    {
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = maxWidth;
        image.StreamSource = file;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Encodes the bitmap as a single PNG frame into the caller's stream; the stream is left open
    /// for the caller to dispose.
    /// </summary>
    private static void WritePng(BitmapSource image, Stream output)
    {
        var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(image)); encoder.Save(output);
    }

    /// <summary>
    /// The field callbacks are empty because the values are read from the text boxes only when
    /// saving. The dialog closes with a true result only after the visit has been appended to the
    /// service journal.
    /// </summary>
    private void AddServiceVisit()
    {
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(Label("Registrér et servicebesøg", 24, true));
        panel.Children.Add(Label("Dato for besøget", 15, true));
        var date = new DatePicker { SelectedDate = DateTime.Today };
        AutomationProperties.SetName(date, "Dato for besøget"); panel.Children.Add(date);
        var technician = ServiceField(panel, "Tekniker", "Anders", value => { });
        var issue = ServiceField(panel, "Kundens problem eller opgave", "", value => { });
        var work = ServiceField(panel, "Udført arbejde", "", value => { });
        var next = ServiceField(panel, "Aftalte næste skridt", "", value => { });
        var error = Label("", 15, false); error.SetResourceReference(ForegroundProperty, "Critical");
        panel.Children.Add(error);
        var dialog = new Window { Owner = this, Title = "Nyt servicebesøg", Width = 620, Height = 660, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
        Action("Gem servicebesøg", () =>
        {
            // Requires a chosen date that is not later than today plus a non-blank technician and
            // performed work; the customer's issue and next steps may stay empty. On failure the
            // dialog stays open and shows the message.
            if (date.SelectedDate is not { } serviceDate || serviceDate.Date > DateTime.Today || string.IsNullOrWhiteSpace(technician.Text) || string.IsNullOrWhiteSpace(work.Text)) { error.Text = "Vælg en gyldig besøgsdato, og udfyld tekniker og udført arbejde."; return; }
            try
            {
                // Stores the chosen day at midnight, with every text value trimmed.
                new ServiceJournal(data.Root).Append(new ServiceVisit(new DateTimeOffset(serviceDate.Date), work.Text.Trim(), next.Text.Trim(), null, null, technician.Text.Trim(), issue.Text.Trim()));
                // Setting DialogResult closes the dialog and makes ShowDialog below return true.
                dialog.DialogResult = true;
            }
            catch (Exception exception) when (Recoverable(exception)) { error.Text = "Servicebesøget kunne ikke gemmes. Prøv igen."; }
        }, panel, true);
        Action("Annullér", dialog.Close, panel, false);
        // Feedback and the page rebuild happen only after a saved visit; cancelling or closing the
        // window leaves the page as it was.
        if (dialog.ShowDialog() == true) { feedback.Text = "Servicebesøget er gemt."; Render(); }
    }

    /// <summary>
    /// A missing file, or one that reads as null, yields an empty array. The result is then ordered
    /// by HomeLinkGrid.Ordered.
    /// </summary>
    private HomeLink[] ReadHomeLinks() => HomeLinkGrid.Ordered(ReadAlertData<HomeLink[]>(HomeLinksFile) ?? Array.Empty<HomeLink>());

    /// <summary>
    /// Always shows 50 tiles, placing each stored link in its slot and an add tile in every free
    /// position.
    /// </summary>
    private void PersonalHome()
    {
        Text("Alle genveje", 34, true);
        var links = ReadHomeLinks();
        StudioMuted(body, $"{links.Length} af {50} felter i brug. Klik på + for at tilføje en hjemmeside.");
        StudioMuted(body, "Klik på en gemt genvej for at åbne den. Højreklik for at redigere eller fjerne den.");
        // Requires every stored link to have a slot and no two links to share one, because
        // ToDictionary throws on a null value or a duplicate key.
        var bySlot = links.ToDictionary(link => link.Slot!.Value);
        var grid = new UniformGrid { Columns = 5, Margin = new Thickness(0, 9, -10, 0) };
        grid.SizeChanged += (_, args) =>
        {
            // Allows about 105 px per column, clamped to 3..10: a 640 px wide grid gets 6 columns,
            // and a 250 px one still gets 3.
            var columns = Math.Clamp((int)(args.NewSize.Width / 105), 3, 10);
            if (grid.Columns != columns) grid.Columns = columns;
        };
        body.Children.Add(grid);
        for (var position = 0; position < 50; position++)
            grid.Children.Add(bySlot.TryGetValue(position, out var link) ? FilledShortcut(link) : EmptyShortcut(position));
    }

    /// <summary>
    /// Slot numbers are 0-based internally but shown to the user from 1, so position 0 appears as
    /// field 1.
    /// </summary>
    private Button EmptyShortcut(int position)
    {
        var tile = CreateButton("+", () => EditShortcut(position, null), false);
        tile.Content = new TextBlock { Text = "+", FontSize = 27, FontWeight = FontWeights.Light, HorizontalAlignment = HorizontalAlignment.Center };
        tile.SetResourceReference(BackgroundProperty, "Canvas");
        tile.SetResourceReference(ForegroundProperty, "Muted");
        tile.ToolTip = $"Tilføj hjemmeside i felt {position + 1}";
        AutomationProperties.SetName(tile, $"Tilføj hjemmeside i felt {position + 1}");
        StyleShortcut(tile);
        return tile;
    }

    /// <summary>
    /// address is null when SiteIcons.Website rejects the stored URL. The tile then only shows a
    /// message when clicked, and the menu has no icon refresh entry.
    /// </summary>
    private Button FilledShortcut(HomeLink link)
    {
        var address = SiteIcons.Website(link.Url);
        var tile = CreateButton("Åbn " + link.Name, () =>
        {
            if (address is not null) Open(address.AbsoluteUri);
            else feedback.Text = "Genvejens adresse er ugyldig. Højreklik for at redigere den.";
        }, false);
        var content = new StackPanel();
        var iconView = ShortcutIcon(link, 39);
        iconView.HorizontalAlignment = HorizontalAlignment.Center;
        content.Children.Add(iconView);
        var name = Label(link.Name, 14, true);
        name.Margin = new Thickness(0, 5, 0, 0);
        name.TextWrapping = TextWrapping.NoWrap;
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.TextAlignment = TextAlignment.Center;
        content.Children.Add(name);
        tile.Content = content;
        // Shows the site's host name when the address is valid, falling back to the link's name.
        tile.ToolTip = address?.Host ?? link.Name;
        tile.SetResourceReference(BackgroundProperty, "CardSurface");
        var menu = new ContextMenu();
        AddShortcutMenu(menu, "Redigér genvej", () => EditShortcut(link.Slot!.Value, link));
        if (address is not null) AddShortcutMenu(menu, "Hent ikon igen", () => UpdateSiteIcon(link, address));
        AddShortcutMenu(menu, "Fjern genvej", () =>
        {
            if (!Confirm("Vil du fjerne genvejen til " + link.Name + "?")) return;
            // Re-reads the file before filtering so a change made since the page was drawn is
            // kept, then deletes the cached icon by id when one was saved.
            Execute(() => { WriteAlertData(HomeLinksFile, ReadHomeLinks().Where(item => item.Id != link.Id).ToArray()); if (File.Exists(IconFile(link.Id))) File.Delete(IconFile(link.Id)); Render(); });
        });
        tile.ContextMenu = menu;
        StyleShortcut(tile);
        return tile;
    }

    private static void StyleShortcut(Button tile)
    {
        tile.MinHeight = 85;
        tile.HorizontalAlignment = HorizontalAlignment.Stretch;
        tile.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        tile.Padding = new Thickness(6);
        tile.Margin = new Thickness(0, 0, 10, 10);
    }

    private static void AddShortcutMenu(ContextMenu menu, string label, Action action)
    {
        var item = new MenuItem { Header = label };
        item.Click += (_, _) => action();
        menu.Items.Add(item);
    }

    /// <summary>
    /// Adds a link to an empty slot when before is null, or edits the given link. The address is
    /// limited to 2048 characters and the name to 65.
    /// </summary>
    private void EditShortcut(int position, HomeLink? before)
    {
        var panel = new StackPanel { Margin = new Thickness(22) };
        panel.Children.Add(Label(before is null ? "Tilføj en hjemmeside" : "Redigér genvej", 23, true));
        var address = PersonalField(panel, "Hjemmesidens adresse", 2048);
        var name = PersonalField(panel, "Navn · valgfrit", 65);
        address.Text = before?.Url ?? ""; name.Text = before?.Name ?? "";
        var error = Label("", 15, false); error.SetResourceReference(ForegroundProperty, "Critical"); panel.Children.Add(error);
        var buttons = new WrapPanel(); panel.Children.Add(buttons);
        var dialog = new Window { Title = $"Genvej i felt {position + 1}", Owner = this, Width = 500, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = panel };
        dialog.SetResourceReference(BackgroundProperty, "Canvas"); dialog.SetResourceReference(ForegroundProperty, "Ink");
        HomeLink? saved = null;
        var save = CreateButton("Gem genvej", () =>
        {
            var site = SiteIcons.Website(address.Text);
            if (site is null) { error.Text = "Skriv en gyldig hjemmesideadresse, f.eks. e-boks.dk."; return; }
            var existing = ReadHomeLinks();
            // Compares the slot's current occupant with the link the dialog was opened for. For
            // example, a slot that was empty when opened but has since been filled elsewhere gives
            // a non-null owner against a null before.Id, so saving is refused.
            var owner = existing.FirstOrDefault(item => item.Slot == position)?.Id;
            if (owner != before?.Id) { error.Text = "Feltet har ændret sig. Luk vinduet og prøv igen."; return; }
            // A blank name falls back to the host, so "e-boks.dk" saves with the name of the
            // parsed host. An edited link keeps its id, so its cached icon stays tied to it.
            var link = new HomeLink(before?.Id ?? Guid.NewGuid(), string.IsNullOrWhiteSpace(name.Text) ? site.Host : name.Text.Trim(), site.AbsoluteUri, position);
            // Removes any entry with the same id before appending, so an edit replaces the old
            // record instead of duplicating it.
            try { WriteAlertData(HomeLinksFile, existing.Where(item => item.Id != link.Id).Append(link).ToArray()); }
            catch (Exception exception) when (Recoverable(exception)) { error.Text = "Genvejen kunne ikke gemmes."; return; }
            saved = link; dialog.DialogResult = true;
        }, true);
        save.IsDefault = true; buttons.Children.Add(save);
        var cancel = CreateButton("Annullér", null, false); cancel.IsCancel = true; buttons.Children.Add(cancel);
        dialog.Loaded += (_, _) => address.Focus();
        // Closing with Escape or the cancel button leaves saved null, so nothing after this line
        // runs.
        if (dialog.ShowDialog() != true || saved is null) return;
        feedback.Text = "Genvejen er gemt.";
        // An icon cached for the old URL is deleted first. For a new link before is null, so the
        // URLs always differ and an icon is always fetched after the page is rebuilt.
        if (before?.Url != saved.Url && File.Exists(IconFile(saved.Id))) Execute(() => File.Delete(IconFile(saved.Id)));
        Render();
        if (before?.Url != saved.Url || !File.Exists(IconFile(saved.Id))) UpdateSiteIcon(saved, new Uri(saved.Url));
    }

    /// <summary>
    /// Builds the dashboard: a hero and a status panel that share one row, or stack on narrow
    /// windows, followed by the contact strip. In simple mode it adds quick cards and up to ten
    /// shortcuts, then a grid of tool tiles whose list depends on advanced.
    /// </summary>
    private void StudioDashboard()
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 23) };
        var left = new ColumnDefinition(); var gutter = new ColumnDefinition(); var right = new ColumnDefinition();
        grid.ColumnDefinitions.Add(left); grid.ColumnDefinitions.Add(gutter); grid.ColumnDefinitions.Add(right);
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var hero = StudioHero(); var status = StudioStatus();
        grid.Children.Add(hero); grid.Children.Add(status);
        // Below 760 px the right column and gutter collapse to zero. For example, at 700 px wide
        // the status panel moves to row 1, column 0, spanning all three columns beneath the hero.
        void Layout(double width)
        {
            var compact = width < 760;
            left.Width = new GridLength(1, GridUnitType.Star);
            right.Width = compact ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            gutter.Width = compact ? new GridLength(0) : new GridLength(19);
            Grid.SetColumn(status, compact ? 0 : 2);
            Grid.SetColumnSpan(status, compact ? 3 : 1);
            Grid.SetRow(status, compact ? 1 : 0);
        }
        // The first layout uses the scroll viewer's width because the new grid has no size yet;
        // later size changes use the grid's own width.
        Layout(scroll.ActualWidth);
        grid.SizeChanged += (_, args) => Layout(args.NewSize.Width);
        body.Children.Add(grid);
        StudioContact();
        if (!advanced)
        {
            var compactGrid = CompactGrid();
            AddCompact(compactGrid, "Min startside", "Åbn dine egne hjemmesider med ét klik.", 0, "Cyan", () => Navigate(15));
            AddCompact(compactGrid, "Vis Anders, hvad der skete", "Markér et problem på et skærmbillede.", 9, "Violet", () => Navigate(16));
            var links = ReadHomeLinks();
            if (links.Length > 0)
            {
                var market = Card("Mine hjemmesider", "Åbn dine gemte genveje.", "Ink");
                var shortcuts = new WrapPanel();
                market.Children.Add(shortcuts);
                // Takes the first ten links in stored order and skips any whose URL fails
                // validation, so fewer than ten buttons may appear.
                foreach (var link in links.Take(10))
                {
                    var url = SiteIcons.Website(link.Url);
                    if (url is null) continue;
                    var shortcut = CreateButton(link.Name, () => Open(url.AbsoluteUri), false);
                    var content = new StackPanel { Orientation = Orientation.Horizontal };
                    content.Children.Add(ShortcutIcon(link, 28));
                    var label = Label(link.Name, 15, true); label.VerticalAlignment = VerticalAlignment.Center;
                    label.Margin = new Thickness(0);
                    content.Children.Add(label);
                    shortcut.Content = content;
                    shortcuts.Children.Add(shortcut);
                }
                Action("Se alle genveje", () => Navigate(15), shortcuts, false);
            }
        }
        Section(advanced ? "Vælg et værktøj" : "Hvad vil du have hjælp til?");
        var tools = new UniformGrid { Columns = 2, Margin = new Thickness(0, 3, -12, 0) };
        // Allows about 260 px per tile column, clamped to 1..4: 900 px gives 3 columns and 200 px
        // gives 1.
        tools.SizeChanged += (_, args) => {
            var columns = Math.Clamp((int)(args.NewSize.Width / 260), 1, 4);
            if (tools.Columns != columns) tools.Columns = columns;
        };
        body.Children.Add(tools);
        var normalTools = new[]
        {
            (4 , "Test mit internet", "Tjek Wi-Fi, DNS og adgang til nettet", "Cyan"),
            (3 , "Frigør plads", "Se lagerplads og ryd op", "Violet"),
            (11, "Adgangskoder", "Åbn dine gemte login", "Warning"),
            (14, "Mine værktøjer", "Find hjælp til printer, lyd og backup", "Accent"),
            (13, "Servicehistorik", "Se arbejde udført af EvvoRio", "Good"),
            (9 , "Få hjælp af Anders", "Skriv, bed om et opkald eller et besøg", "Cyan")
        };
        var advancedTools = new[]
        {
            (2 , "Undersøg ydeevne", "Mål processor og hukommelse", "Cyan"),
            (5 , "Sikkerhed og scanning", "Se status for din beskyttelse", "Good"),
            (6 , "Windows-værktøjer", "Find indstillinger og systemværktøjer", "Violet"),
            (4 , "Test mit internet", "Tjek Wi-Fi, DNS og adgang til nettet", "Cyan"),
            (13, "Servicehistorik", "Se eller registrér et EvvoRio-besøg", "Accent"),
            (8 , "Rapporter og historik", "Find tidligere sundhedstjek", "Warning")
        };
        foreach (var item in advanced ? advancedTools : normalTools)
        {
            // The first tuple item is the page number, used both for the tile and for Navigate.
            var button = Tile(item.Item2, item.Item3, item.Item1, item.Item4, () => Navigate(item.Item1));
            button.MinHeight = 78;
            button.Margin = new Thickness(0, 0, 12, 12);
            tools.Children.Add(button);
        }
        if (!advanced) HomeExtras();
    }

    /// <summary>
    /// Falls back to a built-in phone number when the stored one is blank and to a built-in site
    /// when Https returns null for the stored website. The phone button copies the number inside
    /// Execute, which handles any clipboard failure.
    /// </summary>
    private void StudioContact()
    {
        var contact = data.Contact;
        var phone = string.IsNullOrWhiteSpace(contact.Phone) ? "12 34 56 78" : contact.Phone;
        var website = Https(contact.Website) ?? "https://helpdesk.example";
        var actions = new WrapPanel { Margin = new Thickness(15, 7, 7, 1) };
        var brand = Label("EvvoRio by Anders", 16, true); brand.VerticalAlignment = VerticalAlignment.Center;
        brand.Margin = new Thickness(0, 0, 15, 6);
        actions.Children.Add(brand);
        var copy = CreateButton(phone, () => Execute(() => { Clipboard.SetText(phone); feedback.Text = "Telefonnummeret er kopieret."; }), false);
        copy.ToolTip = "Kopiér telefonnummer"; AutomationProperties.SetName(copy, "Kopiér " + phone);
        actions.Children.Add(copy);
        Action("Besøg helpdesk.example", () => Open(website), actions, false);
        Action("Anmeld på Google", () => Open("https://g.page/r/REVIEW_ID/review"), actions, false);
        var strip = StudioSurface(actions, "CardSurface", 14); strip.Margin = new Thickness(0, 0, 0, 15);
        body.Children.Add(strip);
    }

}
