/*
 * Gathers live Windows health readings and turns them into Danish text or Check results.
 * Performance takes two process snapshots and two GetSystemTimes readings about two seconds apart.
 * From these it derives whole-machine CPU load, per-process CPU share and the largest working
 * sets, and it adds the memory load from GlobalMemoryStatusEx. Internet tries ICMP ping first and
 * falls back to an HTTPS request only when no ping succeeds. Network and FlushDns stand alone,
 * while DriveStatus wraps one drive's byte counts and leaves its rating to HealthRules.Storage.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace EvvoRio.Tryghed;

public sealed record DriveStatus(string Name, long Free, long Total)
{
    /// <summary>
    /// A zero or negative total reports 0 % instead of dividing by zero.
    /// </summary>
    public double PercentFree => Total <= 0 ? 0 : 100.0 * Free / Total;
    /// <summary>
    /// Divides by 2^30, so 53,687,091,200 bytes shows as 50 GB to one decimal, with separators from
    /// the current culture.
    /// </summary>
    public static string Size(long bytes) => $"{bytes / 1_073_741_824.0:N1} GB";
    public Check Inspect() =>
        new Check("Lager på " + Name, HealthRules.Storage(Free, Total), $"{Size(Free)} ledig af {Size(Total)} ({PercentFree:N0} % ledig).");
}

public static partial class Diagnostics
{
    /// <summary>
    /// Cancelling the token during the two-second delay ends the method with an
    /// OperationCanceledException, and the finally block still disposes the fetched processes.
    /// </summary>
    public static async Task<string> Performance(CancellationToken token)
    {
        // The same Process array is read before and after the delay, so each process's CPU time
        // can be paired by Id.
        var processes = Process.GetProcesses();
        try
        {
            var before = ReadProcesses(processes);
            GetSystemTimes(out var startIdle, out var startKernel, out var startUser);
            var sample = Stopwatch.GetTimestamp();
            await Task.Delay(TimeSpan.FromSeconds(2), token);
            var seconds = Stopwatch.GetElapsedTime(sample);
            // Only this second call's success is checked; the startKernel != 0 test below stands
            // in for the first call having filled its values.
            var finished = GetSystemTimes(out var endIdle, out var endKernel, out var endUser);
            var kernelTime = endKernel - startKernel;
            // Windows counts idle time inside kernel time, so kernel plus user is the total and
            // busy time is total minus idle: 1,000 total units with 700 idle gives 30 %.
            var totalTime = kernelTime + endUser - startUser;
            var cpu = finished && totalTime > 0 && endIdle - startIdle <= totalTime && startKernel != 0
                ? $"Processorbelastning: {100.0 * (totalTime - (endIdle - startIdle)) / totalTime:N0} %"
                : "Processorbelastning: Ukendt";
            var after = ReadProcesses(processes);
            // GlobalMemoryStatusEx needs Length set to the structure's size before the call; Load
            // is then the percent of physical memory in use.
            var memory = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
            var ram = GlobalMemoryStatusEx(ref memory)
                ? $"Hukommelse i brug: {memory.Load} %"
                : "Hukommelsesforbrug: Ukendt";
            // Drops zero readings so idle processes do not fill the list, then keeps the five
            // largest.
            static IEnumerable<string> Top(IEnumerable<(string Name, double Value)> values) =>
                values.Where(i => i.Value > 0).OrderByDescending(i => i.Value).Take(5)
                    .Select(i => $"{i.Name}   {i.Value:N1} %");
            // Processes that started or ended during the delay appear in only one snapshot and are
            // skipped. The share is CPU time over elapsed time times logical processors, so 1 s of
            // CPU in a 2 s window on 4 processors gives 12.5 %.
            var lines = after.Where(pair => before.ContainsKey(pair.Key)).Select(pair =>
                {
                    var earlier = before[pair.Key];
                    var cpuTime = pair.Value.Cpu - earlier.Cpu;
                    var cpuShare = 100.0 * cpuTime.TotalSeconds / (seconds.TotalSeconds * Environment.ProcessorCount);
                    return (pair.Value.Name, cpuShare);
                });
            // Uses only the second snapshot; 524,288,000 bytes shows as 500 MB.
            var memoryLines = after.Values.OrderByDescending(item => item.Memory).Take(5)
                    .Select(item => $"{item.Name}   {item.Memory / 1_048_576.0:N0} MB");
            return $"{cpu}\n{ram}\nMålingen dækker cirka {seconds.TotalSeconds:N1} sekunder. Gentag den, mens computeren føles langsom.\n\nMest processorarbejde blandt læsbare processer\n{string.Join("\n", Top(lines).DefaultIfEmpty("Ingen målinger"))}\n\nStørst arbejdshukommelse blandt læsbare processer\n{string.Join("\n", memoryLines.DefaultIfEmpty("Ingen målinger"))}";
        }
        finally
        {
            foreach (var process in processes) process.Dispose();
        }
    }

    /// <summary>
    /// A process that exits or refuses access while it is read is left out, so the rest are the
    /// "læsbare processer" Performance names.
    /// </summary>
    internal static Dictionary<int, (string Name, TimeSpan Cpu, long Memory)> ReadProcesses(Process[] processes)
    {
        var values = new Dictionary<int, (string Name, TimeSpan Cpu, long Memory)>();
        foreach (var process in processes)
        {
            try { values[process.Id] = (process.ProcessName, process.TotalProcessorTime, process.WorkingSet64); }
            catch (Exception error) when (error is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        }
        return values;
    }

    /// <summary>
    /// Lists adapters that are up, leaving out loopback and tunnel ones, as description plus a
    /// simple type label; reachability is never tested, as the returned text says.
    /// </summary>
    public static string Network()
    {
        var active = (from adapter in NetworkInterface.GetAllNetworkInterfaces()
                      where adapter.OperationalStatus == OperationalStatus.Up
                          && adapter.NetworkInterfaceType is not NetworkInterfaceType.Loopback and not NetworkInterfaceType.Tunnel
                      select adapter.Description + " · " + adapter.NetworkInterfaceType switch
                      {
                          NetworkInterfaceType.Ethernet => "Ethernet",
                          NetworkInterfaceType.Wireless80211 => "Wi-Fi",
                          _ => "Anden adapter"
                      }).ToArray();
        return active.Length == 0
            ? "Ingen aktiv lokal adapter fundet. Internetadgang er ikke verificeret."
            : "Aktive lokale adaptere\n" + string.Join("\n", active) + "\nInternetadgang er ikke verificeret.";
    }

    public static async Task<Check> Internet(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var replies = new List<long>();
        // EVVORIO_PING_TARGET lets tests ping loopback instead of Google's public DNS server.
        var target = IPAddress.Parse(Environment.GetEnvironmentVariable("EVVORIO_PING_TARGET") ?? "8.8.8.8");
        using var ping = new Ping();
        try
        {
            // Three attempts with an 850 ms timeout each. A failed reply only loses its round-trip
            // time, while a PingException ends the loop early and keeps any replies already
            // collected.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                var reply = await ping.SendPingAsync(target, TimeSpan.FromMilliseconds(850), cancellationToken: token);
                if (reply.Status == IPStatus.Success) replies.Add(reply.RoundtripTime);
            }
        }
        catch (PingException) { token.ThrowIfCancellationRequested(); }
        // Three replies give Good and one or two give Warning; the average covers only successful
        // replies, so 20 and 40 ms give 30 ms.
        if (replies.Count > 0)
        {
            var description = $"Google svarede på {replies.Count} af {3} ping. Gennemsnitlig svartid: {replies.Average():N0} ms.";
            return replies.Count == 3 ? new Check("Google svarer", Severity.Good, description) : new Check("Google svarer nogle gange", Severity.Warning, description);
        }

        // Redirects are off, so a redirect answer stays a 3xx instead of being followed, and only
        // 204 counts as success. The 4 s Timeout surfaces as an OperationCanceledException, which
        // the filtered catch swallows when the caller did not cancel.
        using var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(4) };
        try
        {
            using var response = await client.GetAsync("https://www.google.com/generate_204", HttpCompletionOption.ResponseHeadersRead, token);
            if (response.StatusCode == HttpStatusCode.NoContent)
            {
                return new Check("Google svarer via HTTPS", Severity.Good, "Ping gav intet svar, men vi kunne nå Google over en almindelig internetforbindelse.");
            }
        }
        catch (HttpRequestException) { token.ThrowIfCancellationRequested(); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { }
        // Rethrows caller cancellation that was not raised inside the request; any other status
        // code or network failure ends in Unknown.
        token.ThrowIfCancellationRequested();
        return new Check("Forbindelsen kunne ikke bekræftes", Severity.Unknown, "Vi fik ikke det forventede svar fra Google. Tjek, om Wi-Fi er slået til, eller prøv at åbne en hjemmeside.");
    }

    public static async Task<string> FlushDns(CancellationToken token)
    {
        // Uses ipconfig's full path under the system directory and passes /flushdns as a separate
        // argument.
        var start = new ProcessStartInfo { FileName = System.IO.Path.Combine(Environment.SystemDirectory, "ipconfig.exe"), UseShellExecute = false, CreateNoWindow = true };
        start.ArgumentList.Add("/flushdns");
        using var process = Process.Start(start) ?? throw new IOException("Windows-værktøjet kunne ikke startes.");
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(15));
        try { await process.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException)
        {
            // An InvalidOperationException from Kill is ignored so that a timeout still reaches
            // its message.
            try { if (!process.HasExited) process.Kill(); }
            catch (InvalidOperationException) { }
            // Caller cancellation is rethrown; only the internal 15 second limit becomes a
            // message.
            if (token.IsCancellationRequested) throw;
            return "Windows svarede ikke inden for 15 sekunder. Resultatet er ukendt.";
        }
        // Exit code 0 is read as success, and any other code is shown to the user.
        return process.ExitCode == 0
            ? "Windows melder, at gemte internetadresser er ryddet."
            : $"Windows kunne ikke rydde gemte internetadresser (kode {process.ExitCode}).";
    }

    /// <summary>
    /// Field order and widths follow the native MEMORYSTATUSEX layout, which the default sequential
    /// struct layout passes through unchanged.
    /// </summary>
    private struct MemoryStatus
    {
        public uint Length;
        public uint Load;
        public ulong TotalPhysical;
        public ulong AvailablePhysical;
        public ulong TotalPage;
        public ulong AvailablePage;
        public ulong TotalVirtual;
        public ulong AvailableVirtual;
        public ulong Extended;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemTimes(out ulong idle, out ulong kernel, out ulong user);
}
