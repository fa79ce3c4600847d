/*
 * Screens user-supplied stream URLs and content types before playback. ValidateSyntax makes
 * offline checks on scheme, credentials, port, host name, literal IP addresses and known
 * page-hosting sites. Validate runs those checks first. For DNS host names only, it then resolves
 * the host through a replaceable resolver and refuses the URL if any returned address is blocked.
 * CheckContentType is a separate static check on a content-type string, and every result comes
 * back as a UrlCheck holding either the parsed Uri or an error message.
 */
namespace REPOCinema.Core;

using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;

/// <summary>
/// Outcome of a stream URL or content-type check: Ok, or an Error message.
/// Uri is set when a URL passed.
///
/// The policy behind it is deliberately tight: HTTPS only, no userinfo,
/// no private/loopback/link-local/reserved targets, a content-type check,
/// and hosts whose URLs are pages rather than media are rejected.
/// </summary>
public sealed class UrlCheck
{
    /// <summary>
    /// True only when the check passed; Error stays null in that case, since the success paths
    /// never set it.
    /// </summary>
    public bool Ok;
    public string Error;
    public Uri Uri;
    /// <summary>
    /// Failure factory: Ok is false, the message goes in Error, and Uri is left null.
    /// </summary>
    public static UrlCheck Fail(string e) => new UrlCheck { Ok = false, Error = e };
}

public sealed class CinemaUrlValidator
{
    /// <summary>
    /// Compared against the trimmed input, counted in characters.
    /// </summary>
    public const int MaxLength = 2048;
    public const int MaxRedirects = 5;

    // Sites whose URLs are pages rather than video media.
    private static readonly string[] PageHosts =
    {
        "youtube.com", "youtu.be", "twitch.tv", "netflix.com",
        "vimeo.com", "dailymotion.com", "tiktok.com",
    };

    /// <summary>
    /// Host-name resolver used only by Validate; the constructor lets a caller swap in another
    /// lookup, e.g. a fixed table.
    /// </summary>
    private readonly Func<string, IPAddress[]> _resolve;

    public CinemaUrlValidator(Func<string, IPAddress[]> resolve = null)
    {
        // Null falls back to the system DNS lookup.
        _resolve = resolve ?? Dns.GetHostAddresses;
    }

