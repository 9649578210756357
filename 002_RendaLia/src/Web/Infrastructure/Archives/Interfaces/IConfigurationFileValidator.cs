/*
 * Checks file names by extension for the legacy, backup and import formats, and checks the
 * contents of export or backup archives.
 */
namespace RendaLia.Web.Infrastructure.Archives.Interfaces;

public interface IConfigurationFileValidator
{
    bool IsValidLegacyFileExtention(string fileName);
    bool IsValidBackupFileExtention(string fileName);
    bool IsValidImportFileExtention(string fileName);
    void ValidateExportContent(IArchiveReader archive);
    void ValidateBackupContent(IArchiveReader archive);
}
