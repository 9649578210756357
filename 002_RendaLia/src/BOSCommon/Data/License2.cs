namespace BOSCommon.Data;

/// <summary>
/// The server's licence as the cloud registers it. A new one licenses nothing.
/// </summary>
public class License2
{
    public int ID { get; set; }
    public string MachineID { get; set; } = "";
    public bool RaHubWireGuardEnabled { get; set; }
}
