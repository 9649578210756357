namespace BOSCommon.Data;

/// <summary>
/// An e-mail the cloud is asked to send.
/// </summary>
public class SendEmailParams
{
}
