using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.HttpOverrides;

namespace RendaLia.Web.Services.TrustedNetworks;

/// <summary>Configures <see cref="ForwardedHeadersOptions"/> so that <see cref="TrustedNetworkService" /> may be used to trust certain networks.</summary>
public static class TrustedNetworkOptions
{
    /// <summary>Configures <see cref="ForwardedHeadersOptions"/> so that <see cref="TrustedNetworkService" /> may be used to generally trust certain networks.</summary>
    public static void Configure(ForwardedHeadersOptions options)
    {
        // Only the client address header is applied; host and scheme headers are ignored.
        options.ForwardedHeaders = ForwardedHeaders.XForwardedFor;
        // Only the last forwarded address is taken, so exactly one trusted proxy may sit in front
        // of the server.
        options.ForwardLimit = 1;
    }
}
