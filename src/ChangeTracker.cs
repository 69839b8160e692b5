using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace EvvoRio.Tryghed;

/// <summary>A Windows update from the update log, with the day Windows says it was installed.</summary>
internal sealed record InstalledUpdate(string Id, string Description, DateTimeOffset InstalledOn);

internal static class ChangeTracker
{
    private const string UninstallPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>
    /// Reads the installed programs and the update log now and compares them with the previous
    /// journal. Blocks on the registry and WMI, so callers run it on a worker thread.
    /// </summary>
    internal static ChangeJournal Capture(ChangeJournal? previous, CancellationToken token)
    {
        var programs = new List<InstalledProgram>();
        // HKLM is read in both views because 32-bit installers register under the 32-bit one; the
        // label keeps the same subkey name in the two views apart.
        foreach (var (hive, view, label) in new[]
                 {
                     (RegistryHive.LocalMachine, RegistryView.Registry64, "HKLM64"),
                     (RegistryHive.LocalMachine, RegistryView.Registry32, "HKLM32"),
                     (RegistryHive.CurrentUser, RegistryView.Default, "HKCU"),
                 })
        {
            using var root = RegistryKey.OpenBaseKey(hive, view);
            using var uninstall = root.OpenSubKey(UninstallPath);
            if (uninstall is null) continue;
            foreach (var name in uninstall.GetSubKeyNames())
            {
                token.ThrowIfCancellationRequested();
                using var entry = uninstall.OpenSubKey(name);
                // Entries without a name, and parts Windows marks as system components, are not
                // shown in Windows' own list of programs either.
                if (entry?.GetValue("DisplayName") is not string display || display.Length == 0 || entry.GetValue("SystemComponent") is 1) continue;
                programs.Add(new InstalledProgram($@"{label}\{name}", display, entry.GetValue("DisplayVersion") as string ?? ""));
            }
        }
        var (updates, updateLogRead) = ReadUpdates(token);
        return Compare(previous, programs, updates, updateLogRead, DateTimeOffset.Now);
    }

    /// <summary>
    /// Without a previous journal this capture is the baseline and lists no change. Otherwise the
    /// previous changes are kept and the new ones appended: programs by registry key, and updates
    /// Windows dates after the previous capture.
    /// </summary>
    internal static ChangeJournal Compare(ChangeJournal? previous, IReadOnlyList<InstalledProgram> programs,
        IReadOnlyList<InstalledUpdate> updates, bool updateLogRead, DateTimeOffset now)
    {
        if (previous is null) return new ChangeJournal(now, programs.ToArray(), [], updateLogRead);
        var before = previous.Programs.ToDictionary(program => program.Key);
        var after = programs.ToDictionary(program => program.Key);
        var changes = new List<PcChange>();
        foreach (var program in programs)
        {
            if (!before.TryGetValue(program.Key, out var earlier)) changes.Add(new PcChange(now, "Installeret", $"{program.Name} {program.Version}".Trim()));
            else if (earlier.Version != program.Version) changes.Add(new PcChange(now, "Opdateret", $"{program.Name} {earlier.Version} → {program.Version}"));
        }
        changes.AddRange(previous.Programs.Where(program => !after.ContainsKey(program.Key))
            .Select(program => new PcChange(now, "Fjernet", $"{program.Name} {program.Version}".Trim())));
        // Windows gives only the day of installation, so an update is dated midnight of that day:
        // one installed later on the day of the previous capture is not counted.
        changes.AddRange(updates.Where(update => update.InstalledOn > previous.Captured)
            .Select(update => new PcChange(update.InstalledOn, "Windows-opdatering", $"{update.Id} {update.Description}".Trim())));
        return new ChangeJournal(now, programs.ToArray(), [.. previous.Changes, .. changes], updateLogRead);
    }

    /// <summary>
    /// The update log from WMI. A failed query gives no updates and false, which the journal keeps as
    /// UpdateLogRead; an entry whose date does not parse (older systems give a hex timestamp) is skipped.
    /// </summary>
    private static (IReadOnlyList<InstalledUpdate> Updates, bool Read) ReadUpdates(CancellationToken token)
    {
        var updates = new List<InstalledUpdate>();
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT HotFixID, Description, InstalledOn FROM Win32_QuickFixEngineering");
            using var results = searcher.Get();
            foreach (var item in results)
            {
                using (item)
                {
                    token.ThrowIfCancellationRequested();
                    // InstalledOn is a string such as "5/16/2019", written in US order whatever the
                    // language of Windows.
                    if (item["InstalledOn"] is string text
                        && DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var installed))
                    {
                        updates.Add(new InstalledUpdate(item["HotFixID"] as string ?? "", item["Description"] as string ?? "", new DateTimeOffset(installed)));
                    }
                }
            }
            return (updates, true);
        }
        catch (Exception error) when (error is ManagementException or COMException or UnauthorizedAccessException)
        {
            return ([], false);
        }
    }
}
