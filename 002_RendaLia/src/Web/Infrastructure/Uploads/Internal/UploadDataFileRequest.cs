/*
 * Groups an upload's id and chunk count with a file path, node path and name.
 */
namespace RendaLia.Web.Infrastructure.Uploads.Internal;

public record UploadDataFileRequest(string UploadId,
                                    int    TotalChunks,
                                    string FilePath,
                                    string NodePath,
                                    string Name);
