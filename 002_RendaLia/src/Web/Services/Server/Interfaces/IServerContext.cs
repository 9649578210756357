using BOSCommon.Helpers.Hardware;

namespace RendaLia.Web.Services.Server.Interfaces;

/// <summary>
/// Identity and hardware details of this server. Only HardwareInfo has a setter here.
/// </summary>
public interface IServerContext
{
    /// <summary>
    /// Holds the Server name
    /// </summary>
    string ServerName { get; }

    /// <summary>
    /// Holds the license id.
    /// </summary>
    int LicenseId { get; }

    /// <summary>
    /// Holds the product serial identifier.
    /// </summary>
    string ControllerSerial { get; }

    /// <summary>
    /// Holds the product type.
    /// </summary>
    string ControllerType { get; }

    /// <summary>
    /// Holds the hardware information of the server.
    /// </summary>
    HardwareInfo HardwareInfo { get; set; }


    // Messaging
    /// <summary>
    /// toggles messaging enabled.
    /// </summary>
    bool ToggleMessaging();
}
