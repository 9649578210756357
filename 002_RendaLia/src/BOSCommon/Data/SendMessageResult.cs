namespace BOSCommon.Data;

/// <summary>
/// The cloud's answer to a message (e-mail, push notification) or a synchronisation it was asked to handle.
/// </summary>
public class SendMessageResult
{
    public bool Success { get; set; }
    public string Status { get; set; }
}
