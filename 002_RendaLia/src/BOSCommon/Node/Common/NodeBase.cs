using BOSCommon.Interfaces;
using BOSCommon.Node.Attributes;
using BOSCommon.Node.Object;

namespace BOSCommon.Node.Common;

/// <summary>
/// The object of a configuration node. It is stored as JSON carrying its type name in "$type";
/// its properties marked <see cref="NodeValueAttribute"/> are its node values.
/// </summary>
public abstract class NodeBase : HostObject
{
    private static readonly ConcurrentDictionary<Type, (PropertyInfo property, NodeValueAttribute attribute)[]> NodeValueProperties = new();

    private IReadOnlyList<NodeValueInfo> _nodeValues;

    /// <summary>
    /// The type name this object is stored under (<see cref="Reflector.GetTypeString"/>).
    /// </summary>
    [JsonIgnore]
    public string TypeString => Reflector.GetTypeString(GetType());

    /// <summary>
    /// The node values of this object, one per property marked <see cref="NodeValueAttribute"/>.
    /// </summary>
    [JsonIgnore]
    public IEnumerable<NodeValueInfo> NodeValues => _nodeValues ??= NodeValueProperties
        .GetOrAdd(GetType(), type => type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Select(p => (property: p, attribute: p.GetCustomAttribute<NodeValueAttribute>(true)))
            .Where(x => x.attribute != null)
            .ToArray())
        .Select(x => new NodeValueInfo(this, x.property, x.attribute))
        .ToList();

    /// <summary>
    /// Raised when a node value reports a change: the object, the value's name and its new value.
    /// </summary>
    public event Action<NodeBase, string, object> NodeValueChanged;

    internal void OnNodeValueChanged(string name, object value) => NodeValueChanged?.Invoke(this, name, value);

    /// <summary>
    /// Prepares the object for the running server; <paramref name="configuration"/> is the tree it
    /// runs in, null while the tree is only being loaded.
    /// </summary>
    public virtual Task InitAsync(IServer server, NodeHost configuration) => Task.CompletedTask;

    /// <summary>
    /// Stops whatever the object runs.
    /// </summary>
    public virtual Task StopAsync() => Task.CompletedTask;
}
