namespace RendaLia.Database.Configuration.Nodes;

/// <summary>
/// Base class for node object write configuration.
/// </summary>
public class NodeObjectWriteConfig
{
    /// <summary>
    /// Timing and batch settings for writing node objects; how they apply is decided by the code
    /// that reads them.
    /// </summary>
    public TimeSpan TickInterval { get; set; }
    public TimeSpan QuietPeriod { get; set; }
    public TimeSpan MaxPendingAge { get; set; }
    public int ChunkSize { get; set; }
}
