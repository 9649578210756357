using BOSCommon.Database;

namespace BOSCommon.Log.Common;

/// <summary>
/// A log entry: a row with the time it was logged.
/// </summary>
public abstract class LogDataCommon : DbItemBase
{
    public DateTime Time { get; set; } = DateTime.Now;

    /// <summary>
    /// Records <paramref name="time"/> as the last write of this kind of entry (<see cref="LogUpdates"/>).
    /// </summary>
    public void UpdateLastTime(DateTime time)
    {
        LogUpdates.SetLastTime(GetType(), time);
    }
}
