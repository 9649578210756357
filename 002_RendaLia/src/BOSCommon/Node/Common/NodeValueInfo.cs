using BOSCommon.Node.Attributes;

namespace BOSCommon.Node.Common;

/// <summary>
/// One node value of a node object: the property that holds it and how it is kept.
/// </summary>
public class NodeValueInfo
{
    private readonly NodeBase _nodeObject;

    internal NodeValueInfo(NodeBase nodeObject, PropertyInfo propertyInfo, NodeValueAttribute attribute)
    {
        _nodeObject = nodeObject;
        PropertyInfo = propertyInfo;
        Attribute = attribute;
    }

    public string Name => PropertyInfo.Name;
    public Type ValueType => PropertyInfo.PropertyType;
    public PropertyInfo PropertyInfo { get; }
    public NodeValueAttribute Attribute { get; }

    /// <summary>
    /// Sets the property on the node object.
    /// </summary>
    public void SetValueViaPropertyInfo(object value) => PropertyInfo.SetValue(_nodeObject, value);

    /// <summary>
    /// Tells the node object's listeners that this value changed.
    /// </summary>
    public void ValueChanged(object value) => _nodeObject.OnNodeValueChanged(Name, value);
}
