/*
 * Answers one Alexa directive per call. The exposed node paths are resolved to switch endpoints on
 * every call. Discover lists all of them. TurnOn, TurnOff and ReportState look up the addressed
 * endpoint, write its On flag for the two power directives, and report the resulting powerState.
 * Reply builds every response header, and Error wraps unsupported directives and unknown endpoints
 * in an ErrorResponse.
 */
using BOSAlexa.Common;
using BOSCommon.Node.Common;

namespace BOSAlexa;

/// <summary>
/// The Alexa smart-home API node (General\API\Alexa). It answers Smart Home Skill API v3
/// directives for the nodes it exposes, each an endpoint with a PowerController (see
/// <see cref="SwitchEndpoint"/>): Discover, ReportState, TurnOn and TurnOff. Anything else gets
/// an ErrorResponse.
/// </summary>
public class Alexa : NodeBase
{
    /// <summary>
    /// The paths of the nodes Alexa may see and switch ("Devices\Lamp").
    /// </summary>
    public List<string> ExposedNodes { get; set; } = new();

    /// <summary>
    /// Answers one directive.
    /// </summary>
    public object AlexaRequest(AlexaRequest request)
    {
        var header = request.Directive.Header;
        // Resolved on each call, so a change to ExposedNodes takes effect at the next directive
        // without any caching to refresh.
        var endpoints = SwitchEndpoint.Resolve(Host.MainNode, ExposedNodes);

        if (header is { Namespace: "Alexa.Discovery", Name: "Discover" })
        {
            return new AlexaResponse
            {
                Event = new AlexaEvent
                {
                    Header = Reply(header, "Alexa.Discovery", "Discover.Response"),
                    Payload = new AlexaDiscoveryPayload { Endpoints = endpoints.Select(Discovered).ToList() }
                }
            };
        }

        // isPower is used twice more: it decides whether On is written and whether the reply is
        // named Response or StateReport.
        var isPower = header is { Namespace: "Alexa.PowerController", Name: "TurnOn" or "TurnOff" };
        // Only TurnOn, TurnOff (Alexa.PowerController) and ReportState (namespace Alexa) get past
        // here, so a directive such as Alexa.BrightnessController.SetBrightness gets
        // INVALID_DIRECTIVE.
        if (!isPower && header is not { Namespace: "Alexa", Name: "ReportState" })
        {
            return Error(request, "INVALID_DIRECTIVE", $"{header.Namespace}.{header.Name} is not supported.");
        }

        // The endpoint is optional on the wire, so a directive without one reads as a null id
        // here.
        var endpointId = request.Directive.Endpoint?.EndpointId;
        var endpoint = endpoints.FirstOrDefault(x => x.Id == endpointId);
        if (endpoint == null)
        {
            return Error(request, "NO_SUCH_ENDPOINT", $"Endpoint '{endpointId}' is not exposed.");
        }

        // The write happens before the response is built, so the powerState reported below is the
        // value just set, not the one before.
        if (isPower) endpoint.On = header.Name == "TurnOn";

        return new AlexaResponse
        {
            Event = new AlexaEvent
            {
                Header = Reply(header, "Alexa", isPower ? "Response" : "StateReport"),
                Endpoint = new AlexaEndpoint { EndpointId = endpoint.Id }
            },
            Context = new AlexaContext
            {
                Properties =
                {
                    new AlexaProperty
                    {
                        // The timestamp is UTC with milliseconds and a literal Z, formatted with
                        // the invariant culture so the server's locale cannot change it.
                        Namespace = "Alexa.PowerController",
                        Name = "powerState",
                        Value = endpoint.On ? "ON" : "OFF",
                        TimeOfSample = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture)
                    }
                }
            }
        };
    }

    /// <summary>
    /// Every reply gets a fresh message id but carries the directive's correlation token, which is
    /// what pairs the reply with its directive.
    /// </summary>
    private static AlexaHeader Reply(AlexaHeader directive, string ns, string name) => new()
    {
        Namespace = ns,
        Name = name,
        MessageId = Guid.NewGuid().ToString(),
        CorrelationToken = directive.CorrelationToken
    };

    /// <summary>
    /// The error echoes the directive's own endpoint, if it had one, and carries no context.
    /// </summary>
    private static AlexaResponse Error(AlexaRequest request, string type, string message) => new()
    {
        Event = new AlexaEvent
        {
            Header = Reply(request.Directive.Header, "Alexa", "ErrorResponse"),
            Endpoint = request.Directive.Endpoint,
            Payload = new AlexaErrorPayload { Type = type, Message = message }
        }
    };

    /// <summary>
    /// Each endpoint is listed as a SWITCH with the base Alexa interface and a PowerController
    /// whose powerState is retrievable but not proactively reported, since ProactivelyReported is
    /// left false.
    /// </summary>
    private static AlexaDiscoveredEndpoint Discovered(SwitchEndpoint endpoint) => new()
    {
        EndpointId = endpoint.Id,
        ManufacturerName = "RendaLia",
        FriendlyName = endpoint.Host.Name,
        Description = endpoint.Host.Path,
        DisplayCategories = { "SWITCH" },
        Capabilities =
        {
            new AlexaCapability { Interface = "Alexa" },
            new AlexaCapability
            {
                Interface = "Alexa.PowerController",
                Properties = new AlexaCapabilityProperties { Supported = { new AlexaPropertyName { Name = "powerState" } }, Retrievable = true }
            }
        }
    };
}
