using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace BOSAlexa.Common;

/// <summary>
/// A directive of the Alexa Smart Home Skill API (v3). A body without a directive header naming
/// its namespace and name does not read as one.
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class AlexaRequest
{
    [JsonProperty(Required = Required.Always)]
    public AlexaDirective Directive { get; set; }
}

[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class AlexaDirective
{
    [JsonProperty(Required = Required.Always)]
    public AlexaHeader Header { get; set; }

    /// <summary>
    /// The endpoint the directive is for; absent in Discover.
    /// </summary>
    public AlexaEndpoint Endpoint { get; set; }
}

/// <summary>
/// The header of a directive or an event.
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class AlexaHeader
{
    [JsonProperty(Required = Required.Always)]
    public string Namespace { get; set; }

    [JsonProperty(Required = Required.Always)]
    public string Name { get; set; }

    public string PayloadVersion { get; set; } = "3";
    public string MessageId { get; set; }
    public string CorrelationToken { get; set; }
}

[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class AlexaEndpoint
{
    public string EndpointId { get; set; }
}

/// <summary>
/// The reply to a directive: an event, with the endpoint's state in the context where the
/// directive asks for it.
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class AlexaResponse
{
    public AlexaEvent Event { get; set; }
    public AlexaContext Context { get; set; }
}

[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class AlexaEvent
{
    public AlexaHeader Header { get; set; }
    public AlexaEndpoint Endpoint { get; set; }
    public object Payload { get; set; } = new();
}

[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class AlexaContext
{
    public List<AlexaProperty> Properties { get; set; } = new();
}

/// <summary>
/// One reported state value, e.g. Alexa.PowerController powerState "ON".
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class AlexaProperty
{
    public string Namespace { get; set; }
    public string Name { get; set; }
    public object Value { get; set; }
    public string TimeOfSample { get; set; }
    public int UncertaintyInMilliseconds { get; set; }
}

[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class AlexaDiscoveryPayload
{
    public List<AlexaDiscoveredEndpoint> Endpoints { get; set; } = new();
}

/// <summary>
/// An endpoint as Discover.Response lists it.
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class AlexaDiscoveredEndpoint
{
    public string EndpointId { get; set; }
    public string ManufacturerName { get; set; }
    public string FriendlyName { get; set; }
    public string Description { get; set; }
    public List<string> DisplayCategories { get; set; } = new();
    public List<AlexaCapability> Capabilities { get; set; } = new();
}

[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class AlexaCapability
{
    public string Type { get; set; } = "AlexaInterface";
    public string Interface { get; set; }
    public string Version { get; set; } = "3";
    public AlexaCapabilityProperties Properties { get; set; }
}

[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class AlexaCapabilityProperties
{
    public List<AlexaPropertyName> Supported { get; set; } = new();
    public bool ProactivelyReported { get; set; }
    public bool Retrievable { get; set; }
}

[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class AlexaPropertyName
{
    public string Name { get; set; }
}

/// <summary>
/// The payload of an Alexa ErrorResponse: an error type such as NO_SUCH_ENDPOINT and a message.
/// </summary>
[JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
public class AlexaErrorPayload
{
    public string Type { get; set; }
    public string Message { get; set; }
}
