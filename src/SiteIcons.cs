using System.Net.Http;

namespace EvvoRio.Tryghed;

internal static class SiteIcons
{
    // One client for all fetches; the cap makes a larger body fail instead of filling memory.
    private static readonly HttpClient client = new() { Timeout = TimeSpan.FromSeconds(10), MaxResponseContentBufferSize = 1_048_576 };

    /// <summary>
    /// Text without "://" is taken as a bare host such as "e-boks.dk" and gets https; only http and
    /// https addresses with a host and no user name or password pass, so a typed "javascript:" or
    /// "https://bank.dk@evil.example" is refused.
    /// </summary>
    internal static Uri? Website(string text)
    {
        var trimmed = text.Trim();
        if (!trimmed.Contains("://")) trimmed = "https://" + trimmed;
        return Uri.TryCreate(trimmed, UriKind.Absolute, out var site)
            && (site.Scheme == Uri.UriSchemeHttp || site.Scheme == Uri.UriSchemeHttps)
            && site.Host.Length > 0 && site.UserInfo.Length == 0
            ? site
            : null;
    }

    /// <summary>
    /// Asks the site's own scheme, host and port for /favicon.ico; null means no icon, whatever the
    /// reason. The caller decodes the bytes.
    /// </summary>
    internal static async Task<byte[]?> Fetch(Uri site, CancellationToken token)
    {
        try
        {
            var data = await client.GetByteArrayAsync(new Uri(site, "/favicon.ico"), token);
            return data.Length > 0 ? data : null;
        }
        // An error status, a failed connection and a body over the cap all arrive as HttpRequestException.
        catch (HttpRequestException) { return null; }
        // The client's time-out arrives as a cancellation; the caller's own cancellation still propagates.
        catch (OperationCanceledException) when (!token.IsCancellationRequested) { return null; }
    }
}
