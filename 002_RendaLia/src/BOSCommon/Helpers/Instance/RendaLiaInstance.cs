using BOSCommon.Interfaces;

namespace BOSCommon.Helpers.Instance;

/// <summary>
/// The running server, set by the server when it starts.
/// </summary>
public static class RendaLiaInstance
{
    public static IServer Server { get; set; }
}
