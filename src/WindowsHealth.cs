using System.Management;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32;

namespace EvvoRio.Tryghed;

/// <summary>
/// Reads the machine's health from the registry and WMI. Each step catches what the registry and
/// WMI throw and reports that part as unknown, never invented.
/// </summary>
internal sealed class WindowsHealth
{
    private const string CurrentVersion = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    /// <summary>
    /// Runs on a worker thread; progress stays below 64 %, where Refresh takes over, and the token
    /// is checked between the steps.
    /// </summary>
    internal Snapshot Read(CancellationToken token, IProgress<WorkStep> progress)
    {
        var checks = new List<Check>();

        progress.Report(new WorkStep(2, "Læser Windows-version …"));
        var windows = Step(ReadWindows, "Windows-version: Ukendt");
        token.ThrowIfCancellationRequested();

        progress.Report(new WorkStep(10, "Læser computerens model og processor …"));
        var hardware = Step(ReadHardware, "Computermodel og processor: Ukendt");
        token.ThrowIfCancellationRequested();

        progress.Report(new WorkStep(18, "Måler lagerplads …"));
        var drives = ReadDrives(checks);
        token.ThrowIfCancellationRequested();

        // TickCount64 counts milliseconds since system start and cannot fail.
        var uptime = HealthRules.Uptime(TimeSpan.FromMilliseconds(Environment.TickCount64));
        checks.Add(uptime);

        progress.Report(new WorkStep(28, "Tjekker, om Windows venter på en genstart …"));
        checks.Add(Step(ReadRestart, new Check("Genstart", Severity.Unknown, "Det kunne ikke læses, om Windows venter på en genstart.")));
        token.ThrowIfCancellationRequested();

        progress.Report(new WorkStep(38, "Tjekker antivirus …"));
        checks.Add(Step(ReadAntivirus, new Check("Antivirus", Severity.Unknown, "Windows Sikkerhed kunne ikke fortælle, hvilket antivirusprogram der er aktivt.")));
        token.ThrowIfCancellationRequested();

        progress.Report(new WorkStep(48, "Tjekker Windows Firewall …"));
        checks.Add(Step(ReadFirewall, new Check("Windows Firewall", Severity.Unknown, "Indstillingerne for Windows Firewall kunne ikke læses.")));
        token.ThrowIfCancellationRequested();

        progress.Report(new WorkStep(56, "Læser batteriet …"));
        var battery = Step(ReadBattery, "Batteriniveau: Ukendt");
        token.ThrowIfCancellationRequested();

        return new Snapshot(DateTimeOffset.Now, windows, hardware, uptime.Detail, drives, checks, battery);
    }

    /// <summary>
    /// What the registry, WMI and drive queries throw when data is missing, denied or malformed;
    /// anything else is a bug and propagates.
    /// </summary>
    private static T Step<T>(Func<T> read, T unknown)
    {
        try { return read(); }
        catch (Exception error) when (Unreadable(error)) { return unknown; }
    }

    private static bool Unreadable(Exception error) => error is ManagementException or ExternalException
        or UnauthorizedAccessException or SecurityException or IOException or InvalidCastException or FormatException;

    /// <summary>
    /// The 64-bit view, so a 32-bit process still reads the real HKLM values rather than the
    /// WOW6432Node copies.
    /// </summary>
    private static RegistryKey? OpenMachineKey(string path)
    {
        using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        return machine.OpenSubKey(path);
    }

    private static string ReadWindows()
    {
        using var key = OpenMachineKey(CurrentVersion);
        if (key is null) return "Windows-version: Ukendt";
        var product = key.GetValue("ProductName") as string;
        var version = key.GetValue("DisplayVersion") as string;
        var buildText = key.GetValue("CurrentBuild") as string;
        // Windows 11 still writes "Windows 10" into ProductName, so build 22000 and later decides.
        if (product is not null && int.TryParse(buildText, out var build) && build >= 22000)
            product = product.Replace("Windows 10", "Windows 11", StringComparison.Ordinal);
        var parts = new[]
        {
            product,
            version is null ? null : "version " + version,
            buildText is null ? null : "build " + buildText,
        }.Where(part => !string.IsNullOrWhiteSpace(part)).ToArray();
        return parts.Length == 0 ? "Windows-version: Ukendt" : string.Join(" · ", parts);
    }

