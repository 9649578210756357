namespace RendaLia;

/// <summary>
/// The server core: loads the configuration, runs the devices and serves the program's parts (IServer).
/// </summary>
public partial class RendaLiaMain
{
    public static ServerLicense ServerLicense { get; } = new();
}
