namespace BOSCommon.Node.Common;

/// <summary>
/// A node a smart-home API exposes as a switch: its on/off state is the node object's first bool
/// node value, read and written through its property as the RPC API does. Its id is the node's Guid.
/// </summary>
internal sealed class SwitchEndpoint
{
    private readonly NodeValueInfo _value;

    private SwitchEndpoint(NodeHost host, NodeValueInfo value)
    {
        Host = host;
        _value = value;
    }

    public NodeHost Host { get; }

    public string Id => Host.Guid.ToString();

    /// <summary>
    /// The switch state; setting it also tells the node object's listeners.
    /// </summary>
    public bool On
    {
        get => (bool)_value.PropertyInfo.GetValue(Host.NodeObject)!;
        set
        {
            _value.SetValueViaPropertyInfo(value);
            _value.ValueChanged(On);
        }
    }

    /// <summary>
    /// The exposed nodes found below <paramref name="root"/> (paths as RPC takes them, case
    /// ignored) that have a bool node value; other paths are left out.
    /// </summary>
    public static List<SwitchEndpoint> Resolve(NodeHost root, IEnumerable<string> paths) =>
        (paths ?? [])
        .Select(path => root.GetNode(path, true))
        .Where(host => host?.NodeObject != null)
        .Select(host => (host, value: host.NodeObject.NodeValues.FirstOrDefault(v => v.ValueType == typeof(bool) && v.PropertyInfo.CanWrite)))
        .Where(x => x.value != null)
        .Select(x => new SwitchEndpoint(x.host, x.value))
        .DistinctBy(x => x.Id)
        .ToList();
}
