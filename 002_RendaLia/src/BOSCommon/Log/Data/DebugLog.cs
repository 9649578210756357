// Text columns may be empty (NULL), as the log searches expect.
#nullable disable
using BOSCommon.Log.Common;

namespace BOSCommon.Log.Data;

/// <summary>
/// An entry of the debug log.
/// </summary>
public class DebugLog : LogDataCommon
{
    public DebugLog()
    {
    }

    public DebugLog(DebugLogSourceType sourceType, string path, string name, string value)
    {
        SourceType = sourceType;
        Path = path;
        Name = name;
        Value = value;
    }

    public DebugLogSourceType SourceType { get; set; }
    public string Path { get; set; }
    public string Name { get; set; }
    public string Value { get; set; }
}
