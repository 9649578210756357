// Text columns may be empty (NULL), as the log searches expect.
#nullable disable
using BOSCommon.Log.Common;

namespace BOSCommon.Log.Data;

/// <summary>
/// An entry of the admin log: a configuration change, an attack or a network event, and the user concerned.
/// </summary>
public class AdminLog : LogDataCommon
{
    public AdminLogSourceType SourceType { get; set; }
    public string User { get; set; }
    public string Message { get; set; }
}
