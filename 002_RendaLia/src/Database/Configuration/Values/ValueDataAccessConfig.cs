/*
 * Tuning settings for value data access; only MaxInsertRetries has a default, five.
 */
using System;

namespace RendaLia.Database.Configuration.Values
{
    public class ValueDataAccessConfig
    {
        public TimeSpan FlushInterval { get; set; }
        public int ChunkSize { get; set; }
        public int MaxInsertRetries { get; set; } = 5;
    }
}
