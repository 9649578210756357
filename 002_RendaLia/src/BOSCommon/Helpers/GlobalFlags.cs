namespace BOSCommon.Helpers;

/// <summary>
/// Flags set from the command line.
/// </summary>
public static class GlobalFlags
{
    public static bool PreventMessaging { get; set; }
    public static bool BypassAuthentication { get; set; }
}
