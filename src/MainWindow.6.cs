/*
 * Small helper classes hold references to parts of a MainWindow and expose handlers that act on
 * it. They mark a problem picture, save a service visit, switch the overview between wide and
 * narrow layouts, open links and shortcuts, export a service report as PDF, and filter navigation
 * or toggle advanced mode. Their fields must be set before any handler runs, because each handler
 * reads them without checks. ConfirmWindowsSignInAsync confirms the current Windows user, first
 * through Windows Hello consent and otherwise through a password prompt, and a shared flag blocks
 * a second call while one is running.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using Microsoft.Win32;
using Windows.Security.Credentials.UI;

namespace EvvoRio.Tryghed;

internal sealed partial class MainWindow : Window
{
    private sealed partial class u
    {
        /// <summary>
        /// Window whose problemMarks, problemImage and Render the handlers below use.
        /// </summary>
        public MainWindow nh;
        public Canvas picture;
        /// <summary>
        /// Rectangle being dragged out and its start point; both are null when no drag is under
        /// way.
        /// </summary>
        public System.Windows.Shapes.Rectangle? draft;
        public Point? origin;
        /// <summary>
        /// Takes the unfinished rectangle off the canvas and resets both fields so the next press
        /// starts a new drag.
        /// </summary>
        internal void CancelDraft(object sender, System.Windows.Input.MouseEventArgs args)
        {
            if (draft != null)
            {
                picture.Children.Remove(draft);
            }
            draft = null;
            origin = null;
        }
        internal void UndoMark()
        {
            // Returns early on an empty list, since RemoveAt(-1) would throw; otherwise only the
            // last added mark goes and the picture is redrawn.
            if (nh.problemMarks.Count == 0)
            {
                return;
            }
            nh.problemMarks.RemoveAt(nh.problemMarks.Count - 1);
            nh.Render();
        }
        internal void ClearImage()
        {
            nh.problemImage = null;
            // Marks are cleared together with the image so they are not drawn over the next
            // picture.
            nh.problemMarks.Clear();
            nh.Render();
        }
        internal void SaveImageDefault()
        {
            nh.SaveProblemImage(false);
        }
        internal void SaveImageAlternate()
        {
            nh.SaveProblemImage(true);
        }
    }
    
    private sealed class ServiceVisitEntry
    {
        public DatePicker date;
        public TextBox technician;
        public TextBox work;
        public TextBlock error;
        public MainWindow owner;
        public TextBox next;
        public TextBox issue;
        public Window dialog;
        internal void Save()
        {
            System.Nullable<System.DateTime> selected = date.SelectedDate;
            // Needs a date no later than today, plus technician and work text that is not only
            // whitespace. A date of tomorrow is rejected and today's is accepted; next and issue
            // may be empty.
            if (!selected.HasValue || selected.GetValueOrDefault().Date > System.DateTime.Today || string.IsNullOrWhiteSpace(technician.Text) || string.IsNullOrWhiteSpace(work.Text))
            {
                error.Text = "Vælg en gyldig besøgsdato, og udfyld tekniker og udført arbejde.";
                return;
            }
            DateTime visitDate = selected.GetValueOrDefault();
            try
            {
                // Trimmed texts are appended to the journal under data.Root, with the visit at
                // midnight of the chosen day and default snapshots. Setting DialogResult closes
                // the modal dialog only after the append returns.
                new ServiceJournal(owner.data.Root).Append(new ServiceVisit(new DateTimeOffset(visitDate.Date), work.Text.Trim(), next.Text.Trim(), default(Snapshot), default(Snapshot), technician.Text.Trim(), issue.Text.Trim()));
                dialog.DialogResult = true;
            }
            catch (Exception exception)
            when (MainWindow.Recoverable(exception))
            {
                error.Text = "Servicebesøget kunne ikke gemmes. Prøv igen.";
            }
        }
    }

    private sealed class OverviewLayout
    {
        public ColumnDefinition left;
        public ColumnDefinition gutter;
        public ColumnDefinition right;
        public Border status;
        public MainWindow owner;
        public UniformGrid tools;
        internal void ApplyWidth(double width)
        {
            // At 800 or wider: left is 1.85*, the gutter is 14 px, right is 1*, and status sits at
            // row 0, column 2. At 799: left is 1*, gutter and right are 0 px, and status moves to
            // row 1, column 0 with a 12 px top margin.
            bool wide = width >= 800d;
            left.Width = new GridLength(wide ? 1.85 : 1d, GridUnitType.Star);
            gutter.Width = new GridLength(wide ? 14 : 0);
            right.Width = new GridLength(wide ? 1 : 0, wide ? GridUnitType.Star : GridUnitType.Pixel);
            Grid.SetRow(status, wide ? 0 : 1);
            Grid.SetColumn(status, wide ? 2 : 0);
            status.Margin = new Thickness(0d, wide ? 0 : 12, 0d, 0d);
        }
        internal void OnSizeChanged(object sender, SizeChangedEventArgs args)
        {
            ApplyWidth(args.NewSize.Width);
        }
        internal void GoToPage15()
        {
            owner.Navigate(15);
        }
        internal void GoToPage16()
        {
            owner.Navigate(16);
        }
        internal void GoToPage15Again()
        {
            owner.Navigate(15);
        }
        internal void OnToolsSizeChanged(object sender, SizeChangedEventArgs args)
        {
            // A width of 600 gives 2 columns, 850 or more gives 3, and below 490 gives 1; Columns
            // is written only when the breakpoint changes.
            int columns = args.NewSize.Width >= 850d ? 3 : args.NewSize.Width >= 490d ? 2 : 1;
            if (tools.Columns != columns)
            {
                tools.Columns = columns;
            }
        }
    }
    
    private sealed class LinkCommand
    {
        public System.Uri url;
        public MainWindow.OverviewLayout layout;
        internal void Open()
        {
            // AbsoluteUri hands over the full escaped form of the address.
            layout.owner.Open(url.AbsoluteUri);
        }
    }
    
    private sealed class ShortcutCommand
    {
        public System.ValueTuple<int, string, string, string> item;
        public MainWindow.OverviewLayout layout;
        internal void Go()
        {
            // Item1 holds the page number passed to Navigate.
            layout.owner.Navigate(item.Item1);
        }
    }
    
    private sealed class ReportExport
    {
        public ComboBox picker;
        public TextBox preview;
        public ServiceVisit[] visits;
        public Window dialog;
        public MainWindow owner;
        internal void OnVisitSelected(object sender, SelectionChangedEventArgs args)
        {
            // SelectedIndex is -1 when nothing is chosen, so the preview is left unchanged; the
            // picker items must follow the order of visits.
            if (picker.SelectedIndex >= 0)
            {
                preview.Text = ServicePdf.Preview(visits[picker.SelectedIndex]);
            }
        }
        internal void Export()
        {
            ServiceVisit visit = visits[picker.SelectedIndex];
            Microsoft.Win32.SaveFileDialog path = new Microsoft.Win32.SaveFileDialog
            {
                FileName = $"EvvoRio-Servicerapport-{visit.Finished:yyyy-MM-dd}.pdf",
                Filter = "PDF-dokument (*.pdf)|*.pdf"
            };
            // ShowDialog returns a nullable bool; both null and false count as a cancel.
            if (!path.ShowDialog(dialog).GetValueOrDefault())
            {
                return;
            }
            owner.Execute(
                delegate
                {
                    // The dialog closes only if Save returns without throwing inside the delegate.
                    ServicePdf.Save(path.FileName, visit);
                    owner.feedback.Text = "Servicerapporten er gemt som PDF.";
                    dialog.Close();
                }
            );
        }
    }
    
    private sealed class NavigationControls
    {
        public TextBox toolSearch;
        public DockPanel side;
        public MainWindow owner;
        internal void OnSearchChanged(object sender, TextChangedEventArgs args)
        {
            // An empty query matches every entry, so clearing the box shows all items again.
            string query = toolSearch.Text.Trim();
            for (int index = 0; index < owner.navigation.Items.Count; index++)
            {
                ((ListBoxItem)owner.navigation.Items[index]).Visibility = !MainWindow.Pages[index].Contains(query, StringComparison.CurrentCultureIgnoreCase) && !MainWindow.Menu[index].Contains(query, StringComparison.CurrentCultureIgnoreCase) ? Visibility.Collapsed : Visibility.Visible;
            }
        }
        internal void OnModeToggled(object sender, RoutedEventArgs args)
        {
            owner.advanced = !owner.advanced;
            ApplyMode();
        }
        internal void ApplyMode()
        {
            // Advanced mode opens a 224 px menu column and shows the side panel; the label names
            // the mode the button switches to.
            owner.menuColumn.Width = new GridLength(owner.advanced ? 224 : 0);
            side.Visibility = !owner.advanced ? Visibility.Collapsed : Visibility.Visible;
            string label = owner.advanced ? "Enkel visning" : "Avanceret visning";
            owner.mode.Content = label;
            // The automation name follows the label so screen readers announce the current button
            // text.
            System.Windows.Automation.AutomationProperties.SetName(owner.mode, label);
            // Each mode change returns to page 0.
            owner.Navigate(0);
        }
    }
    
    private sealed class SpeedTestLink
    {
        public string speed;
        public MainWindow owner;
        internal void Open()
        {
            owner.Open(speed);
        }
    }

    private async Task<bool> ConfirmWindowsSignInAsync()
    {
        // A call made while a check is running gets false at once; finally clears the flag on
        // every exit, including after awaits.
        if (verifyingWindowsSignIn)
        {
            return false;
        }
        verifyingWindowsSignIn = true;
        try
        {
            // The window handle parents the consent and password prompts to this window.
            nint handle = new WindowInteropHelper(this).Handle;
            if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000, 0))
            {
                UserConsentVerifierAvailability availability = await UserConsentVerifier.CheckAvailabilityAsync();
                if (availability == UserConsentVerifierAvailability.Available)
                {
                    UserConsentVerificationResult result = await UserConsentVerifierInterop.RequestVerificationForWindowAsync(handle, "Bekræft dit Windows-login for at åbne den gemte adgangskode.");
                    if (result == UserConsentVerificationResult.Verified)
                    {
                        return true;
                    }
                    feedback.Text = "Windows-bekræftelsen blev ikke gennemført. Adgangskoden er stadig skjult.";
                    return false;
                }
                // A missing device or a user without Windows Hello setup falls through to the
                // password prompt. Other unavailable states, such as a busy device or one disabled
                // by policy, end with false.
                if (availability != UserConsentVerifierAvailability.DeviceNotPresent && availability != UserConsentVerifierAvailability.NotConfiguredForUser)
                {
                    feedback.Text = "Windows kunne ikke tilbyde sikker bekræftelse lige nu.";
                    return false;
                }
            }
            // Below build 22000 the password prompt is the only path. Only Rejected sets a
            // message; any other result that is not Verified returns false silently.
            WindowsPassword.Result outcome = WindowsPassword.Verify(handle);
            if (outcome == WindowsPassword.Result.Rejected)
            {
                feedback.Text = "Windows kunne ikke bekræfte adgangskoden til den aktuelle konto.";
            }
            return outcome == WindowsPassword.Result.Verified;
        }
        catch (Exception exception) when (MainWindow.Recoverable(exception))
        {
            // Recoverable failures become false with a message; other exceptions propagate.
            feedback.Text = "Windows-login kunne ikke bekræftes.";
            return false;
        }
        finally
        {
            verifyingWindowsSignIn = false;
        }
    }
}
