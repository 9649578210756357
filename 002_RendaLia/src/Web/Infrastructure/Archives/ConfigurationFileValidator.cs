/*
 * Checks uploaded configuration files in two stages. First, by name: the file name is mapped to a
 * ConfigurationFileKind, and only the kinds allowed for legacy, backup or import use are accepted.
 * Second, by content: the archive must contain one expected entry. Content checks turn a missing
 * entry into a UserFacingException carrying the caller's message. An InvalidDataException raised
 * during the check becomes a UserFacingException with a generic format message.
 */
using RendaLia.Database.Configuration;
using RendaLia.Web.Infrastructure.Archives.Interfaces;

namespace RendaLia.Web.Infrastructure.Archives;

public sealed class ConfigurationFileValidator : IConfigurationFileValidator
{
	public bool IsValidLegacyFileExtention(string fileName)
	{
		var kind = ConfigurationFileExtensions.GetKind(fileName);
		return kind is ConfigurationFileKind.SqliteLegacy or ConfigurationFileKind.ZipLegacy;
	}

	public bool IsValidBackupFileExtention(string fileName)
	{
		var kind = ConfigurationFileExtensions.GetKind(fileName);

		// Zip backup is our primary format.
		if (kind is ConfigurationFileKind.Zip or ConfigurationFileKind.ZipAlternate)
			return true;

		return false;
	}

	public bool IsValidImportFileExtention(string fileName)
	{
		var kind = ConfigurationFileExtensions.GetKind(fileName);

		// Import accepts ZipExport in addition to the two kinds a backup allows.
		if (kind is ConfigurationFileKind.Zip or ConfigurationFileKind.ZipExport or ConfigurationFileKind.ZipAlternate)
			return true;

		return false;
	}

	public void ValidateExportContent(IArchiveReader archive)
	{
		ValidateZipStructure(
			archive,
			ZipFileConstants.NodesFile,
			"Export file does not contain required nodes file"
		);
	}

	public void ValidateBackupContent(IArchiveReader archive)
	{
		// Path.Combine inside BuildingDir uses the platform separator while this adds a literal
		// '/', so the mixed path goes through ZipArchiveHelper.Normalize below.
		ValidateZipStructure(
			archive,
			ZipFileConstants.BuildingDir + "/" + ConfigurationContext.FileName,
			"Backup file does not contain required database file"
		);
	}

	// -----------------------
	// Helpers
	// -----------------------

	private static void ValidateZipStructure(
		IArchiveReader archive,
		string requiredEntry,
		string missingEntryMessage
	)
	{
		// Only InvalidDataException is translated; the UserFacingException thrown inside the try
		// is not caught here and propagates as is.
		try
		{
			var entry = ZipArchiveHelper.Normalize(requiredEntry);

			if (!archive.Exists(entry))
				throw new UserFacingException(missingEntryMessage);
		}
		catch (InvalidDataException ex)
		{
			throw new UserFacingException("File is not a valid format", ex);
		}
	}
}
