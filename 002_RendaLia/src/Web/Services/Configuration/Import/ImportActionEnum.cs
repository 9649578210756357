namespace RendaLia.Web.Services.Configuration.Import;

/// <summary>
/// Where an imported node tree goes relative to the target node.
/// </summary>
public enum ImportActionEnum
{
    /// <summary>The imported node becomes the target's last child.</summary>
    Add,

    /// <summary>The imported node takes the target's place; the target is removed.</summary>
    Replace,

    /// <summary>The imported tree is the whole configuration (a template upload).</summary>
    Upload,
}
