/*
 * Record of a blocked IP address, with its last block time and a version counter.
 */
using System;
using System.Net;

namespace RendaLia.Database.Configuration.Values
{
    public record BlocklistItem
    {
        public long Id { get; set; }
        public required IPAddress Address { get; set; }
        public DateTime LastBlockedUtc { get; set; }
        public long Version { get; set; }
    }
}
