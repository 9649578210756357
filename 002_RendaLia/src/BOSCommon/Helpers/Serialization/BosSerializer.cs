namespace BOSCommon.Helpers.Serialization;

/// <summary>
/// Which serializer context a call asks for. Both use the same options here: this build ships no
/// source-generated context.
/// </summary>
public enum BOSSerializerContextEnum
{
    None,
    Default,
}

/// <summary>
/// The system's JSON serializer (System.Text.Json) with the converters every part shares.
/// </summary>
public static class BosSerializer
{
    public static IEnumerable<JsonConverter> DefaultConverters { get; } = new List<JsonConverter>
    {
        new IPAddressConverter(),
    };

    public static JsonSerializerOptions Options { get; } = CreateOptions();

    private static JsonSerializerOptions CreateOptions()
    {
        var options = new JsonSerializerOptions { MaxDepth = 256, NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals };
        foreach (var converter in DefaultConverters)
        {
            options.Converters.Add(converter);
        }
        return options;
    }

    public static string Serialize(object obj) => JsonSerializer.Serialize(obj, obj?.GetType() ?? typeof(object), Options);

    public static string Serialize(object obj, BOSSerializerContextEnum context) => Serialize(obj);

    public static T Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);

    public static object Deserialize(string json, Type type) => JsonSerializer.Deserialize(json, type, Options);

    public static object Deserialize(string json, Type type, BOSSerializerContextEnum context) => Deserialize(json, type);

    public static async Task<Stream> SerializeToStreamAsync(object obj)
    {
        var stream = new MemoryStream();
        await JsonSerializer.SerializeAsync(stream, obj, obj?.GetType() ?? typeof(object), Options);
        stream.Position = 0;
        return stream;
    }

    public static void WriteFile(string path, object obj, BOSSerializerContextEnum context)
        => File.WriteAllText(path, Serialize(obj, context));

    /// <summary>
    /// Writes an address as its text form.
    /// </summary>
    private sealed class IPAddressConverter : JsonConverter<IPAddress>
    {
        public override IPAddress Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => reader.TokenType == JsonTokenType.Null ? null : IPAddress.Parse(reader.GetString()!);

        public override void Write(Utf8JsonWriter writer, IPAddress value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString());
    }
}
