using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace EvvoRio.Tryghed;

internal static class InternetOverview
{
    /// <summary>
    /// The three checks page 4 promises, in its order: the local connection, a name lookup and
    /// Google's answer.
    /// </summary>
    internal static async Task<Check[]> Run(CancellationToken token, IProgress<WorkStep> progress)
    {
        progress.Report(new WorkStep(0, "Tjekker din lokale forbindelse …"));
        var local = LocalConnection();
        progress.Report(new WorkStep(33, "Slår en webadresse op …"));
        var lookup = await Lookup(token);
        progress.Report(new WorkStep(67, "Venter på svar fra Google …"));
        return [local, lookup, await Diagnostics.Internet(token)];
    }

    private static Check LocalConnection()
    {
        // Counted as Diagnostics.Network counts them: adapters that are up, without loopback and tunnels.
        var active = NetworkInterface.GetAllNetworkInterfaces().Count(adapter => adapter.OperationalStatus == OperationalStatus.Up
            && adapter.NetworkInterfaceType is not NetworkInterfaceType.Loopback and not NetworkInterfaceType.Tunnel);
        return active > 0
            ? new Check("Lokal forbindelse", Severity.Good, $"{active} aktiv(e) netværksadapter(e) fundet. Det viser forbindelsen til dit lokale netværk, ikke til internettet.")
            : new Check("Ingen lokal forbindelse", Severity.Critical, "Der er ingen aktiv netværksadapter. Tjek, om Wi-Fi er slået til, eller om netværkskablet sidder i.");
    }

    private static async Task<Check> Lookup(CancellationToken token)
    {
        try
        {
            var addresses = await Dns.GetHostAddressesAsync("www.google.com", token);
            if (addresses.Length > 0)
            {
                return new Check("Opslag af webadresse", Severity.Good, "www.google.com blev slået op. Din pc kan finde adresser på internettet.");
            }
        }
        catch (SocketException) { }
        return new Check("Opslag af webadresse fejlede", Severity.Warning, "www.google.com kunne ikke slås op. Hjemmesider kan være svære at åbne, selv om forbindelsen virker.");
    }
}
