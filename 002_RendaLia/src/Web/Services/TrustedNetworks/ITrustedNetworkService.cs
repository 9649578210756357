using Microsoft.AspNetCore.HttpOverrides;
using IPNetwork = Microsoft.AspNetCore.HttpOverrides.IPNetwork;

namespace RendaLia.Web.Services.TrustedNetworks
{
    /// <summary>
    /// Networks use the ASP.NET Core forwarded-headers IPNetwork type, which is a prefix plus a
    /// prefix length.
    /// </summary>
    public interface ITrustedNetworkService
    {
        /// <summary>
        /// Trusts the specified network.
        /// </summary>
        void Trust(IPNetwork network);

        /// <summary>
        /// Stops trusting the specified network.
        /// </summary>
        void Distrust(IPNetwork network);
    }
}
