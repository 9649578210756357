namespace BOSCommon.Dtos;

/// <summary>
/// One blocked address as the blocklist endpoints return it.
/// </summary>
public class BlocklistDto
{
    public long Id { get; set; }
    public IPAddress Address { get; set; }
    public DateTime LastBlockedUtc { get; set; }
}
