/*
 * Read access to archive entries by path; dispose to release the archive.
 */
namespace RendaLia.Web.Infrastructure.Archives.Interfaces;

public interface IArchiveReader : IDisposable
{
    bool Exists(string entryPath);
    Stream Open(string entryPath);
    IReadOnlyCollection<string> ListAllFiles(string prefix);
}
