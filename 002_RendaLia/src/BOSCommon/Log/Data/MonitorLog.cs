// Text columns may be empty (NULL), as the log searches expect.
#nullable disable
using BOSCommon.Log.Common;

namespace BOSCommon.Log.Data;

/// <summary>
/// An entry of the monitor log: a watched value or device and what it became.
/// </summary>
public class MonitorLog : LogDataCommon
{
    public MonitorLogSourceType SourceType { get; set; }
    public string Path { get; set; }
    public string Name { get; set; }
    public string Value { get; set; }
}
