namespace BOSCommon.Log.Data;

/// <summary>
/// What an entry of the admin log is about.
/// </summary>
public enum AdminLogSourceType
{
    Configuration,
    Attack,
    Network,
}

/// <summary>
/// What part of the server wrote an entry of the debug log.
/// </summary>
public enum DebugLogSourceType
{
    Program,
    Server,
    Controller,
}

/// <summary>
/// What an entry of the monitor log watches.
/// </summary>
public enum MonitorLogSourceType
{
    Value,
    Device,
}

/// <summary>
/// What a user did, in the users log.
/// </summary>
public enum UserLogSourceType
{
    Login,
    Logout,
    Action,
}
