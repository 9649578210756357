using BOSCommon.Helpers.Serialization;

namespace BOSCommon.Node.Common;

/// <summary>
/// A node object with nothing in it; as a placeholder for a stored object whose type is not
/// available it keeps that object's JSON, so saving the node writes it back unchanged.
/// </summary>
public class EmptyNode : NodeBase
{
    [JsonIgnore]
    public string UnresolvedNodeObject { get; set; }
}

/// <summary>
/// Finds why stored node JSON cannot be loaded.
/// </summary>
public static class UnresolvedNodePlaceholder
{
    /// <summary>
    /// Returns the first "$type" in the JSON (the object itself first, then its members) that names
    /// no available type; null when every type resolves.
    /// </summary>
    public static string GetUnresolvableType(JsonElement root)
    {
        switch (root.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in root.EnumerateObject())
                {
                    if (property.Name == BosSerializer.TypeProperty && property.Value.ValueKind == JsonValueKind.String
                        && Reflector.ResolveTypeString(property.Value.GetString()) == null)
                    {
                        return property.Value.GetString();
                    }
                }
                foreach (var property in root.EnumerateObject())
                {
                    var inner = GetUnresolvableType(property.Value);
                    if (inner != null) return inner;
                }
                return null;
            case JsonValueKind.Array:
                foreach (var item in root.EnumerateArray())
                {
                    var inner = GetUnresolvableType(item);
                    if (inner != null) return inner;
                }
                return null;
            default:
                return null;
        }
    }
}
