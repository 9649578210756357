using BOSCommon.Node.Common;

namespace BOSGeneral;

/// <summary>
/// The RPC API node (General\API\RPC): whether the API is open and the credentials it takes.
/// </summary>
public class RPC : NodeBase
{
    public bool Enabled { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
}