    private static string ReadHardware()
    {
        string? maker, model, processor;
        using (var bios = OpenMachineKey(@"HARDWARE\DESCRIPTION\System\BIOS"))
        {
            maker = (bios?.GetValue("SystemManufacturer") as string)?.Trim();
            model = (bios?.GetValue("SystemProductName") as string)?.Trim();
        }
        using (var cpu = OpenMachineKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
            processor = (cpu?.GetValue("ProcessorNameString") as string)?.Trim();
        var machine = string.Join(" ", new[] { maker, model }.Where(part => !string.IsNullOrEmpty(part)));
        return (machine.Length > 0 ? machine : "Computermodel: Ukendt") + " · "
            + (string.IsNullOrEmpty(processor) ? "Processor: Ukendt" : processor);
    }

    /// <summary>
    /// Each ready fixed drive becomes a DriveStatus and its storage check; a drive that cannot be
    /// measured gets an unknown check instead of invented sizes.
    /// </summary>
    private static List<DriveStatus> ReadDrives(List<Check> checks)
    {
        var drives = new List<DriveStatus>();
        DriveInfo[] all;
        try { all = DriveInfo.GetDrives(); }
        catch (Exception error) when (Unreadable(error))
        {
            checks.Add(new Check("Lager", Severity.Unknown, "Drevene kunne ikke læses."));
            return drives;
        }
        foreach (var drive in all)
        {
            try
            {
                if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
                var status = new DriveStatus(drive.Name, drive.AvailableFreeSpace, drive.TotalSize);
                drives.Add(status);
                checks.Add(status.Inspect());
            }
            catch (Exception error) when (Unreadable(error))
            {
                checks.Add(new Check("Lager på " + drive.Name, Severity.Unknown, "Drevets ledige plads kunne ikke læses."));
            }
        }
        return drives;
    }

    /// <summary>
    /// Component Based Servicing and Windows Update each create their key only while a restart is
    /// pending, so the key's presence is the signal.
    /// </summary>
    private static Check ReadRestart()
    {
        using var servicing = OpenMachineKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
        using var update = OpenMachineKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
        return servicing is not null || update is not null
            ? new Check("Genstart", Severity.Warning, "Windows venter på en genstart for at gøre en opdatering færdig. Gem dit arbejde, og vælg Genstart i Windows.")
            : new Check("Genstart", Severity.Good, "Windows melder ikke om en ventende genstart.");
    }

    /// <summary>
    /// productState bits 0xF000 hold the product's state (0 off, 1 on, 2 snoozed, 3 expired), so
    /// only 0x1000 there means switched on; bit 0x10 means its definitions are out of date.
    /// </summary>
    private static Check ReadAntivirus()
    {
        var current = new List<string>();
        var outdated = new List<string>();
        using var searcher = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT displayName, productState FROM AntiVirusProduct");
        using var products = searcher.Get();
        foreach (var product in products)
        {
            using (product)
            {
                // A product without a readable state would make "none enabled" a guess.
                if (product["productState"] is not uint state)
                    return new Check("Antivirus", Severity.Unknown, "Windows Sikkerhed kunne ikke fortælle, om antivirusprogrammet er slået til.");
                var name = product["displayName"] as string ?? "Antivirusprogram";
                if ((state & 0xF000) != 0x1000) continue;
                ((state & 0x10) == 0 ? current : outdated).Add(name);
            }
        }
        if (current.Count > 0)
            return new Check("Antivirus", Severity.Good, $"{string.Join(", ", current)} er slået til, og virusdefinitionerne er opdaterede.");
        if (outdated.Count > 0)
            return new Check("Antivirus", Severity.Warning, $"{string.Join(", ", outdated)} er slået til, men virusdefinitionerne er forældede. Åbn Windows Sikkerhed, og søg efter opdateringer.");
        return new Check("Antivirus", Severity.Critical, "Windows kan ikke se et aktivt antivirusprogram. Åbn Windows Sikkerhed, og slå Virus- og trusselsbeskyttelse til.");
    }

    /// <summary>
    /// One profile switched off is enough for a warning; otherwise all three must read as on, and
    /// a missing or odd value leaves the check unknown.
    /// </summary>
    private static Check ReadFirewall()
    {
        var states = new[] { "DomainProfile", "StandardProfile", "PublicProfile" }.Select(profile =>
        {
            using var key = OpenMachineKey(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + profile);
            return key?.GetValue("EnableFirewall") as int?;
        }).ToArray();
        if (states.Any(state => state == 0))
            return new Check("Windows Firewall", Severity.Warning, "Windows Firewall er slået fra for mindst én netværkstype. Åbn Windows Sikkerhed, og vælg Firewall og netværksbeskyttelse.");
        if (states.All(state => state == 1))
            return new Check("Windows Firewall", Severity.Good, "Windows Firewall er slået til for domæne-, private og offentlige netværk.");
        return new Check("Windows Firewall", Severity.Unknown, "Indstillingerne for Windows Firewall kunne ikke læses.");
    }

    private static string ReadBattery()
    {
        var charges = new List<string>();
        var found = false;
        using var searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT EstimatedChargeRemaining FROM Win32_Battery");
        using var batteries = searcher.Get();
        foreach (var battery in batteries)
        {
            using (battery)
            {
                found = true;
                if (battery["EstimatedChargeRemaining"] is { } charge) charges.Add($"{Convert.ToInt32(charge)} %");
            }
        }
        if (!found) return "Intet batteri fundet.";
        return charges.Count == 0 ? "Batteriniveau: Ukendt" : "Batteri: " + string.Join(" og ", charges);
    }
}
