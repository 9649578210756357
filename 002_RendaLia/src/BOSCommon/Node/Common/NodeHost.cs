using BOSCommon.Interfaces;
using BOSCommon.Node.Attributes;
using BOSCommon.References.Common;

namespace BOSCommon.Node.Common;

/// <summary>
/// One node of the configuration tree: its name and notes, its node object and its child nodes.
/// Paths name the nodes below a node, separated by backslashes ("General\API\RPC").
/// </summary>
public class NodeHost
{
    private NodeBase _nodeObject;

    /// <summary>
    /// The node's id in the configuration database; null until it is stored.
    /// </summary>
    [JsonIgnore]
    public long? Id { get; set; }

    public Guid Guid { get; set; }
    public string Name { get; set; }
    public string Notes { get; set; }

    /// <summary>
    /// The node's object; setting it links the object back to this node.
    /// </summary>
    public NodeBase NodeObject
    {
        get => _nodeObject;
        set
        {
            _nodeObject = value;
            if (value != null) value.Host = this;
        }
    }

    [JsonIgnore]
    public NodeHost Parent { get; set; }

    /// <summary>
    /// The child nodes in their order.
    /// </summary>
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public List<NodeHost> Nodes { get; } = new();

    /// <summary>
    /// The position among the parent's children; 0 for a root.
    /// </summary>
    [JsonIgnore]
    public int Index => Parent?.Nodes.IndexOf(this) ?? 0;

    /// <summary>
    /// The path from the root; empty for the root itself.
    /// </summary>
    [JsonIgnore]
    public string Path => Parent == null ? "" : Parent.Parent == null ? Name : Parent.Path + "\\" + Name;

    /// <summary>
    /// The root of the tree (the Building node).
    /// </summary>
    [JsonIgnore]
    public NodeHost MainNode => Parent?.MainNode ?? this;

    [JsonIgnore]
    public NodeHost TemplatesHost => MainNode.GetNodeWithDescendants().FirstOrDefault(x => x.NodeObject is BOSGeneral.Templates);

    [JsonIgnore]
    public NodeHost FilesHost => MainNode.GetNodeWithDescendants().FirstOrDefault(x => x.NodeObject is BOSGeneral.Media);

    [JsonIgnore]
    public NodeHost UsersHost => MainNode.GetNodeWithDescendants().FirstOrDefault(x => x.NodeObject is BOSGeneral.Users);

    /// <summary>
    /// The references in other nodes that point at this node.
    /// </summary>
    [JsonIgnore]
    public List<ReferenceBase> Usages { get; } = new();

    /// <summary>
    /// The references of this node whose target cannot be found.
    /// </summary>
    [JsonIgnore]
    public List<ReferenceBase> ReferencesInError { get; } = new();

    /// <summary>
    /// The node at a path below this one; null when a part of the path names no child. With
    /// <paramref name="ignoreCase"/> names match without regard to case.
    /// </summary>
    public NodeHost GetNode(string path, bool ignoreCase = false)
    {
        if (path == null) return null;
        var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        var node = this;
        foreach (var name in path.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            node = node.Nodes.FirstOrDefault(x => string.Equals(x.Name, name, comparison));
            if (node == null) return null;
        }
        return node;
    }

