/*
 * Runs fixed PowerShell scripts and maps their single line of output to a Check. Updates and Disks
 * each give Read a title, a script, an interpreter and a fallback message. Read starts PowerShell,
 * waits at most 15 seconds and passes the trimmed standard output to the interpreter. An
 * interpreter returns null for output it does not recognise, and Read then reports Unknown with
 * the fallback message. The update script prints a count only when the search's result code is 2,
 * so empty output fails int.TryParse and becomes Unknown.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace EvvoRio.Tryghed;

internal static class ExtraChecks
{
    // Each command is fixed by the app. Unknown information is reported as unknown, never invented.
    internal static Task<Check> Updates(CancellationToken token) => Read(
        "Windows Update",
        "$session = New-Object -ComObject Microsoft.Update.Session\n$search = $session.CreateUpdateSearcher()\n$search.Online = $false\n$search.CanAutomaticallyUpgradeService = $false\n$result = $search.Search('IsInstalled=0 and IsHidden=0 and Type=''Software''')\nif ($result.ResultCode -eq 2) { [Console]::WriteLine($result.Updates.Count) }",
        value => int.TryParse(value, out var count) && count >= 0
            ? count == 0
                ? new Check("Windows Update", Severity.Good, "Ingen ventende softwareopdateringer i lokale Windows-data. Søg online i Windows Update for at få den nyeste status.")
                : new Check("Windows Update", Severity.Warning, $"{count} softwareopdatering(er) fundet i Windows' lokale opdateringsdata.")
            : null,
        "Lokale opdateringsdata kunne ikke læses. Søg efter opdateringer i Windows Update.",
        token);

    /// <summary>
    /// The script prints critical if any disk is Unhealthy, otherwise warning if any is Warning,
    /// and good only when every state is Healthy. No disks, or any other mix of states, prints
    /// nothing, which the switch turns into Unknown.
    /// </summary>
    internal static Task<Check> Disks(CancellationToken token) => Read(
        "Fysisk diskhelbred",
        "$disks = @(Get-PhysicalDisk)\nif ($disks.Count -eq 0) { return }\n$states = @($disks | ForEach-Object { [string]$_.HealthStatus })\nif ($states -contains 'Unhealthy') { [Console]::WriteLine('critical') }\nelseif ($states -contains 'Warning') { [Console]::WriteLine('warning') }\nelseif (@($states | Where-Object { $_ -ne 'Healthy' }).Count -eq 0) { [Console]::WriteLine('good') }",
        value => value switch
        {
            "critical" => new Check("Fysisk diskhelbred", Severity.Critical, "Windows melder om fejl på mindst ét fysisk drev. Sørg for at have backup, og kontakt EvvoRio."),
            "warning" => new Check("Fysisk diskhelbred", Severity.Warning, "Windows melder om en advarsel på mindst ét fysisk drev."),
            "good" => new Check("Fysisk diskhelbred", Severity.Good, "Windows melder god status for de fysiske drev, det kunne se."),
            _ => null
        },
        "Windows eller drevet gav ingen brugbar helbredsstatus.",
        token);

    private static async Task<Check> Read(string title, string script, Func<string, Check?> interpret, string unavailable, CancellationToken token)
    {
        // Standard output is decoded as UTF-8, and the line prepended to the script sets
        // PowerShell's console output to UTF-8 so that both sides agree.
        var start = new ProcessStartInfo("powershell.exe") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8 };
        start.ArgumentList.Add("-NoLogo"); start.ArgumentList.Add("-NoProfile"); start.ArgumentList.Add("-NonInteractive");
        start.ArgumentList.Add("-ExecutionPolicy"); start.ArgumentList.Add("Bypass"); start.ArgumentList.Add("-Command");
        start.ArgumentList.Add("[Console]::OutputEncoding=[System.Text.Encoding]::UTF8\n" + script);
        using var process = Process.Start(start) ?? throw new IOException("Windows-værktøjet kunne ikke startes.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        // Both streams start draining before the wait for exit, so a full pipe buffer cannot stall
        // PowerShell; standard error is awaited and discarded.
        var output = process.StandardOutput.ReadToEndAsync(timeout.Token);
        var error = process.StandardError.ReadToEndAsync(timeout.Token);
        try { await process.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException)
        {
            try { if (!process.HasExited) process.Kill(); } catch { }
            // Caller cancellation is rethrown; only the internal limit becomes an Unknown Check
            // that notes the long run.
            if (token.IsCancellationRequested) throw;
            return new Check(title, Severity.Unknown, unavailable + " Tjekket tog for lang tid.");
        }
        _ = await error;
        // Trimming lets output with a trailing newline still match, so "good\r\n" becomes "good".
        return interpret((await output).Trim()) ?? new Check(title, Severity.Unknown, unavailable);
    }
}
