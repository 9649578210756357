using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace RendaLia.Helpers.Data;

/// <summary>
/// Shared Newtonsoft settings: null members are left out and enums are written by name.
/// </summary>
public static class NewtonsoftJsonHelper
{
    private static readonly JsonSerializerSettings Settings = new()
    {
        NullValueHandling = NullValueHandling.Ignore,
        Converters = { new StringEnumConverter() }
    };
    /// <summary>
    /// Deserializes a JSON string to a specified type.
    /// </summary>
    /// <typeparam name="T"> The type to deserialize the JSON string into. </typeparam>
    /// <param name="json"> The JSON string to deserialize. </param>
    /// <returns> The deserialized object of type T. </returns>
    public static T Deserialize<T>(string json)
    {
        // A "null" input returns default(T) despite the non-nullable signature.
        return JsonConvert.DeserializeObject<T>(json, Settings);
    }

    /// <summary>
    /// Uses the same settings as Deserialize, so output round-trips through it.
    /// </summary>
    public static string Serialize(object value)
    {
        return JsonConvert.SerializeObject(value, Settings);
    }
}
