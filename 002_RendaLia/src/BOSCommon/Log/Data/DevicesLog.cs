// Text columns may be empty (NULL), as the log searches expect.
#nullable disable
using BOSCommon.Log.Common;

namespace BOSCommon.Log.Data;

/// <summary>
/// An entry of the devices log: a message a device reported.
/// </summary>
public class DevicesLog : LogDataCommon
{
    public string Device { get; set; }
    public string Message { get; set; }
}
