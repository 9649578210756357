/*
 * Opens archive readers or writers over streams the caller supplies.
 */
namespace RendaLia.Web.Infrastructure.Archives.Interfaces;

public interface IArchiveFactory
{
    IArchiveReader OpenRead(Stream input);
    IArchiveWriter OpenWrite(Stream output);
}
