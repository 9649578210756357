using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.HttpOverrides;
using IPNetwork = Microsoft.AspNetCore.HttpOverrides.IPNetwork;
using Microsoft.Extensions.Options;

namespace RendaLia.Web.Services.TrustedNetworks;

/// <summary>
/// A helper service which adds networks to and removes them from the known networks of
/// <see cref="ForwardedHeadersOptions"/>, so that forwarded headers sent from those networks are trusted.
/// </summary>
public class TrustedNetworkService : ITrustedNetworkService
{
    private readonly IOptions<ForwardedHeadersOptions> _forwardedHeadersOptions;

    public TrustedNetworkService(IOptions<ForwardedHeadersOptions> forwardedHeadersOptions)
        => _forwardedHeadersOptions = forwardedHeadersOptions;

    public void Trust(IPNetwork network)
    {
        // The same options instance is read by the forwarded headers middleware, so changes here
        // apply to later requests.
        var known = _forwardedHeadersOptions.Value.KnownNetworks;
        // The list is shared across requests, so every access locks on the list itself.
        lock (known)
            if (!known.Any(trusted => IsSameNetwork(trusted, network)))
                known.Add(network);
    }

    public void Distrust(IPNetwork network)
    {
        var known = _forwardedHeadersOptions.Value.KnownNetworks;
        lock (known)
        {
            // Walks backwards so removing an entry does not shift the indices still to be visited.
            for (var i = known.Count - 1; i >= 0; i--)
                if (IsSameNetwork(known[i], network))
                    known.RemoveAt(i);
        }
    }

    internal static bool IsSameNetwork(IPNetwork network, IPNetwork other) => network.PrefixLength == other.PrefixLength && network.Prefix.Equals(other.Prefix);
}
