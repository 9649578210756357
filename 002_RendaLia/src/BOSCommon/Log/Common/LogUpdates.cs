using System.Collections.Concurrent;

namespace BOSCommon.Log.Common;

/// <summary>
/// When each kind of log entry was last written, so that log clients can tell whether a log changed.
/// </summary>
public static class LogUpdates
{
    private static readonly ConcurrentDictionary<Type, DateTime> LastTimes = new ConcurrentDictionary<Type, DateTime>();

    internal static void SetLastTime(Type logType, DateTime time)
    {
        LastTimes[logType] = time;
    }

    /// <summary>
    /// After the clock was set back, brings every last-write time later than <paramref name="currentTime"/>
    /// back to it, so that later writes again count as newer.
    /// </summary>
    public static void ClockSentBackInTime(DateTime currentTime)
    {
        foreach (Type logType in LastTimes.Keys)
        {
            LastTimes.AddOrUpdate(logType, currentTime, (_, time) => time > currentTime ? currentTime : time);
        }
    }
}
