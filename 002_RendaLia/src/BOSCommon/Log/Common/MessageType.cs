namespace BOSCommon.Log.Common;

/// <summary>
/// The severity of a logged message.
/// </summary>
public enum MessageType
{
    Information,
    Warning,
    Error,
    Critical,
}
