using System.Diagnostics;

namespace EvvoRio.Tryghed;

/// <summary>
/// Runs Microsoft Defender's command-line scanner and turns its exit code into a check.
/// </summary>
internal static class DefenderScan
{
    /// <summary>
    /// No time limit, because a full scan can take hours. A scanner that cannot start throws for
    /// the caller to handle; cancelling kills the scanner and throws OperationCanceledException.
    /// </summary>
    internal static async Task<Check> Run(bool full, IProgress<string> progress, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var start = new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Windows Defender", "MpCmdRun.exe"),
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // ScanType 1 is a quick scan, 2 a full scan.
        start.ArgumentList.Add("-Scan");
        start.ArgumentList.Add("-ScanType");
        start.ArgumentList.Add(full ? "2" : "1");
        using var process = Process.Start(start) ?? throw new IOException("Microsoft Defender kunne ikke startes.");
        // Only this text, once the scanner runs, makes the page say "Scanning i gang".
        progress.Report(full ? "Defender kører en fuld scanning …" : "Defender kører en hurtig scanning …");
        try { await process.WaitForExitAsync(token); }
        catch (OperationCanceledException)
        {
            // The scanner may exit between the check and Kill, which then throws
            // InvalidOperationException.
            try { if (!process.HasExited) process.Kill(); }
            catch (InvalidOperationException) { }
            throw;
        }
        var kind = full ? "fuld" : "hurtig";
        return process.ExitCode switch
        {
            0 => new Check("Microsoft Defender", Severity.Good, $"Microsoft Defender har gennemført en {kind} scanning og fandt ingen trusler, der kræver handling."),
            2 => new Check("Microsoft Defender", Severity.Warning, $"Microsoft Defender fandt trusler, der kræver handling, under en {kind} scanning, eller scanningen kunne ikke gennemføres. Åbn Windows Sikkerhed, vælg Virus- og trusselsbeskyttelse og derefter Beskyttelseshistorik."),
            var code => new Check("Microsoft Defender", Severity.Unknown, $"Microsoft Defender afsluttede uden et sikkert resultat (kode {code}). Se Beskyttelseshistorik i Windows Sikkerhed."),
        };
    }
}
