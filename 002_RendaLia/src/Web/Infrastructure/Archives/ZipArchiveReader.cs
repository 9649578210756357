/*
 * Reads a zip archive from a caller-owned stream that stays open after Dispose because of
 * leaveOpen. Each lookup normalizes the path and compares full names case-insensitively. When two
 * entries differ only by case, the first one is used.
 */
using RendaLia.Web.Infrastructure.Archives.Interfaces;

namespace RendaLia.Web.Infrastructure.Archives;

public sealed class ZipArchiveReader : IArchiveReader
{
	private readonly ZipArchive _archive;

	public ZipArchiveReader(Stream stream)
	{
		_archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
	}

	public bool Exists(string entryPath)
	{
		entryPath = ZipArchiveHelper.Normalize(entryPath);
		return _archive.Entries.Any(e => e.FullName.Equals(entryPath, StringComparison.OrdinalIgnoreCase));
	}

	public Stream Open(string entryPath)
	{
		entryPath = ZipArchiveHelper.Normalize(entryPath);
		var entry = _archive.Entries.FirstOrDefault(e => e.FullName.Equals(entryPath, StringComparison.OrdinalIgnoreCase));
		if (entry is null)
		{
			throw new InvalidOperationException($"Archive entry not found: {entryPath}");
		}

		return entry.Open();
	}

	public IReadOnlyCollection<string> ListAllFiles(string prefix)
	{
		if (!string.IsNullOrEmpty(prefix))
		{
			// The trailing slash keeps prefix "Export" from also matching entries under
			// "ExportOld/".
			prefix = ZipArchiveHelper.Normalize(prefix).TrimEnd('/') + "/";
		}

		// Entries with an empty Name are directory entries and are left out; an empty prefix
		// matches every file.
		return _archive.Entries
			.Where(e => e.FullName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
						!string.IsNullOrEmpty(e.Name))
			.Select(e => e.FullName)
			.ToList();
	}

	public void Dispose()
		=> _archive.Dispose();
}
