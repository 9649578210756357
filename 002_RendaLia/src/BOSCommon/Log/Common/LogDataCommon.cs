using BOSCommon.Database;

namespace BOSCommon.Log.Common;

/// <summary>
/// A log entry: a row with the time it was logged.
/// </summary>
public abstract class LogDataCommon : DbItemBase
{
    public DateTime Time { get; set; } = DateTime.Now;

    public void UpdateLastTime(DateTime time)
    {
        Time = time;
    }
}
