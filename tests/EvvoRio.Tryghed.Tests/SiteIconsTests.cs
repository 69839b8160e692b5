/*
 * Tests for SiteIcons. Website must turn typed text into an https address and refuse other schemes
 * and user info. Fetch is run against a one-request HttpListener on a free loopback port, which
 * serves the icon only at /favicon.ico.
 */
using System.Net;
using System.Net.Sockets;

namespace EvvoRio.Tryghed.Tests;

public class SiteIconsTests
{
    [Fact]
    public void WebsiteAddsHttpsToABareHost() =>
        Assert.Equal("https://e-boks.dk/", SiteIcons.Website("  e-boks.dk ")?.AbsoluteUri);

    [Theory]
    [InlineData("javascript:alert(1)")]
    [InlineData("javascript://e-boks.dk/%0Aalert(1)")]
    [InlineData("https://bank.dk@evil.example/")]
    public void WebsiteRefusesOtherSchemesAndUserInfo(string text) => Assert.Null(SiteIcons.Website(text));

    [Fact]
    public async Task FetchReturnsTheSitesFavicon()
    {
        byte[] icon = [0, 0, 1, 0, 1, 0];
        Assert.Equal(icon, await FetchFrom(HttpStatusCode.OK, icon));
    }

    [Fact]
    public async Task FetchGivesNullForAMissingIcon() => Assert.Null(await FetchFrom(HttpStatusCode.NotFound, [1, 2, 3]));

    /// <summary>
    /// Serves one request on loopback: body and status for /favicon.ico, 404 for any other path, so
    /// the icon only arrives when Fetch asks the site's root for it.
    /// </summary>
    private static async Task<byte[]?> FetchFrom(HttpStatusCode status, byte[] body)
    {
        // Port 0 lets the system choose a free port, and the TcpListener is stopped so that
        // HttpListener can bind to it.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var found = context.Request.Url?.AbsolutePath == "/favicon.ico";
            context.Response.StatusCode = found ? (int)status : 404;
            if (found) await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });
        // The page address has a path and a query, so the icon only comes back if Fetch asks the
        // root for /favicon.ico.
        var data = await SiteIcons.Fetch(new Uri($"http://127.0.0.1:{port}/login?next=1"), CancellationToken.None);
        // Awaiting the server makes sure its request finished, and that any error it hit shows up,
        // before the listener is disposed.
        await serve;
        return data;
    }
}
