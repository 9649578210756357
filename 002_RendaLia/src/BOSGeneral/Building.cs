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
    public long LastSeenBlocklistId
    {
        get => _lastSeenBlocklistId;
        set
        {
            _lastSeenBlocklistId = value;
            OnNodeValueChanged(nameof(LastSeenBlocklistId), value);
        }
    }

    private long _lastSeenBlocklistId;

    /// <summary>
    /// The version and package address of the update the cloud offers; empty while it offers none.
    /// </summary>
    [NodeValue(false), JsonIgnore]
    public string UpdateVersion { get; set; } = "";

    [NodeValue(false), JsonIgnore]
    public string UpdateUrl { get; set; } = "";

    /// <summary>
    /// Takes the update the cloud offers (UpdatesHandler asks every 15 minutes) and reports the values that changed.
    /// </summary>
    public void UpdateUpdateData(UpdateData updateData)
    {
        string version = updateData?.Version ?? "", url = updateData?.Url ?? "";
        if (version != UpdateVersion)
        {
            UpdateVersion = version;
            OnNodeValueChanged(nameof(UpdateVersion), version);
        }
        if (url != UpdateUrl)
        {
            UpdateUrl = url;
            OnNodeValueChanged(nameof(UpdateUrl), url);
        }
    }
}
