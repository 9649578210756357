using BOSCommon.Docker;

namespace BOSCommon.Helpers.Namespace;

/// <summary>
/// Looks up what is known about a node object type from the type name it is stored under.
/// </summary>
public static class NamespaceBrowser
{
    /// <summary>
    /// The type's info; null when no loaded assembly has the type.
    /// </summary>
    public static NodeTypeInfo GetNodeTypeInfo(string typeString) =>
        Reflector.ResolveTypeString(typeString) is { } type ? new NodeTypeInfo(type) : null;
}

/// <summary>
/// A node object type as <see cref="NamespaceBrowser"/> describes it.
/// </summary>
public class NodeTypeInfo(Type type)
{
    /// <summary>
    /// True when the node runs a Docker container, i.e. its object has a
    /// <see cref="DockerContainerConfig"/> property; its container files then travel with it.
    /// </summary>
    public bool RequiresDocker =>
        type.GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static)
            .Any(p => typeof(DockerContainerConfig).IsAssignableFrom(p.PropertyType));
}
