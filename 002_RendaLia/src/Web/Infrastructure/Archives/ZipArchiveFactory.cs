namespace RendaLia.Web.Infrastructure.Archives;

using System.IO;
using System.IO.Compression;
using RendaLia.Web.Infrastructure.Archives.Interfaces;

/// <summary>
/// <see cref="IArchiveFactory"/> implementation producing ZIP-backed
/// readers and writers. Owns all <see cref="ZipArchive"/> construction so
/// callers never depend on System.IO.Compression directly.
/// </summary>
public sealed class ZipArchiveFactory : IArchiveFactory
{
    /// <inheritdoc />
    public IArchiveReader OpenRead(Stream input)
    {
        try
        {
            // A stream that is not a valid ZIP surfaces as InvalidOperationException, not
            // InvalidDataException.
            return new ZipArchiveReader(input);
        }
        catch (InvalidDataException ex)
        {
            throw new InvalidOperationException("Unexpected content type.", ex);
        }
    }

    /// <inheritdoc />
    public IArchiveWriter OpenWrite(Stream output)
    {
        try
        {
            // Write-side format errors are likewise wrapped in InvalidOperationException.
            return new ZipArchiveWriter(output);
        }
        catch (InvalidDataException ex)
        {
            throw new InvalidOperationException("Error openening stream write.", ex);
        }
    }
}
