using RendaLia.Web.Services.Configuration.Import;

namespace RendaLia.Web.Services.Configuration.Data;

/// <summary>
/// An uploaded export archive (its chunks, as for <c>api/upload/complete</c>) to import under a node.
/// </summary>
public class ImportFromUploadRequest
{
    public string UploadId { get; set; }
    public int TotalChunks { get; set; }
    public string FileName { get; set; }

    /// <summary>The node of the running configuration the import is applied to.</summary>
    public long TargetId { get; set; }

    /// <summary>The id the exported node had in the archive; the subtree below it is imported.</summary>
    public long SourceId { get; set; }

    /// <summary>A new name for the imported node, or null to keep its own.</summary>
    public string? SourceName { get; set; }

    public ImportActionEnum ImportAction { get; set; }
}
