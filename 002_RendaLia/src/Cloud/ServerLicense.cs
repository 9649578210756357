using BOSCommon.Helpers.Serialization;
using RendaLia.Cloud;
using RendaLia.Helpers;

namespace RendaLia;

/// <summary>
/// The server's current licence. It starts unlicensed and changes only to the licence the cloud's registration
/// sends back; nothing on this side can make it licensed.
/// </summary>
public class ServerLicense
{
    private License2 _license = new();

    /// <summary>
    /// Raised after the licence has changed.
    /// </summary>
    public event Action OnLicenseChanged;

    public License2 License => Volatile.Read(ref _license);

    /// <summary>
    /// Asks the cloud to register the current licence and takes the one it sends back. When the cloud refuses or
    /// cannot be reached, the current licence stays and false is returned.
    /// </summary>
    public async Task<bool> RegisterAsync(CloudClient cloud)
    {
        License2 registered;
        try
        {
            registered = await cloud.RegisterControllerAsync(License);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            OutputHelper.Debug("Licence registration failed: " + ex.Message);
            return false;
        }

        if (BosSerializer.Serialize(registered) != BosSerializer.Serialize(License))
        {
            Volatile.Write(ref _license, registered);
            OnLicenseChanged?.Invoke();
        }
        return true;
    }
}