    /// <summary>
    /// This node and all nodes below it, each parent before its children.
    /// </summary>
    public IEnumerable<NodeHost> GetNodeWithDescendants()
    {
        var stack = new Stack<NodeHost>();
        stack.Push(this);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            yield return node;
            for (var i = node.Nodes.Count - 1; i >= 0; i--) stack.Push(node.Nodes[i]);
        }
    }

    /// <summary>
    /// The node with this database id, searching this node and all below it.
    /// </summary>
    public NodeHost FindNodeInDescendants(long id) => GetNodeWithDescendants().FirstOrDefault(x => x.Id == id);

    /// <summary>
    /// This node and the nodes below it whose object is stored under <paramref name="typeString"/>.
    /// </summary>
    public IEnumerable<NodeHost> GetDescendantsOfType(string typeString) =>
        GetNodeWithDescendants().Where(x => x.NodeObject?.TypeString == typeString);

    /// <summary>
    /// The direct children whose object is a <typeparamref name="T"/>.
    /// </summary>
    public IEnumerable<NodeHost> GetChildrenOfType<T>() => Nodes.Where(x => x.NodeObject is T);

    /// <summary>
    /// Links loaded nodes into a tree below this node: each host goes under the host whose Id is its
    /// parentId, children ordered by their stored index.
    /// </summary>
    public void ConstructTree(IEnumerable<(NodeHost host, long? parentId, uint index)> hosts)
    {
        var all = hosts.ToList();
        var byId = all.Where(x => x.host.Id.HasValue).ToDictionary(x => x.host.Id!.Value, x => x.host);
        foreach (var (host, parentId, _) in all.Where(x => x.parentId.HasValue).OrderBy(x => x.index))
        {
            if (!byId.TryGetValue(parentId!.Value, out var parent))
            {
                throw new InvalidOperationException($"Node {host.Id} ('{host.Name}') has no parent {parentId}.");
            }
            host.Parent = parent;
            parent.Nodes.Add(host);
        }
    }

    /// <summary>
    /// Prepares this node's object and those of all nodes below it for the server.
    /// <paramref name="nodeHost"/> is the configuration they run in, null while only loading.
    /// </summary>
    public async Task InitServerAsync(IServer server, NodeHost nodeHost)
    {
        foreach (var node in GetNodeWithDescendants().ToList())
        {
            foreach (var child in node.Nodes) child.Parent = node;
            if (node.NodeObject == null) continue;
            node.NodeObject.Host = node;
            await node.NodeObject.InitAsync(server, nodeHost);
        }
    }

    /// <summary>
    /// Stops this node's object and those below it, children first.
    /// </summary>
    public async Task NodeStopAsync()
    {
        foreach (var node in GetNodeWithDescendants().Reverse())
        {
            if (node.NodeObject != null) await node.NodeObject.StopAsync();
        }
    }

    /// <summary>
    /// Stores an uploaded data file for this node in its data folder ({Building}/Data/{Guid}).
    /// </summary>
    public void SetDataFile(Stream stream, string name)
    {
        var fileName = System.IO.Path.GetFileName(name);
        if (string.IsNullOrWhiteSpace(fileName)) throw new ArgumentException("A data file needs a name.", nameof(name));

        var folder = System.IO.Path.Combine(Helpers.Instance.RendaLiaInstance.Server.GetAppDataDir(), "Building", "Data", Guid.ToString());
        Directory.CreateDirectory(folder);
        using var file = File.Create(System.IO.Path.Combine(folder, fileName));
        stream.CopyTo(file);
    }

    /// <summary>
    /// The parameters of the node object's public function <paramref name="functionName"/>; null
    /// when it has none of that name.
    /// </summary>
    public ParameterTypeInfo[] GetFunctionParameters(string functionName) =>
        FindFunction(functionName)?.GetParameters()
            .Select(p => new ParameterTypeInfo(p.Name, p.ParameterType.AssemblyQualifiedName))
            .ToArray();

    /// <summary>
    /// Calls the node object's public function and returns its result (awaited when it is a task).
    /// </summary>
    public object CallFunction(string functionName, object[] parameters)
    {
        var method = FindFunction(functionName)
                     ?? throw new MissingMethodException(NodeObject?.GetType().Name, functionName);
        object result;
        try
        {
            result = method.Invoke(NodeObject, parameters);
        }
        catch (TargetInvocationException ex) when (ex.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(ex.InnerException);
            throw;
        }

        if (result is not Task task) return result;
        task.GetAwaiter().GetResult();
        return task.GetType().IsGenericType && task.GetType().GetGenericArguments()[0].Name != "VoidTaskResult"
            ? task.GetType().GetProperty(nameof(Task<object>.Result))!.GetValue(task)
            : null;
    }

    /// <summary>
    /// Functions are the public methods the node object's own classes declare (not those of the
    /// node base classes, nor property accessors).
    /// </summary>
    private MethodInfo FindFunction(string functionName) =>
        NodeObject?.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .FirstOrDefault(m => m.Name == functionName && !m.IsSpecialName
                                 && typeof(NodeBase).IsAssignableFrom(m.DeclaringType) && m.DeclaringType != typeof(NodeBase));
}
