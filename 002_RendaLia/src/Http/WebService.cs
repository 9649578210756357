using BOSCommon.Services.Network;
using RendaLia.Helpers;
using RendaLia.Http.Session;
using BosHttpContext = BOSCommon.Services.Http.HttpContext;

namespace RendaLia.Http;

/// <summary>
/// The legacy web service: LegacyWebServiceMiddleware answers a request whose first path segment
/// names one of its public methods, and the site root with <see cref="Default"/>.
/// </summary>
public class WebService
{
    /// <summary>
    /// The request being served. Fields rather than properties, so no accessor becomes a method
    /// the middleware would serve.
    /// </summary>
    public static BosHttpContext CurrentContext;

    /// <summary>
    /// The session of the request being served; the middleware clears it after each request.
    /// </summary>
    public static ClientSession Session;

    /// <summary>
    /// The site root: this server's HTTP and HTTPS addresses, on the host name the client used.
    /// </summary>
    public ServerStatus Default()
    {
        string host = null;
        if (CurrentContext?.Request?.Headers.TryGetValue("host", out string hostHeader) == true
            && Uri.TryCreate("http://" + hostHeader, UriKind.Absolute, out Uri hostUri))
        {
            host = hostUri.Host;
        }

        host ??= NetworkAddressHelper.GetPrimaryLocalIP()?.ToString() ?? "localhost";
        return new ServerStatus
        {
            HttpAddress = $"http://{host}:{Program.HttpPort}",
            HttpsAddress = $"https://{host}:{Program.HttpsPort}",
        };
    }
}
