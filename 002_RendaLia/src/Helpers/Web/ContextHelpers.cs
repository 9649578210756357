/*
 * Derives per-request facts from an ASP.NET Core context: the client IP, a JSON dump of the
 * request headers, and whether the request came from the BOS app. The IP lookup accepts proxy
 * headers only when the TCP peer is loopback and otherwise falls back to the connection's remote
 * address. In both paths, IPv4-mapped IPv6 addresses are reduced to plain IPv4. GetRequestOrigin
 * builds on IsRequestOriginatingFromBos and also requires the process to run on Linux.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace RendaLia.Helpers.Web;

public static class ContextHelpers
{
    public static IPAddress? GetIpFromContext(HttpContext context)
    {
        if (context == null)
            return null;

        // 1) Trust forwarded headers ONLY from a local reverse proxy (connection arrives over loopback)
        var proxyIp = context.Connection.RemoteIpAddress;
        if (proxyIp != null && IPAddress.IsLoopback(proxyIp))
        {
            // Headers are tried in this fixed order and the first non-blank one wins. A later
            // header is ignored even if the chosen one fails to parse; in that case the method
            // falls through to the loopback connection address.
            var forwarded = new[] { "CF-Connecting-IP", "X-Forwarded-For", "X-Real-IP" }
                .Select(name => context.Request.Headers[name].ToString())
                .FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

            if (!string.IsNullOrWhiteSpace(forwarded))
            {
                // The last entry is the one the local proxy appended; earlier ones are the
                // client's own.
                var ip = forwarded.Split(',')[^1].Trim();
                if (IPAddress.TryParse(ip, out var parsed))
                    return parsed.IsIPv4MappedToIPv6 ? parsed.MapToIPv4() : parsed;
            }
        }

        // 2) Fallback to what Kestrel actually sees
        return proxyIp != null && proxyIp.IsIPv4MappedToIPv6 ? proxyIp.MapToIPv4() : proxyIp;
    }

    // https://stackoverflow.com/questions/26134128/http-request-log-information/31735173#31735173
    public static string GetRequestHeaders(HttpRequest req)
    {
        var headers = new Dictionary<string, string>();
        foreach (KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues> header in req.Headers)
        {
            // Multi-valued headers become a single comma-joined string through
            // StringValues.ToString.
            headers[header.Key] = header.Value.ToString();
        }

        return JsonSerializer.Serialize(headers);
    }

    public static bool IsRequestOriginatingFromBos(IHeaderDictionary headers)
    {
        if (!headers.TryGetValue("X-Bos-Request", out var values))
            return false;

        foreach (var value in values)
        {
            // The match is exact and case-sensitive, so "True" or " true" does not count; one
            // matching value among several is enough.
            if (value == "true")
                return true;
        }

        return false;
    }

    public static string GetRequestOrigin(IHeaderDictionary headers)
    {
        // On non-Linux hosts every request is reported as "Browser", whatever the header says.
        var isFromBosApp = RuntimeInformation.IsOSPlatform(OSPlatform.Linux) && IsRequestOriginatingFromBos(headers);
        return isFromBosApp ? "BOS App" : "Browser";
    }
}
