using BOSCommon.Node.Common;

namespace NORSAVANTheme.Nodes;

/// <summary>
/// The main node of a visualisation theme.
/// </summary>
public class MainNode : NodeBase { }
