/*
 * Holds the HTTP and HTTPS address strings as plain settable properties.
 */
using BOSCommon.Services.WebRTC;

namespace RendaLia.Helpers
{
    public class ServerStatus
    {
        public string HttpAddress { get; set; }

        public string HttpsAddress { get; set; }
    }
}