    /// <summary>Syntax + literal-IP checks only. Does not touch the network,
    /// so DNS names that resolve private pass here; use Validate for those.</summary>
    public UrlCheck ValidateSyntax(string input)
    {
        // Null, empty and whitespace-only input all fail here, before trimming.
        if (string.IsNullOrWhiteSpace(input)) return UrlCheck.Fail("URL is empty.");
        input = input.Trim();
        if (input.Length > MaxLength) return UrlCheck.Fail("URL is too long.");
        // Runs after trimming, so only inner spaces or control characters fail, e.g. a tab inside
        // the path.
        if (input.Any(c => char.IsControl(c) || c == ' ')) return UrlCheck.Fail("URL contains spaces or control characters.");

        // Relative input such as /video.mp4 fails here.
        if (!Uri.TryCreate(input, UriKind.Absolute, out var uri)) return UrlCheck.Fail("Not a valid absolute URL.");
        if (uri.Scheme != Uri.UriSchemeHttps) return UrlCheck.Fail("Only https:// URLs are supported.");
        if (!string.IsNullOrEmpty(uri.UserInfo)) return UrlCheck.Fail("URLs with embedded credentials are not allowed.");
        // IsDefaultPort is true for https with no port or an explicit 443, so 8443 is the only
        // other port accepted.
        if (!uri.IsDefaultPort && uri.Port != 443 && uri.Port != 8443) return UrlCheck.Fail("Only ports 443 and 8443 are allowed.");

        // IdnHost gives the ASCII (punycode) form of an internationalised name, so the suffix
        // checks and the DNS lookup see the same string.
        var host = uri.IdnHost;
        if (string.IsNullOrEmpty(host)) return UrlCheck.Fail("URL has no host.");
        // Matching ignores case, so a.LOCAL also fails; the leading dots let names such as
        // media.glocal through.
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".local", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".internal", StringComparison.OrdinalIgnoreCase))
            return UrlCheck.Fail("Local hostnames are not allowed.");

        // Literal addresses are judged here, because Validate skips DNS resolution for them.
        if (uri.HostNameType == UriHostNameType.IPv4 || uri.HostNameType == UriHostNameType.IPv6)
        {
            // IPAddress.Parse needs the bare IPv6 address, so any brackets around the host are
            // trimmed off first.
            var ip = IPAddress.Parse(uri.HostNameType == UriHostNameType.IPv6
                ? host.Trim('[', ']') : host);
            if (IsBlocked(ip)) return UrlCheck.Fail("Private, loopback or reserved addresses are not allowed.");
        }
        else if (!host.Contains('.'))
        {
            // Single-label names such as media fail; any name containing a dot goes on to
            // resolution in Validate.
            return UrlCheck.Fail("Hostname must be fully qualified.");
        }

        // Checked last, so a page-host URL with another fault reports that fault instead.
        if (LooksLikeWebPage(uri)) return UrlCheck.Fail("This looks like a web page (e.g. YouTube), not a direct video file. Only direct .mp4/.webm links are supported.");

        return new UrlCheck { Ok = true, Uri = uri };
    }

    private static bool LooksLikeWebPage(Uri uri)
    {
        var h = uri.IdnHost.ToLowerInvariant();
        // Matches the exact site or any subdomain, e.g. m.youtube.com, but not notyoutube.com.
        return PageHosts.Any(p => h == p || h.EndsWith("." + p));
    }

    /// <summary>Full check: syntax + DNS resolution, every answer must be public.</summary>
    public UrlCheck Validate(string input)
    {
        var r = ValidateSyntax(input);
        // Failures and literal-IP URLs return as they are; only DNS names still need resolving.
        if (!r.Ok || r.Uri.HostNameType != UriHostNameType.Dns) return r;
        IPAddress[] ips;
        // Any resolver exception gives the same message as an empty answer.
        try { ips = _resolve(r.Uri.IdnHost); } catch (Exception) { return UrlCheck.Fail("Could not resolve host."); }
        if (ips == null || ips.Length == 0) return UrlCheck.Fail("Could not resolve host.");
        // One blocked address fails the whole host, so a name with both public and private answers
        // is refused.
        if (ips.Any(IsBlocked)) return UrlCheck.Fail("Host resolves to a private, loopback or reserved address.");
        // The syntax result is returned unchanged, Uri included.
        return r;
    }

    /// <summary>Accepts video/*, octet-stream or a missing content type;
    /// refuses web pages and anything else.</summary>
    public static UrlCheck CheckContentType(string contentType)
    {
        // Parameters are dropped, so "Video/MP4; codecs=avc1" becomes "video/mp4"; null becomes
        // empty, which is accepted.
        var mime = (contentType ?? "").Split(';')[0].Trim().ToLowerInvariant();
        if (mime.StartsWith("video/") || mime == "application/octet-stream"
            || mime == "binary/octet-stream" || mime == "")
            return new UrlCheck { Ok = true };
        // Only reached after the accepted types, so text/html gets a clearer message and anything
        // else falls through to the generic refusal.
        if (mime.StartsWith("text/html"))
            return UrlCheck.Fail("Server returned a web page, not a video file.");
        return UrlCheck.Fail("Unsupported content type: " + mime);
    }

    public static bool IsBlocked(IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6) ip = ip.MapToIPv4();
        if (IPAddress.IsLoopback(ip)) return true;
        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            // Bytes are in network order, so o[0] is the first number of the dotted form.
            var o = ip.GetAddressBytes();
            if (o[0] == 0) return true;                       // 0.0.0.0/8
            if (o[0] == 10) return true;                      // 10.0.0.0/8
            if (o[0] == 127) return true;                     // loopback
            if (o[0] == 100 && o[1] >= 64 && o[1] <= 127) return true; // CGNAT 100.64/10
            if (o[0] == 169 && o[1] == 254) return true;      // link-local / cloud metadata
            if (o[0] == 172 && o[1] >= 16 && o[1] <= 31) return true;  // 172.16/12
            if (o[0] == 192 && o[1] == 168) return true;      // 192.168/16
            if (o[0] == 192 && o[1] == 0 && o[2] == 0) return true;    // 192.0.0.0/24
            if (o[0] == 198 && (o[1] == 18 || o[1] == 19)) return true; // benchmarking
            return o[0] >= 224;                               // multicast + reserved
        }
        if (ip.AddressFamily == AddressFamily.InterNetworkV6)
        {
            var b = ip.GetAddressBytes();
            // IPv6 loopback is already caught above; the mask test matches first bytes 0xFC and
            // 0xFD, and IPv6Any is the unspecified address ::.
            return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6Multicast
                || (b[0] & 0xFE) == 0xFC                      // fc00::/7 unique-local
                || ip.Equals(IPAddress.IPv6Any);
        }
        // Any other address family is treated as blocked.
        return true;
    }
}
