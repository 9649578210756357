/*
 * Adds archive entries, either by serialising an object of any type or by copying a file from
 * disk.
 */
namespace RendaLia.Web.Infrastructure.Archives.Interfaces;

public interface IArchiveWriter : IDisposable
{
    Task WriteJsonAsync<T>(string entryPath,
                           T data,
                           CancellationToken ct);
    Task WriteFileAsync(string entryPath,
                        string sourceFilePath,
                        CancellationToken ct);
}
