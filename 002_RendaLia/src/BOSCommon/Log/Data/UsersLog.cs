// Text columns may be empty (NULL), as the log searches expect.
#nullable disable
using BOSCommon.Log.Common;

namespace BOSCommon.Log.Data;

/// <summary>
/// An entry of the users log: what a user did.
/// </summary>
public class UsersLog : LogDataCommon
{
    public UserLogSourceType SourceType { get; set; }
    public string User { get; set; }
    public string Message { get; set; }
}
