using Microsoft.AspNetCore.Http;
using System.Net;

namespace RendaLia.Helpers.Web
{
    public static class ContextHelpers
    {
        public static IPAddress? GetIpFromContext(HttpContext context)
        {
            IPAddress? remoteIp = context.Connection.RemoteIpAddress;
            if (remoteIp != null && remoteIp.IsIPv4MappedToIPv6)
            {
                remoteIp = remoteIp.MapToIPv4();
            }

            return remoteIp;
        }
    }
}
