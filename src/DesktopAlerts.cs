using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;
using Windows.UI.Notifications;
using ToastXml = Windows.Data.Xml.Dom.XmlDocument;

namespace EvvoRio.Tryghed;

/// <summary>
/// Windows toasts for an unpackaged app: the process gets an app user model id registered for the
/// current user, and a click on a toast opens a URL protocol that starts this exe with
/// --notification.
/// </summary>
internal static class DesktopAlerts
{
    private const string AppId = "EvvoRio.Tryghed";
    private const string Scheme = "evvorio-tryghed";

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string appId);

    /// <summary>
    /// Main calls this before any window exists, as the id must be set before the app shows UI.
    /// Nothing here may stop the app from starting: if registration fails, Windows refuses the
    /// toasts later and Show reports false.
    /// </summary>
    internal static void RegisterProcess()
    {
        // The HRESULT is ignored for the same reason; toasts are matched to the registered id.
        _ = SetCurrentProcessExplicitAppUserModelID(AppId);
        try
        {
            using (var id = Registry.CurrentUser.CreateSubKey(@"Software\Classes\AppUserModelId\" + AppId))
                id.SetValue("DisplayName", "EvvoRio Tryghed");
            if (Environment.ProcessPath is not { } exe) return;
            using var protocol = Registry.CurrentUser.CreateSubKey(@"Software\Classes\" + Scheme);
            protocol.SetValue("", "URL:EvvoRio Tryghed");
            // The empty "URL Protocol" value is what marks the key as a URL protocol.
            protocol.SetValue("URL Protocol", "");
            using var command = protocol.CreateSubKey(@"shell\open\command");
            command.SetValue("", $"\"{exe}\" --notification");
        }
        catch (Exception error) when (error is UnauthorizedAccessException or SecurityException or IOException) { }
    }

    /// <summary>
    /// True only when Windows took the toast. A toast with the same key replaces the older one.
    /// </summary>
    internal static bool Show(string title, string detail, string key)
    {
        try
        {
            var xml = new ToastXml();
            xml.LoadXml($"<toast launch=\"{Scheme}:\" activationType=\"protocol\"><visual><binding template=\"ToastGeneric\"><text/><text/></binding></visual></toast>");
            // Text nodes are escaped by the DOM, so any characters in title and detail stay text.
            var texts = xml.GetElementsByTagName("text");
            texts.Item(0).AppendChild(xml.CreateTextNode(title));
            texts.Item(1).AppendChild(xml.CreateTextNode(detail));
            var notifier = ToastNotificationManager.CreateToastNotifier(AppId);
            // Reading Setting throws until this app id has shown its first toast; the toast is
            // then tried all the same, and only a setting that was read can refuse it.
            try { if (notifier.Setting != NotificationSetting.Enabled) return false; }
            catch (Exception) { }
            notifier.Show(new ToastNotification(xml) { Tag = key, Group = "EvvoRio" });
            return true;
        }
        // WinRT failures surface as many exception types, and every one means Windows did not
        // take the toast.
        catch (Exception) { return false; }
    }
}
