using BOSCommon.Node.Attributes;
using BOSCommon.Node.Common;

namespace BOSGeneral;

/// <summary>
/// The root node of the configuration: the building and its server-wide settings.
/// </summary>
public class Building : NodeBase
{
    public bool KeepBackupsOnServer { get; set; }
    public int BackupsToKeep { get; set; }
    public bool BlocklistEnabled { get; set; }

    /// <summary>
    /// The highest blocklist id an administrator has seen.
    /// </summary>
    [NodeValue]
    public long LastSeenBlocklistId { get; set; }
}
