namespace BOSCommon.Data;

/// <summary>
/// A push notification the cloud is asked to send to Android or iOS devices.
/// </summary>
public class SendPushParams
{
}
