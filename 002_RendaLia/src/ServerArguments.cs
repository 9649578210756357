/*
 * Declares six boolean switches and a root command that holds them. Parse matches the arguments
 * against that command, and Program reads each switch by passing its Option to GetValue on the
 * result. A switch given without a value reads true, and unknown tokens become parse errors.
 */
using System.CommandLine;

namespace RendaLia;

public static class ServerArguments
{
    #region Fields
    public static readonly Option<bool> Init = new("--init");
    public static readonly Option<bool> ClearBlocklist = new("--clear-blocklist");
    public static readonly Option<bool> PasswordBypass = new("--password-bypass");
    public static readonly Option<bool> DeleteBuilding = new("--delete-building");
    public static readonly Option<bool> PreventMessaging = new("--prevent-messaging");
    public static readonly Option<bool> RemoveWireGuardConfiguration = new("--remove-wireguard-configuration");
    #endregion Fields
    #region Public Properties
    private static RootCommand Command { get; } = new("")
    {
        Init,
        ClearBlocklist,
        PasswordBypass,
        DeleteBuilding,
        PreventMessaging,
        RemoveWireGuardConfiguration,
    };
    #endregion Public Properties
    #region Methods
    public static ParseResult Parse(string[] arguments) => Command.Parse(arguments);
    #endregion Methods
}
