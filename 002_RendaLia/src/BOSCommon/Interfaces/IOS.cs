namespace BOSCommon.Interfaces;

/// <summary>
/// The operating-system part of the server.
/// </summary>
public interface IOS
{
    long GetTotalFreeSpace();
}
