/*
 * Builds a zip archive on a caller-owned stream that is left open after disposal. Each write
 * creates a new, optimally compressed entry at a normalized path. JSON entries are stamped with
 * the current UTC time and file entries with the source file's last write time. The central
 * directory is written on Dispose, so the stream is not a complete zip until then.
 */
using RendaLia.Web.Infrastructure.Archives.Interfaces;

namespace RendaLia.Web.Infrastructure.Archives;

public sealed class ZipArchiveWriter : IArchiveWriter
{
	private readonly ZipArchive _archive;

	public ZipArchiveWriter(Stream stream)
	{
		_archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true);
	}

	public async Task WriteJsonAsync<T>(string entryPath, T data, CancellationToken ct)
	{
		entryPath = ZipArchiveHelper.Normalize(entryPath);
		var entry = _archive.CreateEntry(entryPath, CompressionLevel.Optimal);
		entry.LastWriteTime = DateTimeOffset.UtcNow;

		// In Create mode only one entry stream may be open at a time; disposing it here lets the
		// next write start.
		await using var stream = entry.Open();
		await JsonSerializer.SerializeAsync(stream, data, ArchiveJson.Options, ct);
	}

	public async Task WriteFileAsync(string entryPath, string sourceFilePath, CancellationToken ct)
	{
		entryPath = ZipArchiveHelper.Normalize(entryPath);
		var entry = _archive.CreateEntry(entryPath, CompressionLevel.Optimal);
		entry.LastWriteTime = System.IO.File.GetLastWriteTimeUtc(sourceFilePath);

		await using var entryStream = entry.Open();
		// FileShare.ReadWrite lets the copy read a file that another handle still has open for
		// writing.
		await using var fileStream = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 81920, true);
		await fileStream.CopyToAsync(entryStream, ct);
	}

	public void Dispose()
		=> _archive.Dispose();
}
