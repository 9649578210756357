namespace BOSCommon.Helpers;

/// <summary>
/// Maps types to the type names stored in the configuration ("$type" of node objects, the Type of
/// stored values) and back.
/// </summary>
public static class Reflector
{
    private static readonly ConcurrentDictionary<string, Type> Resolved = new();

    /// <summary>
    /// The full name for types of the core library and of this program, else the assembly-qualified
    /// name without version.
    /// </summary>
    public static string GetTypeString(Type type)
    {
        if (type.Assembly == typeof(object).Assembly || type.Assembly == typeof(Reflector).Assembly)
        {
            return type.FullName;
        }
        return $"{type.FullName}, {type.Assembly.GetName().Name}";
    }

    /// <summary>
    /// The type a type name stands for; null when no loaded assembly has it.
    /// </summary>
    public static Type ResolveTypeString(string typeString)
    {
        if (string.IsNullOrWhiteSpace(typeString)) return null;
        if (Resolved.TryGetValue(typeString, out var cached)) return cached;

        Type type;
        try
        {
            type = Type.GetType(typeString) ?? typeof(Reflector).Assembly.GetType(typeString)
                   ?? AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeString)).FirstOrDefault(t => t != null);
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or BadImageFormatException or TypeLoadException)
        {
            type = null;
        }

        // Only hits are cached: an assembly loaded later may still supply a missing type.
        if (type != null) Resolved[typeString] = type;
        return type;
    }
}
