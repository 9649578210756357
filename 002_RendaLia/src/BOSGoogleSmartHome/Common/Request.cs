using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace BOSGoogleSmartHome.Common;

/// <summary>
/// A Google smart-home fulfillment request (action.devices.SYNC, QUERY, EXECUTE, ...). A body
/// without a request id and inputs naming their intent does not read as one.
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class Request
{
    [JsonProperty(Required = Required.Always)]
    public string RequestId { get; set; }

    [JsonProperty(Required = Required.Always)]
    public List<RequestInput> Inputs { get; set; }
}

[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class RequestInput
{
    [JsonProperty(Required = Required.Always)]
    public string Intent { get; set; }

    public RequestPayload Payload { get; set; }
}

/// <summary>
/// The devices a QUERY asks about, or the commands of an EXECUTE.
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class RequestPayload
{
    public List<DeviceReference> Devices { get; set; } = new();
    public List<Command> Commands { get; set; } = new();
}

[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class DeviceReference
{
    public string Id { get; set; }
}

[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class Command
{
    public List<DeviceReference> Devices { get; set; } = new();
    public List<Execution> Execution { get; set; } = new();
}

/// <summary>
/// One command, e.g. action.devices.commands.OnOff with its "on" parameter.
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class Execution
{
    public string Command { get; set; }
    public ExecutionParams Params { get; set; }
}

[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class ExecutionParams
{
    public bool? On { get; set; }
}

/// <summary>
/// The reply: the request id and the intent's payload.
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class Response
{
    public string RequestId { get; set; }
    public object Payload { get; set; }
}

[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class SyncPayload
{
    public string AgentUserId { get; set; }
    public List<Device> Devices { get; set; } = new();
}

/// <summary>
/// A device as SYNC lists it.
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class Device
{
    public string Id { get; set; }
    public string Type { get; set; } = "action.devices.types.SWITCH";
    public List<string> Traits { get; set; } = new() { "action.devices.traits.OnOff" };
    public DeviceName Name { get; set; }
    public bool WillReportState { get; set; }
}

[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class DeviceName
{
    public string Name { get; set; }
}

/// <summary>
/// The state of a device (QUERY, keyed by device id) or of the devices of an EXECUTE command.
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class DeviceState
{
    public bool? On { get; set; }
    public bool? Online { get; set; }
    public string Status { get; set; }
    public string ErrorCode { get; set; }
}

[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class QueryPayload
{
    public Dictionary<string, DeviceState> Devices { get; set; } = new();
}

[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class ExecutePayload
{
    public List<CommandResult> Commands { get; set; } = new();
}

[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class CommandResult
{
    public List<string> Ids { get; set; } = new();
    public string Status { get; set; }
    public DeviceState States { get; set; }
    public string ErrorCode { get; set; }
}

/// <summary>
/// The payload of a request Google's error reply answers as a whole.
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class ErrorPayload
{
    public string ErrorCode { get; set; }
}
