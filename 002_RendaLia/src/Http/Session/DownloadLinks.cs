namespace RendaLia.Http.Session;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

/// <summary>
/// Short-lived, single-use tokens for downloads issued by an authenticated websocket
/// session, redeemable without the session cookie (eg by a browser download navigation or other software).
/// </summary>
public class DownloadLinks
{
    public const int MaxLinksPerUser = 100;

    public const int MaxLinks = 1000;

    public static readonly TimeSpan Lifetime = TimeSpan.FromHours(12);

    /// <summary>
    /// Issues a new opaque, single-use download token for the authenticated user & session with the given request.
    /// </summary>
    /// <returns>An opaque, randomly generated token.</returns>
    public string Create(string user, string sessionId, DownloadRequest request, DateTime now)
    {
        // 32 random bytes become 64 uppercase hex characters.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        lock (_lock)
        {
            // Throttle per user by dropping their oldest existing link(s).
            var userLinks = _links.Where(x => x.Value.User == user).ToList();
            if (userLinks.Count >= MaxLinksPerUser)
            {
                // Removing one link is enough because this check runs before every insert, so a
                // user never holds more than 100 links.
                _links.Remove(userLinks.MinBy(x => x.Value.Created).Key);
            }
            // Throttle the total number of links too since expired/unredeemed ones are only pruned lazily.
            if (_links.Count >= MaxLinks)
            {
                // The oldest link overall may belong to another user.
                _links.Remove(_links.MinBy(x => x.Value.Created).Key);
            }
            // A new random token is not checked against existing keys, so a repeat would overwrite
            // that link.
            _links[token] = new Link(user, sessionId, request, now, Expires:now + Lifetime);
        }
        return token;
    }

    /// <summary>
    /// Redeems (and invalidates) a token issued by <see cref="Create"/>.
    /// </summary>
    /// <returns>The session id & request that the token was issued for, or null if the token is unknown, expired or has already been used.</returns>
    public (string sessionId, DownloadRequest request)? Redeem(string token, DateTime now)
    {
        if (string.IsNullOrEmpty(token))
        {
            return null;
        }
        lock (_lock)
        {
            // The token is removed before the expiry check, so an expired token is consumed too
            // and any token can only be tried once.
            if (!_links.Remove(token, out var link) || link.Expires <= now)
            {
                return null;
            }
            return (link.SessionId, link.Request);
        }
    }

    private sealed record Link(string User, string SessionId, DownloadRequest Request, DateTime Created, DateTime Expires);

    private readonly Dictionary<string, Link> _links = new();

    private readonly object _lock = new();
}

/// <summary>
/// A single call to an endpoint, made in a given session.
/// </summary>
/// <param name="Endpoint">The name of the endpoint that was called.</param>
/// <param name="Arguments">The arguments (in order) that were given to the endpoint.</param>
public sealed record DownloadRequest(string Endpoint, IReadOnlyList<string> Arguments)
{
    /// <summary>
    /// Parses a request url path, eg "api/document/somedoc.xml", into the called endpoint & given arguments,
    /// ignoring any query or fragment and unescaping each argument.
    /// </summary>
    /// <returns>The request, or null if the path is empty.</returns>
    public static DownloadRequest? Parse(string? url)
    {
        if (string.IsNullOrEmpty(url))
        {
            return null;
        }
        var parts = url.Split(new char[] {'?', '#'})[0].Split('/');
        // A leading slash leaves the first segment empty, so "/api/x" gives null rather than an
        // empty endpoint.
        if (parts[0].Length == 0)
        {
            return null;
        }
        // Segments are unescaped only after splitting, so an encoded "%2F" stays inside one
        // argument. For example, "api/document/a%20b.xml" gives endpoint "api" and arguments
        // "document" and "a b.xml".
        return new DownloadRequest(parts[0], parts.Skip(1).Select(Uri.UnescapeDataString).ToArray());
    }
}
