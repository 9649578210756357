using BOSCommon.Node.Common;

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
        new NodeObjectConverterFactory(),
    };

    /// <summary>
    /// The property naming the type of a node object in its JSON.
    /// </summary>
    public const string TypeProperty = "$type";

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

    /// <summary>
    /// Writes node objects with their type name first in "$type" and reads them back as that type.
    /// A "$type" that names no available type (or one of another kind) reads as null.
    /// </summary>
    private sealed class NodeObjectConverterFactory : JsonConverterFactory
    {
        private static readonly ConditionalWeakTable<JsonSerializerOptions, JsonSerializerOptions> PlainOptions = new();

        public override bool CanConvert(Type typeToConvert) => typeof(NodeBase).IsAssignableFrom(typeToConvert);

        public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
            (JsonConverter)Activator.CreateInstance(typeof(NodeObjectConverter<>).MakeGenericType(typeToConvert))!;

        /// <summary>
        /// The same options without this factory, for the object's own members.
        /// </summary>
        private static JsonSerializerOptions Plain(JsonSerializerOptions options) => PlainOptions.GetValue(options, o =>
        {
            var plain = new JsonSerializerOptions(o);
            foreach (var factory in plain.Converters.OfType<NodeObjectConverterFactory>().ToList()) plain.Converters.Remove(factory);
            return plain;
        });

        private sealed class NodeObjectConverter<T> : JsonConverter<T> where T : NodeBase
        {
            public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                using var document = JsonDocument.ParseValue(ref reader);
                var root = document.RootElement;
                if (root.ValueKind == JsonValueKind.Null) return null;
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty(TypeProperty, out var typeName) || typeName.ValueKind != JsonValueKind.String)
                {
                    throw new JsonException($"A node object needs a \"{TypeProperty}\" name.");
                }

                var type = Reflector.ResolveTypeString(typeName.GetString());
                if (type == null || !typeToConvert.IsAssignableFrom(type) || type.IsAbstract) return null;
                return (T)root.Deserialize(type, Plain(options));
            }

            public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
            {
                using var document = JsonSerializer.SerializeToDocument(value, value.GetType(), Plain(options));
                writer.WriteStartObject();
                writer.WriteString(TypeProperty, Reflector.GetTypeString(value.GetType()));
                foreach (var property in document.RootElement.EnumerateObject()) property.WriteTo(writer);
                writer.WriteEndObject();
            }
        }
    }
}
