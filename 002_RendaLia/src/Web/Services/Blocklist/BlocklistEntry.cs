using System;
using System.Net;

namespace RendaLia.Web.Services.Blocklist
{
    /// <summary>
    /// A blocked address as the blocklist cache holds it: its stored id, the address and the last
    /// time a request from it was blocked (UTC). Also the queued write-back of that time.
    /// </summary>
    public readonly record struct BlocklistEntry(
        long Id,
        IPAddress Address,
        DateTime LastBlockedUtc);
}
