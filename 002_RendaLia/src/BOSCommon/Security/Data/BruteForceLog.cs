namespace BOSCommon.Security.Data;

/// <summary>
/// A row of the BruteForceLogs table of the 4.11 Security.db: a blocked address and when it was blocked.
/// </summary>
public class BruteForceLog
{
    public byte[] Address { get; set; }
    public DateTime DateTime { get; set; }
}
