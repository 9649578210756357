namespace BOSCommon.Data;

/// <summary>
/// The update the cloud offers this server.
/// </summary>
public class UpdateData
{
}
