namespace BOSCommon.Node.Common;

/// <summary>
/// A node object backed by a media file.
/// </summary>
public interface IMediaFile
{
    /// <summary>
    /// The file's path.
    /// </summary>
    string Path { get; }
}
