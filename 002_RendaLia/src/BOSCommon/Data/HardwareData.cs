namespace BOSCommon.Data;

/// <summary>
/// The cloud's hardware record of a server, as the HardwareGuard dashboard shows it.
/// </summary>
public class HardwareData
{
}
