using BOSCommon.Node.Common;
using BOSGoogleSmartHome.Common;

namespace BOSGoogleSmartHome;

/// <summary>
/// The Google smart-home API node (General\API\Google Smart Home). It answers the fulfillment
/// intents SYNC, QUERY and EXECUTE (action.devices.commands.OnOff) for the nodes it exposes, each
/// a switch (see <see cref="SwitchEndpoint"/>). Any other intent gets the error reply
/// "notSupported".
/// </summary>
public class GoogleSmartHome : NodeBase
{
    private const string OnOff = "action.devices.commands.OnOff";

    /// <summary>
    /// The paths of the nodes Google may see and switch ("Devices\Lamp").
    /// </summary>
    public List<string> ExposedNodes { get; set; } = new();

    /// <summary>
    /// Answers the request's first input.
    /// </summary>
    public object ProcessRequest(Request request)
    {
        var input = request.Inputs.FirstOrDefault();
        var endpoints = SwitchEndpoint.Resolve(Host.MainNode, ExposedNodes);

        object payload = input?.Intent switch
        {
            "action.devices.SYNC" => new SyncPayload
            {
                AgentUserId = Host.MainNode.Guid.ToString(),
                Devices = endpoints.Select(x => new Device { Id = x.Id, Name = new DeviceName { Name = x.Host.Name } }).ToList()
            },
            "action.devices.QUERY" => new QueryPayload
            {
                Devices = (input.Payload?.Devices ?? []).Select(x => x.Id).Where(id => id != null).Distinct()
                    .ToDictionary(id => id, id => endpoints.FirstOrDefault(x => x.Id == id) is { } endpoint
                        ? new DeviceState { On = endpoint.On, Online = true, Status = "SUCCESS" }
                        : new DeviceState { Status = "ERROR", ErrorCode = "deviceNotFound" })
            },
            "action.devices.EXECUTE" => new ExecutePayload
            {
                Commands = (input.Payload?.Commands ?? []).SelectMany(x => Execute(endpoints, x)).ToList()
            },
            _ => new ErrorPayload { ErrorCode = "notSupported" }
        };

        return new Response { RequestId = request.RequestId, Payload = payload };
    }

    /// <summary>
    /// Runs a command's executions on each of its devices in turn; a device gets an error result
    /// instead when it is not exposed or a command is not OnOff with an "on" value.
    /// </summary>
    private static IEnumerable<CommandResult> Execute(List<SwitchEndpoint> endpoints, Command command)
    {
        var executions = command.Execution ?? [];
        foreach (var id in (command.Devices ?? []).Select(x => x.Id).Distinct())
        {
            var endpoint = endpoints.FirstOrDefault(x => x.Id == id);
            var error = endpoint == null ? "deviceNotFound"
                : executions.Any(x => x.Command != OnOff) ? "functionNotSupported"
                : executions.Any(x => x.Params?.On == null) ? "protocolError"
                : null;
            if (error != null)
            {
                yield return new CommandResult { Ids = { id }, Status = "ERROR", ErrorCode = error };
                continue;
            }

            foreach (var execution in executions) endpoint.On = execution.Params.On!.Value;
            yield return new CommandResult { Ids = { id }, Status = "SUCCESS", States = new DeviceState { On = endpoint.On, Online = true } };
        }
    }
}
