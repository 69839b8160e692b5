/*
 * Tests for the network diagnostics. One test runs InternetOverview with the ping aimed at
 * loopback, so the ping check answers without a network. The others check the adapter text from
 * Diagnostics.Network and that Diagnostics.ReadProcesses drops a process that has already exited.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;

namespace EvvoRio.Tryghed.Tests;

/// <summary>
/// The test changes a process-wide environment variable, so it shares the "Environment" collection
/// to keep from running in parallel with the other tests in it.
/// </summary>
[Collection("Environment")]
public class InternetTests
{
    [Fact]
    public async Task OverviewRunsThreeChecksWithThePingAnswered()
    {
        var saved = Environment.GetEnvironmentVariable("EVVORIO_PING_TARGET");
        // The previous value is kept in saved and put back in finally, even if an assertion fails.
        Environment.SetEnvironmentVariable("EVVORIO_PING_TARGET", "127.0.0.1");
        try
        {
            var checks = await InternetOverview.Run(CancellationToken.None, new Progress<WorkStep>());

            // The checks come in a fixed order: the local check first and the ping check last.
            Assert.Equal(3, checks.Length);
            // The local check agrees with the adapters Network lists; the lookup depends on the network.
            Assert.Equal(Diagnostics.Network().StartsWith("Aktive lokale adaptere"), checks[0].Level == Severity.Good);
            Assert.Equal(Severity.Good, checks[2].Level);
        }
        finally { Environment.SetEnvironmentVariable("EVVORIO_PING_TARGET", saved); }
    }
}

public class DiagnosticsTests
{
    [Fact]
    public void NetworkLeavesOutLoopbackAndSaysInternetIsNotVerified()
    {
        var text = Diagnostics.Network();
        var loopback = NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback).Select(adapter => adapter.Description + " · ");

        Assert.EndsWith("Internetadgang er ikke verificeret.", text);
        // Each loopback adapter is matched by its description followed by " · ", and no line may
        // begin with that.
        Assert.DoesNotContain(text.Split('\n'), line => loopback.Any(line.StartsWith));
    }

    [Fact]
    public void ReadProcessesLeavesOutAnExitedProcess()
    {
        using var current = Process.GetCurrentProcess();
        // The command must finish before ReadProcesses runs, so that this process has exited. This
        // needs dotnet on the PATH.
        using var exited = Process.Start("dotnet", "--version")!;
        exited.WaitForExit();

        var read = Diagnostics.ReadProcesses([current, exited]);

        Assert.Equal(current.ProcessName, read[current.Id].Name);
        Assert.False(read.ContainsKey(exited.Id));
    }
}
